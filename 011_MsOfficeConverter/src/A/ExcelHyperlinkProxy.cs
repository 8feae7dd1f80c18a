/*
 * Wraps one Excel hyperlink so its address and sub-address can be read, set or cleared, and
 * releases the COM object when disposed. Disable reports three outcomes through a nullable bool,
 * which the hyperlink collection proxy counts.
 */
namespace A
{
    #region using ...

    using System;
    using System.Runtime.InteropServices;
    using MsOfficeConverter;
    using MsOfficeConverter.Interfaces;
    using ExcelIOP = Microsoft.Office.Interop.Excel;

    #endregion

    internal class ExcelHyperlinkProxy : Disposable, IExcelHyperlink, IOfficeHyperlink, IDisposable
    {
        #region "Attributes"

        /// <summary>
        /// Set to null once released, so a second Dispose does nothing.
        /// </summary>
        ExcelIOP.Hyperlink hyperlink;

        #endregion

        #region "Constructor"

        internal ExcelHyperlinkProxy(ExcelIOP.Hyperlink hyperlink)
        {
            this.hyperlink = hyperlink;
        }

        #endregion

        #region "Public properties"

        /// <summary />
        public string Address
        {
            get
            {
                this.DisposedThrow();
                return this.hyperlink.Address;
            }
            set
            {
                this.DisposedThrow();
                this.hyperlink.Address = value;
            }
        }

        /// <summary />
        public string SubAddress
        {
            get
            {
                this.DisposedThrow();
                return this.hyperlink.SubAddress;
            }
            set
            {
                this.DisposedThrow();
                this.hyperlink.SubAddress = value;
            }
        }

        #endregion

        #region "Interface implementation"

        /// <summary />
        public bool? Disable()
        {
            try
            {
                // An empty address means nothing to disable, reported as null so the caller counts
                // it neither way.
                if (string.IsNullOrEmpty(this.Address))
                    return new bool?();
                // Clears the address first and then the in-document target, leaving the link text
                // without any destination.
                this.Address = string.Empty;
                this.SubAddress = string.Empty;
                return new bool?(true);
            }
            catch
            {
                // Any failure, including a disposed proxy, becomes false, which the collection
                // proxy counts as skipped.
                return new bool?(false);
            }
        }

        /// <summary />
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Disposed stays false until the base call, so this guard stops a repeated Dispose
                // from releasing twice.
                if (!this.Disposed && this.hyperlink != null)
                {
                    Marshal.FinalReleaseComObject((object)this.hyperlink);
                    this.hyperlink = null;
                }
            }
            finally
            {
                // Always runs, so the base marks the object disposed even if the release throws.
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
