/*
 * Declares the Excel application interface with the members CreateExcelInstance touches: display
 * and alert switches, AutoCorrect, Quit and the Workbooks collection. Each member maps to a
 * dispatch id, and [TypeIdentifier] with the GUID lets the runtime match it to other interop types
 * of the same identity.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.Excel
{
    [DefaultMember("_Default")]
    [TypeIdentifier]
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [ComImport]
    public interface _Application
    {
        /// <summary>
        /// LCIDConversion(0) on these accessors makes the locale id the first unmanaged parameter,
        /// placed before the value for setters. Properties without it, such as DisplayRecentFiles
        /// or ShowStartupDialog, pass no locale id.
        /// </summary>
        bool EnableAnimations
        {
            [DispId(1180), LCIDConversion(0)]
            get;
            [param: In]
            [LCIDConversion(0)]
            [DispId(1180)]
            set;
        }

        /// <summary>
        /// Returns the AutoCorrect interface declared alongside, through which CreateExcelInstance
        /// turns off DisplayAutoCorrectOptions.
        /// </summary>
        AutoCorrect AutoCorrect
        {
            [DispId(1145)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        bool DisplayAlerts
        {
            [DispId(343), LCIDConversion(0)]
            get;
            [param: In]
            [LCIDConversion(0)]
            [DispId(343)]
            set;
        }

        bool DisplayFullScreen
        {
            [DispId(1061), LCIDConversion(0)]
            get;
            [DispId(1061), LCIDConversion(0)]
            [param: In]
            set;
        }

        bool DisplayRecentFiles
        {
            [DispId(926)]
            get;
            [DispId(926)]
            [param: In]
            set;
        }

        bool DisplayScrollBars
        {
            [LCIDConversion(0), DispId(346)]
            get;
            [DispId(346), LCIDConversion(0)]
            [param: In]
            set;
        }

        bool DisplayStatusBar
        {
            [DispId(347), LCIDConversion(0)]
            get;
            [DispId(347), LCIDConversion(0)]
            [param: In]
            set;
        }

        /// <summary>
        /// CreateExcelInstance sets this to false, so the instance accepts no keyboard or mouse
        /// input while the conversion runs.
        /// </summary>
        bool Interactive
        {
            [LCIDConversion(0), DispId(361)]
            get;
            [DispId(361), LCIDConversion(0)]
            [param: In]
            set;
        }

        /// <summary>
        /// Declared with no arguments and dispatch id 302.
        /// </summary>
        [DispId(302)]
        void Quit();

        bool ScreenUpdating
        {
            [DispId(382), LCIDConversion(0)]
            get;
            [param: In]
            [DispId(382)]
            [LCIDConversion(0)]
            set;
        }

        bool Visible
        {
            [LCIDConversion(0)]
            [DispId(558)]
            get;
            [DispId(558), LCIDConversion(0)]
            [param: In]
            set;
        }

        /// <summary>
        /// Returns the collection whose Open method takes the file name and fourteen optional open
        /// arguments.
        /// </summary>
        Workbooks Workbooks
        {
            [DispId(572)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        bool DisplayInfoWindow
        {
            [DispId(1213)]
            get;
            [param: In]
            [DispId(1213)]
            set;
        }

        bool ShowStartupDialog
        {
            [DispId(1960)]
            get;
            [param: In]
            [DispId(1960)]
            set;
        }

        bool DisplayDocumentInformationPanel
        {
            [DispId(2380)]
            get;
            [param: In]
            [DispId(2380)]
            set;
        }

        bool EnableLargeOperationAlert
        {
            [DispId(2388)]
            get;
            [DispId(2388)]
            [param: In]
            set;
        }
    }
}
