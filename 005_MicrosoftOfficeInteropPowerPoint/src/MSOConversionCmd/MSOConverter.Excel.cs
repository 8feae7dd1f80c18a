/*
 * Converts a workbook to PDF through Excel automation. It opens the source read-only, exports
 * either every page or only the page in pageNumber, and retries the export while Excel reports it
 * is busy. Whatever happens, the workbook is closed without saving and released, and Excel is told
 * to quit.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MSOConversionCmd
{
    public partial class MSOConverter
    {
        private void ConvertExcel(string sourceTempName, string targetTempName)
        {
            Microsoft.Office.Interop.Excel.Application msoApplication = MSOConverter.CreateExcelInstance();
            Microsoft.Office.Interop.Excel.Workbook currentWorkbook = null;
            try
            {
                int retries = maxRetries;
                // Positional Workbooks.Open arguments: no link updates, read-only, ignore the
                // read-only recommendation, not editable, no notify, and not added to the recent
                // list.
                currentWorkbook = msoApplication.Workbooks.Open(sourceTempName, 0, true, Missing.Value, Missing.Value, Missing.Value,
                                                                 true, Missing.Value, Missing.Value, false, false, Missing.Value,
                                                                 false, Missing.Value, Missing.Value);
                Console.WriteLine("Workbook opened: {0}.", currentWorkbook != null);
                // With a budget of 3, attempts run with retries at 2, 1 and 0, and a busy error on
                // the third is rethrown, so there are at most 3 attempts with 100 ms pauses
                // between them. A budget of zero or less skips the export.
                while (retries > 0)
                {
                    retries--;
                    try
                    {
                        // -1 leaves From and To unset so every page is exported; any other value
                        // sets From equal to To, so 3 exports only page 3.
                        Object page = (pageNumber == -1) ? Missing.Value : (Object)pageNumber;
                        currentWorkbook.ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF,
                                                            targetTempName,
                                                            Missing.Value,
                                                            false,
                                                            false,
                                                            page,
                                                            page,
                                                            false,
                                                            Missing.Value);
                        break;
                    }
                    catch (COMException ex)
                    {
                        if ((ex.ErrorCode != RPC_E_SERVERCALL_RETRYLATER) || (retries == 0))
                        {
                            throw;
                        }
                        else if (ex.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and then rethrown; the finally block still closes everything.
                Console.WriteLine("Exception: [{0}] {1} {2}.", ex.Message, Environment.NewLine, ex);
                throw;
            }
            finally
            {
                if (currentWorkbook != null)
                {
                    // Close the workbook and release the reference.
                    currentWorkbook.Saved = true;
                    currentWorkbook.Close(false, Missing.Value, Missing.Value);
                    Marshal.FinalReleaseComObject(currentWorkbook);
                }
                // Close the application and release the reference.
                msoApplication.Quit();
            }
        }
    }
}
