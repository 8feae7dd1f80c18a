/*
 * Declares the Excel AutoCorrect dispatch interface with the one property CreateExcelInstance
 * sets. [TypeIdentifier] lets the runtime treat it as the same type as any interop type with this
 * GUID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208D4-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface AutoCorrect
    {
        /// <summary>
        /// Read and written through dispatch id 1926; CreateExcelInstance sets it to false.
        /// </summary>
        bool DisplayAutoCorrectOptions
        {
            [MethodImpl(MethodImplOptions.PreserveSig), DispId(1926)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig), DispId(1926)]
            [param: In]
            set;
        }
    }
}
