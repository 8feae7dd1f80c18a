/*
 * Carries an HTTP status and a numeric error number for failures that are shown to end users. Most
 * constructors default the status to 500 and copy the status into DrarivanErrorNumber unless a
 * number is passed in. The error-code constructor turns a camel-case code into the message and
 * maps two known codes to their own numbers.
 */
using System;
using System.Text.RegularExpressions;
using Service.Domain;

namespace Service
{
    [global::System.Serializable]
    class EndUserException : System.Exception
    {
        /// <summary>
        /// Only MSPurviewProtectedFile and RightsManagedEmailMessageFile are chosen automatically,
        /// by the error-code constructor; any other number here has to be passed in explicitly.
        /// </summary>
        public static readonly int DocumentRequiresAPassword = 4001;
        public static readonly int MSPurviewProtectedFile = 4221;
        public static readonly int RightsManagedEmailMessageFile = 4222;
        public static readonly int CannotGeneratePage = 5001;
        public static readonly int DownloadFailed = 5002;
        public static readonly int WatermarkImageDownloadFailed = 5003;
        public static readonly int CouldNotCompareDocuments = 5004;
        public int HttpStatus { get; set; }
        public int DrarivanErrorNumber { get; set; }
        public string ErrorCode { get; set; }

        public Error Error { get; set; }
        public EndUserException()
        {
            HttpStatus = 500;
            DrarivanErrorNumber = HttpStatus;
        }
        public EndUserException(string message) : base(message)
        {
            this.HttpStatus = 500;
            DrarivanErrorNumber = HttpStatus;
        }
        public EndUserException(string message, int httpStatus) : base(message)
        {
            this.HttpStatus = httpStatus;
            DrarivanErrorNumber = HttpStatus;
        }

        public EndUserException(int httpStatus, string errorCode) : base(ErrorCodeToSentence(errorCode))
        {
            this.HttpStatus = httpStatus;
            this.ErrorCode = errorCode;
            // Only these two exact code strings get their own numbers. Any other code, such as
            // "DownloadFailed", falls back to the HTTP status, so an httpStatus of 404 gives a
            // DrarivanErrorNumber of 404.
            switch (errorCode)
            {
                case "MSPurviewProtectedFile":
                    DrarivanErrorNumber = MSPurviewProtectedFile;
                    break;
                case "RightsManagedEmailMessageFile":
                    DrarivanErrorNumber = RightsManagedEmailMessageFile;
                    break;
                default:
                    DrarivanErrorNumber = HttpStatus;
                    break;
            }
        }

        public EndUserException(string message, int httpStatus, int drarivanErrorNumber) : base(message)
        {
            this.HttpStatus = httpStatus;
            this.DrarivanErrorNumber = drarivanErrorNumber;
        }

        public EndUserException(string message, Exception inner) : base(message, inner)
        {
            this.HttpStatus = 500;
            DrarivanErrorNumber = HttpStatus;
        }
        public EndUserException(string message, int httpStatus, Exception inner) : base(message, inner)
        {
            this.HttpStatus = httpStatus;
            DrarivanErrorNumber = HttpStatus;
        }

        public EndUserException(string message, int httpStatus, int drarivanErrorNumber, Exception inner) : base(message, inner)
        {
            this.HttpStatus = httpStatus;
            this.DrarivanErrorNumber = drarivanErrorNumber;
        }


        /// <summary>
        /// The message comes from error.ErrorCode, and DrarivanErrorNumber is not assigned here, so
        /// it stays at the int default of 0.
        /// </summary>
        public EndUserException(int httpStatus, Error error) : base(error.ErrorCode)
        {
            this.HttpStatus = httpStatus;
            this.Error = error;
        }

        /// <summary>
        /// Inserts a space wherever a lowercase letter is directly followed by an uppercase one, so
        /// "RightsManagedEmailMessageFile" becomes "Rights Managed Email Message File". Runs of
        /// capitals stay joined, and a null input makes Regex.Replace throw.
        /// </summary>
        public static string ErrorCodeToSentence(string str)
        {
            return Regex.Replace(str, @"[a-z][A-Z]", m => m.Value[0] + " " + m.Value[1]);
        }
    }
}
