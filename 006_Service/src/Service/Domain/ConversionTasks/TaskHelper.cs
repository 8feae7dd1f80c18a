/*
 * Maps a conversion exception to a session error code and a numeric value. A TimeoutException, or
 * a WebException with Timeout status, reports the prefix plus "Timeout" with 90. Anything else
 * reports the prefix plus "Failed" with 80.
 */
using System;
using System.Net;

namespace Service.Domain.ConversionTasks
{
    internal class TaskHelper
    {
        private static void ReportError(ViewingSession viewingSession, Exception e, string errorCodePrefix)
        {
            // For example, a WebException with Timeout status during page conversion reports
            // "PageConvertTimeout" with 90; with any other status it reports "PageConvertFailed"
            // with 80.
            if (e is TimeoutException)
                viewingSession.ReportError(errorCodePrefix+"Timeout", 90);
            else if (e is WebException)
                if ((e as WebException).Status == WebExceptionStatus.Timeout)
                    viewingSession.ReportError(errorCodePrefix+"Timeout", 90);
                else
                    viewingSession.ReportError(errorCodePrefix+"Failed", 80);
            else
                viewingSession.ReportError(errorCodePrefix+"Failed", 80);
        }

        public static void ReportConvertError(ViewingSession viewingSession, Exception e)
        {
            ReportError(viewingSession, e, "PageConvert");
        }

        public static void ReportTextError(ViewingSession viewingSession, Exception e)
        {
            ReportError(viewingSession, e, "PageText");
        }

        public static void ReportDocumentConvertError(ViewingSession viewingSession, Exception e)
        {
            ReportError(viewingSession, e, "DocumentConvert");
        }

        /// <summary>
        /// Matches by exception type only; a password error wrapped inside another exception does
        /// not match.
        /// </summary>
        public static bool IsPdfPasswordError(Exception e)
        {
            return e is PasswordProtectedDocumentException;
        }
    }
}
