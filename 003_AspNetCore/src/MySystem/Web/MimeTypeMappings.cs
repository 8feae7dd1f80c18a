/*
 * Maps a file extension to a MIME type for a response content type. The lookup ignores case and
 * leading dots, and a null or unknown extension falls back to the generic binary type.
 */
using System;
using System.Collections.Generic;

namespace MySystem.Web;

public static class MimeTypeMappings
{
    /// <summary>
    /// Keys are bare extensions with no dot. The OrdinalIgnoreCase comparer makes "PDF" and "pdf"
    /// the same key, so listing both would throw a duplicate-key error when the type initialises.
    /// </summary>
    static readonly Dictionary<string, string> mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "pdf", "application/pdf" },
        { "doc", "application/msword" },
        { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
        { "xls", "application/vnd.ms-excel" },
        { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
        { "ppt", "application/vnd.ms-powerpoint" },
        { "pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
        { "odt", "application/vnd.oasis.opendocument.text" },
        { "rtf", "application/rtf" },
        { "txt", "text/plain" },
        { "csv", "text/csv" },
        { "htm", "text/html" },
        { "html", "text/html" },
        { "xml", "application/xml" },
        { "json", "application/json" },
        { "js", "application/javascript" },
        { "css", "text/css" },
        { "eml", "message/rfc822" },
        { "msg", "application/vnd.ms-outlook" },
        { "zip", "application/zip" },
        { "tif", "image/tiff" },
        { "tiff", "image/tiff" },
        { "jpg", "image/jpeg" },
        { "jpeg", "image/jpeg" },
        { "png", "image/png" },
        { "gif", "image/gif" },
        { "bmp", "image/bmp" },
        { "svg", "image/svg+xml" },
        { "dwg", "image/vnd.dwg" },
        { "dxf", "image/vnd.dxf" },
    };

    public static string GetMimeType(string extension)
    {
        // TrimStart removes every leading dot, so ".pdf" and "..PDF" both find "pdf". A whole
        // filename such as "a.pdf" is not a key and falls through to the default.
        if (extension != null && mappings.TryGetValue(extension.TrimStart('.'), out string mimeType))
        {
            return mimeType;
        }
        return "application/octet-stream";
    }
}
