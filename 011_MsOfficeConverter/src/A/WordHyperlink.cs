/*
 * Wraps one Word hyperlink so callers can read or change its address and sub-address, or
 * neutralize the link. The wrapper owns the COM object and releases it fully on dispose. Property
 * access after dispose throws through DisposedThrow.
 */
using System.Runtime.InteropServices;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using Word = Microsoft.Office.Interop.Word;

namespace A
{
    class WordHyperlink : Disposable, IWordHyperlink
    {
        private Word.Hyperlink hyperlink;

        internal WordHyperlink(Word.Hyperlink hyperlink)
        {
            this.hyperlink = hyperlink;
        }

        public string Address
        {
            get
            {
                DisposedThrow();
                return hyperlink.Address;
            }
            set
            {
                DisposedThrow();
                hyperlink.Address = value;
            }
        }

        public string SubAddress
        {
            get
            {
                DisposedThrow();
                return hyperlink.SubAddress;
            }
            set
            {
                DisposedThrow();
                hyperlink.SubAddress = value;
            }
        }

        /// <summary>
        /// Three results: true when the link had an address and was rewritten to a fixed address
        /// with an empty sub-address; null when the address was empty and nothing changed; false
        /// when any COM call, or the disposed check, threw.
        /// </summary>
        public bool? Disable()
        {
            try
            {
                if (!string.IsNullOrEmpty(Address))
                {
                    Address = MD.B(13958);
                    SubAddress = string.Empty;

                    return true;
                }
                return null;
            }
            catch
            {
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (hyperlink != null)
                    {
                        Marshal.FinalReleaseComObject(hyperlink);
                        hyperlink = null;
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
