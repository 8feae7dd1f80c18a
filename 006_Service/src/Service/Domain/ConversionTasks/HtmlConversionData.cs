/*
 * Carries a single public, settable path string with no validation.
 */
namespace Service.Domain.ConversionTasks
{
    public class HtmlConversionData
    {
        public string intermediatePdfPath;
    }
}
