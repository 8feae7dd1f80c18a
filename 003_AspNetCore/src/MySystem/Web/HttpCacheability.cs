/*
 * Cache settings for Response.Cache.SetCacheability; the handlers here use NoCache.
 */
namespace MySystem.Web;

public enum HttpCacheability
{
    NoCache = 1,
    Public = 4
}
