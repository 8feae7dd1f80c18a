/*
 * Response surface the handlers write to: status, description, content type, headers, cache
 * policy, body text and output stream. Every member is virtual and throws NotImplementedException,
 * so a subclass must override each member a handler touches. HttpPostPiiDetector, for one, needs
 * StatusCode, StatusDescription, ContentType, Headers, Cache and Write.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace MySystem.Web;

public class HttpResponseBase
{
    public virtual HttpCachePolicyBase Cache => throw new NotImplementedException();

    public virtual int StatusCode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public virtual string StatusDescription { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public virtual string ContentType { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public virtual bool BufferOutput { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public virtual NameValueCollection Headers => throw new NotImplementedException();

    public virtual Stream OutputStream => throw new NotImplementedException();

    public virtual void Write(string s) => throw new NotImplementedException();

    public virtual void AddHeader(string name, string value) => throw new NotImplementedException();

    public virtual void AppendHeader(string name, string value) => throw new NotImplementedException();
}
