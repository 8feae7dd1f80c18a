/*
 * Declares PowerPoint's AutoCorrect interface with only DisplayAutoCorrectOptions, dispatch id
 * 2001, which CreatePowerPointInstance sets to false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.PowerPoint
{
    [ComImport]
    [Guid("914934ED-5A91-11CF-8700-00AA0060263B")]
    [TypeIdentifier]
    public interface AutoCorrect
    {
        bool DisplayAutoCorrectOptions
        {
            [DispId(2001)]
            get;
            [DispId(2001)]
            [param: In]
            set;
        }
    }
}
