/*
 * An exception type that adds no members; its three constructors pass the message and inner
 * exception straight to Exception.
 */
using System;

namespace Service.Domain
{
    public class InvalidDocumentContextException : Exception
    {
        public InvalidDocumentContextException()
        {
        }

        public InvalidDocumentContextException(string message)
            : base(message)
        {
        }

        public InvalidDocumentContextException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
