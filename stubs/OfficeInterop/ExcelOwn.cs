// Stands in for the Excel interop types _Application, Workbooks and Range as 011 (MsOfficeConverter) calls them.
// 005 holds its own smaller copies of these three (its Range indexer and non-partial _Application conflict with
// 011's calls), so this file is compiled by 011 only. Same Guids and DispIds as Excel's type library.
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport, Guid("000208D5-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        string ActivePrinter { [DispId(306)] get; [DispId(306)] set; }
        AutoCorrect AutoCorrect { [DispId(1145)] get; }
        MsoAutomationSecurity AutomationSecurity { [DispId(1441)] get; [DispId(1441)] set; }
        int Build { [DispId(314)] get; }
        XlCalculation Calculation { [DispId(316)] get; [DispId(316)] set; }
        bool DisplayAlerts { [DispId(343)] get; [DispId(343)] set; }
        bool DisplayDocumentInformationPanel { [DispId(2380)] get; [DispId(2380)] set; }
        bool DisplayFullScreen { [DispId(1061)] get; [DispId(1061)] set; }
        bool DisplayInfoWindow { [DispId(1213)] get; [DispId(1213)] set; }
        bool DisplayRecentFiles { [DispId(926)] get; [DispId(926)] set; }
        bool DisplayScrollBars { [DispId(346)] get; [DispId(346)] set; }
        bool DisplayStatusBar { [DispId(347)] get; [DispId(347)] set; }
        bool EnableAnimations { [DispId(1180)] get; [DispId(1180)] set; }
        bool EnableLargeOperationAlert { [DispId(2388)] get; [DispId(2388)] set; }
        int Hwnd { [DispId(1950)] get; }
        bool Interactive { [DispId(361)] get; [DispId(361)] set; }
        bool MapPaperSize { [DispId(1135)] get; [DispId(1135)] set; }
        bool ScreenUpdating { [DispId(382)] get; [DispId(382)] set; }
        bool ShowStartupDialog { [DispId(1960)] get; [DispId(1960)] set; }
        string Version { [DispId(392)] get; }
        bool Visible { [DispId(558)] get; [DispId(558)] set; }
        Workbooks Workbooks { [DispId(572)] get; }

        [DispId(302)]
        void Quit();
    }

    [ComImport, Guid("000208DB-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbooks : IEnumerable
    {
        int Count { [DispId(118)] get; }

        [DispId(181)]
        Workbook Add([Optional] object Template);

        /// <summary>
        /// Every argument after Filename is optional in the interop but required here, so each call
        /// passes all fifteen.
        /// </summary>
        [DispId(1923)]
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
            object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter,
            object AddToMru, object Local, object CorruptLoad);
    }

    [ComImport, Guid("00020846-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range : IEnumerable
    {
        dynamic this[object RowIndex, [Optional] object ColumnIndex] { [DispId(0)] get; }
        int Count { [DispId(118)] get; }
        Range Columns { [DispId(241)] get; }
        Range Rows { [DispId(258)] get; }
        dynamic Width { [DispId(122)] get; }
        dynamic Height { [DispId(123)] get; }
        object Hidden { [DispId(268)] get; [DispId(268)] set; }
        object ColumnWidth { [DispId(242)] get; [DispId(242)] set; }
        object RowHeight { [DispId(272)] get; [DispId(272)] set; }
        object Formula { [DispId(261)] get; [DispId(261)] set; }
        object HasFormula { [DispId(267)] get; }

        // Value(RangeValueDataType) is a parameterized property: called as get_Value/set_Value.
        [DispId(6)]
        object get_Value(object RangeValueDataType);

        [DispId(6)]
        void set_Value(object RangeValueDataType, object value);

        /// <summary>
        /// ReferenceStyle must be given here, while the interop makes all five arguments optional
        /// with xlA1 as the default style.
        /// </summary>
        [DispId(236)]
        string get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External, object RelativeTo);

        [DispId(237)]
        object AutoFit();

        [DispId(551)]
        object Copy(object Destination);

        [DispId(410)]
        Range SpecialCells(XlCellType Type, object Value);

        /// <summary>
        /// None of the nine arguments is optional here. In the interop only What is required, and
        /// SearchDirection defaults to xlNext.
        /// </summary>
        [DispId(398)]
        Range Find(object What, object After, object LookIn, object LookAt, object SearchOrder, XlSearchDirection SearchDirection,
            object MatchCase, object MatchByte, object SearchFormat);

        [DispId(399)]
        Range FindNext(object After);
    }
}
