// Stands in for starting and releasing Office through COM, which Mono cannot do (ole32): compiled into 005 only in
// its stand-in build, these names in MSOConverter's namespace shadow System.Activator and Marshal there.
// CreateInstance starts the stand-in Word, Excel or PowerPoint for their CLSIDs; MSO_STANDIN_BUSY=n makes the
// first n saves/exports of the Office so started answer busy (RPC_E_SERVERCALL_RETRYLATER).
using System;
using MSOStandIn;

namespace MSOConversionCmd
{
    internal static class Activator
    {
        internal static object CreateInstance(Type type)
        {
            int busy;
            StandInOffice.BusyCalls = int.TryParse(Environment.GetEnvironmentVariable("MSO_STANDIN_BUSY"), out busy) ? busy : 0;
            if (type.GUID == typeof(Microsoft.Office.Interop.Word.ApplicationClass).GUID)
            {
                return new WordApplication();
            }
            if (type.GUID == typeof(Microsoft.Office.Interop.Excel.ApplicationClass).GUID)
            {
                return new ExcelApplication();
            }
            if (type.GUID == typeof(Microsoft.Office.Interop.PowerPoint.ApplicationClass).GUID)
            {
                return new PowerPointApplication();
            }
            return System.Activator.CreateInstance(type);
        }
    }

    internal static class Marshal
    {
        internal static int FinalReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o) : 0;
        }
    }
}
