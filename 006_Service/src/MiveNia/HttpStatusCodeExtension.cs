namespace MiveNia
{
    // The service's own HTTP statuses: 480 for an end-user error in the request or document, 580 for a server-side failure.
    enum HttpStatusCodeExtension
    {
        /// <summary>
        /// Two names share each value, so converting a value back to a name cannot tell them apart.
        /// </summary>
        RequiresPassword = 480,
        TooManyPagesInSourceDocument = 480,
        CannotGeneratePage = 580,
        CriticalError = 580,
    }

    // Relevance levels of the errors reported to the error reporting service (100 = an error).
    static class ReportError
    {
        public static class WarningLevel
        {
            public const int Warn = 50;
        }
    }
}
