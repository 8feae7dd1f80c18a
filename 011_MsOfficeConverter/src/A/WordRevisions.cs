/*
 * Enumerates Word's revision collection through the collection's own COM enumerator and wraps each
 * current item in a new WordRevision that carries the shared markup settings. CurrentIndex follows
 * the position: it is -1 before the first MoveNext, after Reset and after disposal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using Word = Microsoft.Office.Interop.Word;

namespace A
{
    internal class WordRevisions : Disposable, IWordRevisions
    {
        private readonly WordDocument.MarkupLayout settings;
        private Word.Revisions revisions;
        private IEnumerator enumerator;
        private int currentIndex;

        internal WordRevisions(Word.Revisions revisions, WordDocument.MarkupLayout settings)
        {
            this.settings = settings;

            this.revisions = revisions;
            enumerator = this.revisions.GetEnumerator();
            CurrentIndex = -1;
        }

        public int CurrentIndex
        {
            get
            {
                return currentIndex;
            }
            private set
            {
                currentIndex = value;
            }
        }

        public int Count
        {
            get
            {
                DisposedThrow();
                return revisions.Count;
            }
        }

        /// <summary>
        /// A new wrapper is created on every read, so reading Current twice gives two objects, and
        /// each must be disposed.
        /// </summary>
        public IWordRevision Current
        {
            get
            {
                DisposedThrow();
                return new WordRevision((Word.Revision)enumerator.Current, settings);
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        /// <summary>
        /// The index rises even when MoveNext returns false. With 2 revisions the calls give
        /// 0/true, 1/true, then 2/false.
        /// </summary>
        public bool MoveNext()
        {
            DisposedThrow();
            CurrentIndex++;
            return enumerator.MoveNext();
        }

        public void Reset()
        {
            DisposedThrow();
            CurrentIndex = -1;
            enumerator.Reset();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    // The enumerator is dropped only on an explicit Dispose. The collection is
                    // released on either path.
                    if (disposing)
                    {
                        enumerator = null;
                    }

                    if (revisions != null)
                    {
                        Marshal.FinalReleaseComObject(revisions);
                        revisions = null;
                        CurrentIndex = -1;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
