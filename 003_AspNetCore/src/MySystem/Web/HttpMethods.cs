/*
 * Upper-case HTTP verb names, for exact comparison with Request.HttpMethod.
 */
namespace MySystem.Web;

public static class HttpMethods
{
    public const string GET = "GET";
    public const string PUT = "PUT";
    public const string POST = "POST";
    public const string DELETE = "DELETE";
}
