/*
 * Exception for a source document that has too many pages, whose ErrorCode text doubles as the
 * message of the parameterless constructor.
 */
using System;

internal class TooManyPagesInSourceDocumentException : Exception
{
    public static string ErrorCode { get { return "TooManyPagesInSourceDocument"; } }

    public TooManyPagesInSourceDocumentException() 
        : base(ErrorCode) { }

    public TooManyPagesInSourceDocumentException(string message) 
        : base(message) { }

    public TooManyPagesInSourceDocumentException(string message, Exception inner) 
        : base(message, inner) { }
}
