/*
 * Output intent for PowerPoint fixed-format export; ConvertPowerPoint passes
 * ppFixedFormatIntentScreen, value 1, when exporting a single slide.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;

namespace Microsoft.Office.Interop.PowerPoint
{
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent")]
    [Guid("2CF9706B-E805-4EF6-BA87-7B7EBBD43D42")]
    public enum PpFixedFormatIntent
    {
        ppFixedFormatIntentScreen = 1,
        ppFixedFormatIntentPrint = 2,
    }
}
