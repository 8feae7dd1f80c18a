/*
 * Order in which slides fill a handout page; ConvertPowerPoint passes ppPrintHandoutVerticalFirst,
 * value 1, together with ppPrintOutputSlides.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.PowerPoint
{
    [Guid("D3A902F8-8526-4DDB-A72E-218C989128DB")]
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder")]
    public enum PpPrintHandoutOrder
    {
        ppPrintHandoutVerticalFirst = 1,
        ppPrintHandoutHorizontalFirst = 2,
    }
}
