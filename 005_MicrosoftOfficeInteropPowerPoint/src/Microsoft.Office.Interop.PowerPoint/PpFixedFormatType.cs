/*
 * Target format for PowerPoint fixed-format export; ConvertPowerPoint passes ppFixedFormatTypePDF,
 * value 2, to ExportAsFixedFormat, and the shown code does not use the XPS value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.PowerPoint
{
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpFixedFormatType")]
    [Guid("CD470FBB-4284-4670-87E5-F315EF63D556")]
    public enum PpFixedFormatType
    {
        ppFixedFormatTypeXPS = 1,
        ppFixedFormatTypePDF = 2,
    }
}
