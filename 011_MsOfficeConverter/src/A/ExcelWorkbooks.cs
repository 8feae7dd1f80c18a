/*
 * Wraps Excel's Workbooks collection and opens files through it. Each opened workbook is returned
 * as an ExcelWorkbook that shares this object's logger. Open loads files read-only and can request
 * Excel's repair load. One specific COM failure is turned into an exception with its own message,
 * while all other errors are rethrown unchanged. Dispose releases the collection wrapper once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;

namespace A
{
    internal class ExcelWorkbooks : Disposable, MsOfficeConverter.Interfaces.IExcelWorkbooks
    {
        private Workbooks workbooks;
        private readonly Logger logger;

        internal ExcelWorkbooks(Workbooks workbooks, Logger logger)
        {
            this.workbooks = workbooks;
            this.logger = logger;
        }

        public int Count
        {
            get
            {
                DisposedThrow();
                return this.workbooks.Count;
            }
        }

        public IExcelWorkbook Open(string filename, string password, bool withRepair)
        {
            DisposedThrow();
            try
            {
                // Arguments are positional. The file opens read-only with the given password, the
                // converter's list separator is passed as the delimiter, and withRepair chooses
                // xlRepairFile over xlNormalLoad as the corrupt-load mode.
                Workbook workbook = this.workbooks.Open(
                    filename,
                    Type.Missing,
                    true,
                    6,
                    password,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    OfficeConverterBase.ListSeparator,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    withRepair ? XlCorruptLoad.xlRepairFile : XlCorruptLoad.xlNormalLoad
                );
                if (workbook == null)
                {
                    throw new Exception(MD.B(13744));
                }
                return new ExcelWorkbook(workbook, logger);
            }
            catch (COMException x)
            {
                // The error is replaced only when both the HRESULT and a fixed message fragment
                // match. Everything else, including other messages with this code, is rethrown
                // with its original stack by the bare throw.
                if (x.ErrorCode == unchecked((int)0x800A03EC))
                {
                    if (x.Message.IndexOf(MD.B(13805), StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        throw new Exception(MD.B(13822));
                    }
                }
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && this.workbooks != null)
                {
                    int refCount = Marshal.FinalReleaseComObject(this.workbooks);
                    this.workbooks = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
