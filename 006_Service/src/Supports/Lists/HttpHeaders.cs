namespace Supports.Lists
{
    // Names of the Drarivan request headers the handlers read.
    static class HttpHeaders
    {
        /// <summary>
        /// HTTP header names compare case-insensitively, so requests may spell this differently.
        /// </summary>
        public const string DrarivanPlbPrefix = "Drarivan-PLB-Prefix";
    }
}
