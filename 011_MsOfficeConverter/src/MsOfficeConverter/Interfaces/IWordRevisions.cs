/*
 * Steps through a Word document's revisions as a disposable enumerator that also reports its
 * current position and total count.
 */
using System;
using System.Collections.Generic;

namespace MsOfficeConverter.Interfaces
{
    public interface IWordRevisions : IEnumerator<IWordRevision>, IDisposable
    {
        int CurrentIndex
        {
            get;
        }

        int Count
        {
            get;
        }
    }
}
