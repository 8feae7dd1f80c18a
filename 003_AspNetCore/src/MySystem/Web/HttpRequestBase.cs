/*
 * Defines an overridable view of an HTTP request: query string, method, headers, body stream, path
 * parts, content length and URL. Every property here throws NotImplementedException when read, so
 * callers depend on a derived class overriding each property they use.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace MySystem.Web;

public class HttpRequestBase
{
    public virtual NameValueCollection QueryString => throw new NotImplementedException();

    public virtual string HttpMethod => throw new NotImplementedException();

    public virtual NameValueCollection Headers => throw new NotImplementedException();

    public virtual Stream InputStream => throw new NotImplementedException();

    public virtual string Path => throw new NotImplementedException();

    public virtual string PathInfo => throw new NotImplementedException();

    public virtual int ContentLength => throw new NotImplementedException();

    public virtual Uri Url => throw new NotImplementedException();
}
