/*
 * Wraps Word's hyperlink collection, giving its count and an enumeration in which each COM
 * hyperlink is wrapped in a new WordHyperlink that the consumer must dispose. Disable walks every
 * link, neutralizes it and tallies the outcomes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using Word = Microsoft.Office.Interop.Word;

namespace A
{
    class WordHyperlinks : Disposable, IWordHyperlinks
    {
        private Word.Hyperlinks hyperlinks;

        internal WordHyperlinks(Word.Hyperlinks hyperlinks)
        {
            this.hyperlinks = hyperlinks;
        }

        public int Count
        {
            get
            {
                DisposedThrow();
                return hyperlinks.Count;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Because this is an iterator, DisposedThrow runs only when enumeration starts, not when
        /// GetEnumerator is called.
        /// </summary>
        public IEnumerator<IWordHyperlink> GetEnumerator()
        {
            DisposedThrow();

            foreach (Word.Hyperlink link in hyperlinks)
            {
                yield return new WordHyperlink(link);
            }
        }

        /// <summary>
        /// Counts are added to the callers' existing values, so totals can accumulate across
        /// collections. With three links that are rewritten, empty and failing, disabled and
        /// skipped each rise by 1, and the empty link counts in neither.
        /// </summary>
        public void Disable(ref int disabled, ref int skipped)
        {
            foreach (var link in this)
                using (link)
                {
                    switch (link.Disable())
                    {
                        case null:
                            break;
                        case true:
                            disabled++;
                            break;
                        case false:
                            skipped++;
                            break;
                    }
                }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (hyperlinks != null)
                    {
                        // Releases only the collection. Each link wrapper releases its own COM
                        // object.
                        Marshal.FinalReleaseComObject(hyperlinks);
                        hyperlinks = null;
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
