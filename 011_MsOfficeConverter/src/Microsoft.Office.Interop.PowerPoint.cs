/*
 * Describes to the .NET runtime a PowerPoint presentation object reached over COM. Managed code
 * can use it to read the presentation's Slides and PrintOptions, read or set its Saved state,
 * write it out with ExportAsFixedFormat and then Close it. Calls go through a runtime callable
 * wrapper to the PowerPoint process that owns the presentation.
 */
namespace Microsoft.Office.Interop.PowerPoint {
    
    /// <summary>
    /// ComImportAttribute states that the implementation lives in COM, not in .NET. GuidAttribute
    /// gives the interface ID the runtime asks the object for, and TypeIdentifierAttribute makes
    /// the type equivalent to any other declaration with that GUID. DispIds identify members for
    /// IDispatch calls, while the order of the members fixes the slots used for direct interface
    /// calls. Reordering, inserting or renumbering members therefore changes which COM member a
    /// call reaches.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9149349D-5A91-11CF-8700-00AA0060263B")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface _Presentation {
        
        /// <summary>
        /// Comes back as a COM interface pointer that the runtime wraps. Each read is a fresh COM
        /// call, so code that uses the slides repeatedly can keep the returned object.
        /// </summary>
        Microsoft.Office.Interop.PowerPoint.Slides Slides {
            [System.Runtime.InteropServices.DispIdAttribute(2011)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// An MsoTriState rather than a bool, so compare against msoTrue and msoFalse. Setting it
        /// to msoTrue records the presentation as having no unsaved changes, so a later Close does
        /// not stop to ask about saving.
        /// </summary>
        Microsoft.Office.Core.MsoTriState Saved {
            [System.Runtime.InteropServices.DispIdAttribute(2027)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(2027)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// The presentation's print settings, returned as a wrapped COM interface in the same way
        /// as Slides.
        /// </summary>
        Microsoft.Office.Interop.PowerPoint.PrintOptions PrintOptions {
            [System.Runtime.InteropServices.DispIdAttribute(2033)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Closes the presentation inside PowerPoint, but the managed wrapper for this object lives
        /// on until it is released. Calling members on it after Close fails with a COMException.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2039)]
        void Close();
        
        /// <summary>
        /// Only Path and FixedFormatType are required, because every later parameter is Optional
        /// with a DefaultParameterValue. A call such as ExportAsFixedFormat(outPath, type)
        /// therefore writes all slides (ppPrintAll) as slides output with screen intent, without
        /// frames, hidden slides or document properties. It also keeps IRM settings, structure tags
        /// and bitmapped missing fonts. ExternalExporter has no default value, so leaving it out
        /// passes a missing VARIANT. Path is marshalled as a BSTR.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2096)]
        void ExportAsFixedFormat(
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                    string Path, 
                    [System.Runtime.InteropServices.InAttribute()]
                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatType FixedFormatType, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen)]
                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent Intent, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(Microsoft.Office.Core.MsoTriState.msoFalse)]
                    Microsoft.Office.Core.MsoTriState FrameSlides, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst)]
                    Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder HandoutOrder, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides)]
                    Microsoft.Office.Interop.PowerPoint.PpPrintOutputType OutputType, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(Microsoft.Office.Core.MsoTriState.msoFalse)]
                    Microsoft.Office.Core.MsoTriState PrintHiddenSlides, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(null)]
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                    Microsoft.Office.Interop.PowerPoint.PrintRange PrintRange, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintAll)]
                    Microsoft.Office.Interop.PowerPoint.PpPrintRangeType RangeType, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute("")]
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                    string SlideShowName, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(false)]
                    bool IncludeDocProperties, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(true)]
                    bool KeepIRMSettings, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(true)]
                    bool DocStructureTags, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(true)]
                    bool BitmapMissingFonts, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(false)]
                    bool UseISO19005_1, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                    object ExternalExporter);
    }
}
