/*
 * Wraps an Excel Hyperlinks collection, giving a count, a lazy sequence of single-link proxies and
 * a bulk Disable that tallies results. A null collection is allowed and behaves as empty. Disable
 * walks the sequence, disables each link and disposes its proxy at once, so only one link's COM
 * object is held at a time.
 */
namespace A
{
    #region using ...

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using MsOfficeConverter;
    using MsOfficeConverter.Interfaces;
    using ExcelIOP = Microsoft.Office.Interop.Excel;

    #endregion

    /// <summary />
    internal class ExcelHyperlinksProxy : Disposable, IExcelHyperlinks, IOfficeHyperlinks<IExcelHyperlink>, IEnumerable<IExcelHyperlink>, IEnumerable, IDisposable
    {
        #region "Attributes"

        private ExcelIOP.Hyperlinks hyperlinks;
        #endregion

        #region "Constructor"

        internal ExcelHyperlinksProxy(ExcelIOP.Hyperlinks hyperlinks)
        {
            this.hyperlinks = hyperlinks;
        }

        #endregion

        #region "Public properties"

        /// <summary />
        public int Count
        {
            get
            {
                this.DisposedThrow();
                // A null collection, as the unknown sheet proxy passes, counts as empty rather
                // than throwing.
                if (this.hyperlinks == null)
                    return 0;
                return this.hyperlinks.Count;
            }
        }

        #endregion

        #region Interfaces implementation

        /// <summary />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)this.GetEnumerator();
        }

        /// <summary />
        public IEnumerator<IExcelHyperlink> GetEnumerator()
        {
            // Runs on the first MoveNext, not when GetEnumerator is called.
            this.DisposedThrow();
            if (this.hyperlinks != null)
            {
                IEnumerator enumerator = this.hyperlinks.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ExcelIOP.Hyperlink current = (ExcelIOP.Hyperlink)enumerator.Current;
                        // Ownership of each wrapped link passes to the caller, who must dispose
                        // the proxy.
                        yield return (IExcelHyperlink)new ExcelHyperlinkProxy(current);
                    }
                }
                finally
                {
                    (enumerator as IDisposable)?.Dispose();
                }
            }
        }

        #endregion
        #region "Public methodes"

        /// <summary />
        public void Disable(ref int disabled, ref int skipped)
        {
            // Counts are added to what the caller already has; for three links, one empty, one
            // cleared and one failing, disabled and skipped each rise by one and the empty one
            // changes neither.
            foreach (IExcelHyperlink excelHyperlink in this)
            {
                // Disposing each link right after use releases its COM reference inside the loop.
                using (excelHyperlink)
                {
                    bool? nullable = excelHyperlink.Disable();
                    if (nullable.HasValue)
                    {
                        if (nullable.GetValueOrDefault() == true)
                            ++disabled;
                        else
                            ++skipped;
                    }
                }
            }
        }

        /// <summary />
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Disposed stays false until the base call, so this guard stops a repeated Dispose
                // from releasing the collection twice.
                if (!this.Disposed && this.hyperlinks != null)
                {
                    int num = Marshal.FinalReleaseComObject((object)this.hyperlinks);
                    this.hyperlinks = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
