/*
 * Declares local COM interfaces for the parts of the Word object model this code reaches: opening
 * documents, reading and editing ranges, fields, hyperlinks, revisions, inline pictures and page
 * setup, table cells and columns, panes with their laid-out pages, and application options.
 * Navigation runs through Range: a Paragraph, Cell, HeaderFooter or Revision yields a Range, and a
 * Range yields its Fields, Hyperlinks, InlineShapes, Revisions, PageSetup and Font. Each interface
 * carries Word's interface GUID and TypeIdentifierAttribute, so the runtime treats it as the same
 * type as Word's own interface with that GUID. Each property's getter and setter share one DispId,
 * forming a single COM property.
 */
namespace Microsoft.Office.Interop.Word {
    
    /// <summary>
    /// Word's AutoCorrect settings object. Only the flag that controls whether the AutoCorrect
    /// options button is shown is declared here.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00020949-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface AutoCorrect {
        
        bool DisplayAutoCorrectOptions {
            [System.Runtime.InteropServices.DispIdAttribute(20)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(20)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
    }

    /// <summary>
    /// DefaultMemberAttribute together with DispId 0 makes Range the default value of a Cell, so
    /// late-bound use of the cell itself yields its Range. The text and formatting of a table cell
    /// are reached only through that Range.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Range")]
    [System.Runtime.InteropServices.GuidAttribute("0002094E-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Cell {
        
        Microsoft.Office.Interop.Word.Range Range {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Width is measured in points, and writing it resizes the column.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0002094F-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Column {

        float Width {
            [System.Runtime.InteropServices.DispIdAttribute(3)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(3)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
    }

    /// <summary>
    /// Item uses DispId 0, the COM default member. Word collections count from 1, so Item(1) is the
    /// first column and Item(0) fails with a COM error.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0002094B-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Columns : System.Collections.IEnumerable {

        [System.Runtime.InteropServices.DispIdAttribute(0)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        Microsoft.Office.Interop.Word.Column Item([System.Runtime.InteropServices.InAttribute()] int Index);
    }

    /// <summary>
    /// Only Count is declared. It lets a caller test whether the source object has any comments
    /// without walking them.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    [System.Runtime.InteropServices.GuidAttribute("00020940-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Comments : System.Collections.IEnumerable {

        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            get;
        }
    }

    /// <summary>
    /// Count reports how many documents are open in this Word instance, including documents opened
    /// without a window.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    [System.Runtime.InteropServices.GuidAttribute("0002096C-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Documents : System.Collections.IEnumerable {

        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            get;
        }
        
        /// <summary>
        /// Every argument is a ref object marshalled as a VARIANT because the COM method takes
        /// VARIANT pointers. FileName is required and the rest are Optional. To leave one at Word's
        /// default, pass an object holding Type.Missing, or omit it, since C# lets COM calls drop
        /// ref and skip optional arguments. For example, ReadOnly true, AddToRecentFiles false and
        /// Visible false open a file without write access, without a recent-files entry and without
        /// a window. The result is a wrapped Document, and a failed open surfaces as a
        /// COMException.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(19)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        Microsoft.Office.Interop.Word.Document Open(
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object FileName, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object ConfirmConversions, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object ReadOnly, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object AddToRecentFiles, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object PasswordDocument, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object PasswordTemplate, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object Revert, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object WritePasswordDocument, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object WritePasswordTemplate, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object Format, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object Encoding, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object Visible, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object OpenAndRepair, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object DocumentDirection, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object NoEncodingDialog, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object XMLTransform);
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Code")]
    [System.Runtime.InteropServices.GuidAttribute("0002092F-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Field {

        /// <summary>
        /// Tells the kind of field, so callers can treat, for example, date fields and reference
        /// fields differently before updating or locking them.
        /// </summary>
        Microsoft.Office.Interop.Word.WdFieldType Type {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            get;
        }

        /// <summary>
        /// A locked field keeps its current result, and Word does not recalculate it when fields
        /// are updated. Locking therefore freezes values such as dates before output.
        /// </summary>
        bool Locked {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        /// <summary>
        /// When true, the field code is displayed in place of the field's result.
        /// </summary>
        bool ShowCodes {
            [System.Runtime.InteropServices.DispIdAttribute(9)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(9)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// Recalculates the field's result and returns true when the update succeeded.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(101)]
        bool Update();
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00020930-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    public interface Fields : System.Collections.IEnumerable {

        /// <summary>
        /// Count uses DispId 1 here, whereas Comments and Documents use DispId 2. DispIds cannot be
        /// copied from one collection interface to another.
        /// </summary>
        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            get;
        }
        
        /// <summary>
        /// DispId -4 is COM's DISPID_NEWENUM. The runtime turns the returned enumerator into an
        /// IEnumerator, so foreach yields each field as an object that must be cast to Field.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Range is the default member with DispId 0, and the header's or footer's text and fields are
    /// edited through it.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Range")]
    [System.Runtime.InteropServices.GuidAttribute("00020985-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface HeaderFooter {
        
        Microsoft.Office.Interop.Word.Range Range {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    [System.Runtime.InteropServices.GuidAttribute("00020984-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface HeadersFooters : System.Collections.IEnumerable {

        /// <summary>
        /// Standard COM enumerator (DISPID_NEWENUM). Each item comes back as an object that must be
        /// cast to HeaderFooter.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        System.Collections.IEnumerator GetEnumerator();
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0002099D-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Hyperlink {
        
        /// <summary>
        /// The link target, such as a URL or file path. A link to a place inside the same document
        /// has no Address, only a SubAddress.
        /// </summary>
        string Address {
            [System.Runtime.InteropServices.DispIdAttribute(1100)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1100)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// The location inside the target, such as a bookmark name. It is marshalled as a BSTR like
        /// Address.
        /// </summary>
        string SubAddress {
            [System.Runtime.InteropServices.DispIdAttribute(1101)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1101)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    [System.Runtime.InteropServices.GuidAttribute("0002099C-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Hyperlinks : System.Collections.IEnumerable {

        /// <summary>
        /// Count lets a caller skip hyperlink processing for a range that has none without creating
        /// an enumerator.
        /// </summary>
        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            get;
        }
        
        /// <summary>
        /// Standard COM enumerator. Each item is an object to be cast to Hyperlink.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        System.Collections.IEnumerator GetEnumerator();
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("000209A8-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface InlineShape {

        /// <summary>
        /// Distinguishes embedded pictures, linked pictures and other inline objects, so code can
        /// act only on the kinds it handles.
        /// </summary>
        Microsoft.Office.Interop.Word.WdInlineShapeType Type {
            [System.Runtime.InteropServices.DispIdAttribute(6)]
            get;
        }

        /// <summary>
        /// Height and Width are absolute sizes in points.
        /// </summary>
        float Height {
            [System.Runtime.InteropServices.DispIdAttribute(8)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(8)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        float Width {
            [System.Runtime.InteropServices.DispIdAttribute(9)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(9)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        /// <summary>
        /// ScaleHeight and ScaleWidth are percentages of the shape's original size, so 50 means
        /// half the original size and 100 means the original size.
        /// </summary>
        float ScaleHeight {
            [System.Runtime.InteropServices.DispIdAttribute(10)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(10)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        float ScaleWidth {
            [System.Runtime.InteropServices.DispIdAttribute(11)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(11)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        /// <summary>
        /// With msoTrue, setting one dimension also changes the other to keep the proportion. For
        /// example, a 200 by 100 point picture set to Width 100 becomes 100 by 50. Set msoFalse
        /// first when both dimensions must be set independently.
        /// </summary>
        Microsoft.Office.Core.MsoTriState LockAspectRatio {
            [System.Runtime.InteropServices.DispIdAttribute(12)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(12)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        /// <summary>
        /// Gives the picture adjustments of this shape, such as Brightness.
        /// </summary>
        Microsoft.Office.Interop.Word.PictureFormat PictureFormat {
            [System.Runtime.InteropServices.DispIdAttribute(118)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;

            [System.Runtime.InteropServices.DispIdAttribute(118)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Makes this shape Word's current selection, replacing whatever was selected before. The
        /// selection is shared state of the Word window, so it affects any other code that works on
        /// the selection.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(65535)]
        void Select();
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    [System.Runtime.InteropServices.GuidAttribute("000209A9-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface InlineShapes : System.Collections.IEnumerable {

        /// <summary>
        /// Standard COM enumerator. Each item is an object to be cast to InlineShape.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Settings of the Word application instance rather than of a single document. A change affects
    /// every document the instance handles until it is set back.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("000209B7-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Options {
        
        /// <summary>
        /// When false, Word plays no sounds for its events.
        /// </summary>
        bool EnableSound {
            [System.Runtime.InteropServices.DispIdAttribute(21)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(21)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, linked content is refreshed from its sources as a document opens. When false,
        /// the results stored in the file are kept.
        /// </summary>
        bool UpdateLinksAtOpen {
            [System.Runtime.InteropServices.DispIdAttribute(23)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(23)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, fields are recalculated before a document is printed.
        /// </summary>
        bool UpdateFieldsAtPrint {
            [System.Runtime.InteropServices.DispIdAttribute(30)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(30)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, a page of document properties is printed along with the document.
        /// </summary>
        bool PrintProperties {
            [System.Runtime.InteropServices.DispIdAttribute(31)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(31)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, field codes are printed instead of their results.
        /// </summary>
        bool PrintFieldCodes {
            [System.Runtime.InteropServices.DispIdAttribute(32)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(32)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, linked content is refreshed from its sources before printing.
        /// </summary>
        bool UpdateLinksAtPrint {
            [System.Runtime.InteropServices.DispIdAttribute(36)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(36)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, Word asks before saving changes to the Normal template. When false, it saves
        /// them without asking.
        /// </summary>
        bool SaveNormalPrompt {
            [System.Runtime.InteropServices.DispIdAttribute(44)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(44)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// CheckSpellingAsYouType and CheckGrammarAsYouType switch Word's background proofing on
        /// and off.
        /// </summary>
        bool CheckSpellingAsYouType {
            [System.Runtime.InteropServices.DispIdAttribute(276)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(276)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        bool CheckGrammarAsYouType {
            [System.Runtime.InteropServices.DispIdAttribute(277)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(277)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        bool BackgroundOpen {
            [System.Runtime.InteropServices.DispIdAttribute(427)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(427)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// When true, Word warns before saving, printing or sending a document that still contains
        /// tracked changes or comments.
        /// </summary>
        bool WarnBeforeSavingPrintingSendingMarkup {
            [System.Runtime.InteropServices.DispIdAttribute(446)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(446)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        bool ShowFormatError {
            [System.Runtime.InteropServices.DispIdAttribute(448)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(448)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        bool ShowDevTools {
            [System.Runtime.InteropServices.DispIdAttribute(470)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(470)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        bool EnableLivePreview {
            [System.Runtime.InteropServices.DispIdAttribute(472)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(472)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        bool DoNotPromptForConvert {
            [System.Runtime.InteropServices.DispIdAttribute(493)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(493)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
    }

    /// <summary>
    /// One page as laid out in a pane's view. Its Width is an int, unlike the float sizes in
    /// PageSetup.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("352840A9-AF7D-4CA4-87FC-21C68FDAB3E4")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Page {
        
        int Width {
            [System.Runtime.InteropServices.DispIdAttribute(4)]
            get;
        }
    }

    /// <summary>
    /// All sizes are floats in points, at 72 per inch. A Letter page has a PageWidth of 612, and
    /// with LeftMargin and RightMargin at 72 each, 612 - 72 - 72 = 468 points remain for text.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00020971-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface PageSetup {
        
        float TopMargin {
            [System.Runtime.InteropServices.DispIdAttribute(100)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(100)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        float BottomMargin {
            [System.Runtime.InteropServices.DispIdAttribute(101)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(101)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        float LeftMargin {
            [System.Runtime.InteropServices.DispIdAttribute(102)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(102)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        float RightMargin {
            [System.Runtime.InteropServices.DispIdAttribute(103)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(103)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        float PageWidth {
            [System.Runtime.InteropServices.DispIdAttribute(105)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(105)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        float PageHeight {
            [System.Runtime.InteropServices.DispIdAttribute(106)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(106)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// HeaderDistance and FooterDistance measure from the page edge to the header or footer.
        /// They are separate from TopMargin and BottomMargin.
        /// </summary>
        float HeaderDistance {
            [System.Runtime.InteropServices.DispIdAttribute(112)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(112)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        float FooterDistance {
            [System.Runtime.InteropServices.DispIdAttribute(113)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(113)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("91807402-6C6F-47CD-B8FA-C42FEE8EE924")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Pages : System.Collections.IEnumerable {

        /// <summary>
        /// The number of pages in the pane's current layout.
        /// </summary>
        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            get;
        }

        /// <summary>
        /// The indexer uses DispId 0 and counts from 1, so this[1] is the first page and
        /// this[Count] is the last.
        /// </summary>
        Microsoft.Office.Interop.Word.Page this[[System.Runtime.InteropServices.InAttribute()] int Index] {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00020960-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Pane {

        /// <summary>
        /// Down and Up are numbers of pages to scroll, passed as ref VARIANTs. Pass Type.Missing
        /// for the direction that is not used. Scrolling changes what the pane shows, not the
        /// document.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(105)]
        void PageScroll(
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object Down, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    ref object Up);

        /// <summary>
        /// The pages as laid out in this pane, each reachable through the 1-based indexer of Pages.
        /// </summary>
        Microsoft.Office.Interop.Word.Pages Pages {
            [System.Runtime.InteropServices.DispIdAttribute(19)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Range is the default member with DispId 0, and it covers the paragraph's text including its
    /// closing paragraph mark.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Reflection.DefaultMemberAttribute("Range")]
    [System.Runtime.InteropServices.GuidAttribute("00020957-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Paragraph {
        
        Microsoft.Office.Interop.Word.Range Range {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00020958-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Reflection.DefaultMemberAttribute("Item")]
    public interface Paragraphs : System.Collections.IEnumerable {

        /// <summary>
        /// Standard COM enumerator. Each item is an object to be cast to Paragraph.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        System.Collections.IEnumerator GetEnumerator();
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("000209CB-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface PictureFormat {
        
        /// <summary>
        /// A float from 0.0 to 1.0 where 0.5 leaves the picture unchanged. For example, 0.7
        /// lightens the picture and 0.3 darkens it.
        /// </summary>
        float Brightness {
            [System.Runtime.InteropServices.DispIdAttribute(100)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(100)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
    }

    /// <summary>
    /// A contiguous span of one document story. Most of the content this file declares is reached
    /// through a Range.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0002095E-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Range {

        /// <summary>
        /// Text is the default member with DispId 0. Reading it returns plain text with paragraph
        /// marks as '\r'. Assigning it replaces the whole span, which also removes fields and
        /// formatting inside it.
        /// </summary>
        string Text {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Character formatting of the span. Setting a property on this Font applies it to the
        /// whole range.
        /// </summary>
        Microsoft.Office.Interop.Word.Font Font {
            [System.Runtime.InteropServices.DispIdAttribute(5)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(5)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Tells which story holds the range, such as the main text, a header or footer, or
        /// footnotes. Ranges reached through HeaderFooter report a header or footer story.
        /// </summary>
        Microsoft.Office.Interop.Word.WdStoryType StoryType {
            [System.Runtime.InteropServices.DispIdAttribute(7)]
            get;
        }

        /// <summary>
        /// Only the fields inside this range, not those of the whole document.
        /// </summary>
        Microsoft.Office.Interop.Word.Fields Fields {
            [System.Runtime.InteropServices.DispIdAttribute(64)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Paragraph formatting for the paragraphs the range touches.
        /// </summary>
        Microsoft.Office.Interop.Word.ParagraphFormat ParagraphFormat {
            [System.Runtime.InteropServices.DispIdAttribute(1102)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;

            [System.Runtime.InteropServices.DispIdAttribute(1102)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// The tracked changes that fall within this range.
        /// </summary>
        Microsoft.Office.Interop.Word.Revisions Revisions {
            [System.Runtime.InteropServices.DispIdAttribute(150)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The hyperlinks within this range.
        /// </summary>
        Microsoft.Office.Interop.Word.Hyperlinks Hyperlinks {
            [System.Runtime.InteropServices.DispIdAttribute(156)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The page setup of the section that contains the range.
        /// </summary>
        Microsoft.Office.Interop.Word.PageSetup PageSetup {
            [System.Runtime.InteropServices.DispIdAttribute(1101)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;

            [System.Runtime.InteropServices.DispIdAttribute(1101)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        Microsoft.Office.Interop.Word.ShapeRange ShapeRange {
            [System.Runtime.InteropServices.DispIdAttribute(311)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The value comes back marshalled as a VARIANT (UnmanagedType.Struct) and is typed as
        /// RangeInformation.
        /// </summary>
        Microsoft.Office.Interop.Word.RangeInformation Information {
            [System.Runtime.InteropServices.DispIdAttribute(313)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            get;
        }

        /// <summary>
        /// Pictures and objects placed inline with the range's text, as opposed to the floating
        /// shapes in ShapeRange.
        /// </summary>
        Microsoft.Office.Interop.Word.InlineShapes InlineShapes {
            [System.Runtime.InteropServices.DispIdAttribute(319)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// One tracked change in a document.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("00020981-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Revision {

        /// <summary>
        /// Range uses DispId 3 here, not DispId 0 as in Cell, Paragraph and HeaderFooter. Range is
        /// therefore not the default member of a Revision.
        /// </summary>
        Microsoft.Office.Interop.Word.Range Range {
            [System.Runtime.InteropServices.DispIdAttribute(3)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Tells whether the change is an insertion, a deletion or another kind of revision.
        /// Callers use this to decide how to treat the revision's Range.
        /// </summary>
        Microsoft.Office.Interop.Word.WdRevisionType Type {
            [System.Runtime.InteropServices.DispIdAttribute(4)]
            get;
        }
    }
}
