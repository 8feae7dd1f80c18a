/*
 * Sets what each exported page shows: slides, handouts of several slide counts, notes pages, an
 * outline or build slides. ConvertPowerPoint uses only ppPrintOutputSlides, value 1.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.PowerPoint
{
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpPrintOutputType")]
    [Guid("8D624138-9944-443C-8BE1-EB10E90DD8C6")]
    public enum PpPrintOutputType
    {
        ppPrintOutputSlides = 1,
        ppPrintOutputTwoSlideHandouts = 2,
        ppPrintOutputThreeSlideHandouts = 3,
        ppPrintOutputSixSlideHandouts = 4,
        ppPrintOutputNotesPages = 5,
        ppPrintOutputOutline = 6,
        ppPrintOutputBuildSlides = 7,
        /// <summary>
        /// The numbering does not follow slide count: the four-, nine- and one-slide handouts take
        /// 8, 9 and 10, after the outline and build values.
        /// </summary>
        ppPrintOutputFourSlideHandouts = 8,
        ppPrintOutputNineSlideHandouts = 9,
        ppPrintOutputOneSlideHandouts = 10, // 0x0000000A
    }
}
