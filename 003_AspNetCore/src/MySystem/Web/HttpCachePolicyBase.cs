/*
 * Declares overridable cache-control setters, each throwing NotImplementedException unless a
 * derived class overrides it.
 */
using System;

namespace MySystem.Web;

public class HttpCachePolicyBase
{
    public virtual void SetCacheability(HttpCacheability cacheability) => throw new NotImplementedException();

    public virtual void SetMaxAge(TimeSpan delta) => throw new NotImplementedException();
}
