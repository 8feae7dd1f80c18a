// Stands in for the Office core types (office.dll, not served) that 011 and 005 call, beside 005's own copy of
// MsoTriState (005_MicrosoftOfficeInteropPowerPoint/src/Microsoft.Office.Core.cs).
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport, Guid("000C0410-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface SignatureSet
    {
        int Count { [DispId(1610809345)] get; }
    }

    public enum MsoAutomationSecurity { msoAutomationSecurityLow = 1, msoAutomationSecurityByUI = 2, msoAutomationSecurityForceDisable = 3 }

    public enum MsoShapeType { msoShapeTypeMixed = -2, msoChart = 3, msoEmbeddedOLEObject = 7, msoPicture = 13 }

    public enum MsoScaleFrom { msoScaleFromTopLeft = 0, msoScaleFromMiddle = 1, msoScaleFromBottomRight = 2 }
}
