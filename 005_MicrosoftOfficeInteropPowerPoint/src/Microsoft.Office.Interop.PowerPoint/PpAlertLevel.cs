/*
 * Alert levels for a PowerPoint instance; CreatePowerPointInstance assigns ppAlertsNone, value 1,
 * to DisplayAlerts. The values start at 1, not 0.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.PowerPoint
{
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpAlertLevel")]
    [Guid("14876707-AF12-41EE-983D-E7366840A4DF")]
    public enum PpAlertLevel
    {
        ppAlertsNone = 1,
        ppAlertsAll = 2,
    }
}
