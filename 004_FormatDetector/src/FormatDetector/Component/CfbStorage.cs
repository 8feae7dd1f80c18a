/*
 * Opens a file as an OLE compound file through OpenMcdf and classifies it by the root storage's
 * CLSID. It also flags files whose encryption is recorded in sensitivity-label summary properties.
 * Get is the only way in: the constructor computes the CLSID, format and encryption flag once, so
 * they stay fixed for the object's life. The CompoundFile stays open until Dispose releases it.
 */
using OpenMcdf;
using OpenMcdf.Extensions;
using System;
using System.Collections.Generic;

namespace FormatDetector.Component;

/// <summary>
/// Formats a root CLSID can map to; Unknown is the zero default for any CLSID not in the table.
/// </summary>
internal enum CfbFileFormat
{
    Unknown = 0,
    Excel,
    PowerPoint,
    Word,
    Msg,
    Visio,
}

internal sealed class CfbStorage : IDisposable
{
    #region Static Fields

    private static readonly Guid Xls95 = new("00020810-0000-0000-C000-000000000046");
    private static readonly Guid Xls97 = new("00020820-0000-0000-C000-000000000046");
    private static readonly Guid Ppt95 = new("EA7BAE70-FB3B-11CD-A903-00AA00510EA3");
    private static readonly Guid Ppt97 = new("64818D10-4F9B-11CF-86EA-00AA00B929E8");
    private static readonly Guid Ppt97Ex = new("00044851-0000-0000-C000-000000000046");
    private static readonly Guid Doc95 = new("00020900-0000-0000-C000-000000000046");
    private static readonly Guid Doc97 = new("00020906-0000-0000-C000-000000000046");
    private static readonly Guid Msg = new("00020D0B-0000-0000-C000-000000000046");
    private static readonly Guid Vsd1 = new("00030021-0000-0000-C000-000000000046");
    private static readonly Guid Vsd2 = new("00021A00-0000-0000-C000-000000000046");
    private static readonly Guid Vsd3 = new("00021A01-0000-0000-C000-000000000046");
    private static readonly Guid Vsd4 = new("00021A11-0000-0000-C000-000000000046");
    private static readonly Guid Vsd5 = new("00021A12-0000-0000-C000-000000000046");
    private static readonly Guid Vsd6 = new("00021A13-0000-0000-C000-000000000046");
    private static readonly Guid Vsd11 = new("00021A14-0000-0000-C000-000000000046");

    /// <summary>
    /// Lookup from root CLSID to format, where several CLSIDs share one format; CheckFormat does a
    /// single lookup here.
    /// </summary>
    private static readonly Dictionary<Guid, CfbFileFormat> Formats = new()
    {
        { Xls95, CfbFileFormat.Excel },
        { Xls97, CfbFileFormat.Excel },
        { Ppt95, CfbFileFormat.PowerPoint },
        { Ppt97, CfbFileFormat.PowerPoint },
        { Ppt97Ex, CfbFileFormat.PowerPoint },
        { Doc95, CfbFileFormat.Word },
        { Doc97, CfbFileFormat.Word },
        { Msg, CfbFileFormat.Msg },
        { Vsd1, CfbFileFormat.Visio },
        { Vsd2, CfbFileFormat.Visio },
        { Vsd3, CfbFileFormat.Visio },
        { Vsd4, CfbFileFormat.Visio },
        { Vsd5, CfbFileFormat.Visio },
        { Vsd6, CfbFileFormat.Visio },
        { Vsd11, CfbFileFormat.Visio },
    };

    #endregion Static Fields

    #region Constants

    private const string NameEncryptedPackage = "EncryptedPackage";
    private const string NameDocumentSummaryInformation = "\u0005DocumentSummaryInformation";

    #endregion Constants

    #region Fields

    private readonly CompoundFile cfb;

    #endregion Fields

    #region Constructors and Destructors

    private CfbStorage(CompoundFile cfb)
    {
        this.cfb = cfb;
        Clsid = cfb.RootStorage.CLSID;
        FileFormat = CheckFormat(Clsid);
        IsEncrypted = CheckIfEncrypted(cfb.RootStorage);
    }

    #endregion Constructors and Destructors

    #region Properties

    public Guid Clsid { get; }
    public CfbFileFormat FileFormat { get; }
    public bool IsEncrypted { get; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Any failure to open or parse the file, including a file that is not a compound file, returns
    /// null instead of throwing; Detector treats null as a cue to try the signature check.
    /// </summary>
    public static CfbStorage Get(string filename)
    {
        try
        {
            return new CfbStorage(new CompoundFile(filename));
        }
        catch
        {
            return null!;
        }
    }

    public void Dispose() => cfb.Dispose();

    private static bool CheckIfEncrypted(CFStorage root)
    {
        // Encryption is reported only when the root CLSID is empty and both the EncryptedPackage
        // and DocumentSummaryInformation streams exist, so a document with a known CLSID is never
        // flagged.
        if (root.CLSID != Guid.Empty    ||
            !root.TryGetStream(NameEncryptedPackage, out _) ||
            !root.TryGetStream(NameDocumentSummaryInformation, out var dsi))
            return false;

        var container = dsi.AsOLEPropertiesContainer();
        // With no property container or no user-defined properties there is no label, so the
        // result is not encrypted.
        if (container?.UserDefinedProperties?.Properties is not { } properties)
            return false;

        foreach (var property in properties)
        {
            // Names may carry NUL padding, so it is trimmed before matching; for example,
            // "MSIP_Label_x_Enabled\0" still matches.
            var propertyName = property.PropertyName.Trim('\0');
            if (!propertyName.StartsWith("MSIP_Label_", StringComparison.OrdinalIgnoreCase) ||
                !propertyName.EndsWith("_Enabled", StringComparison.OrdinalIgnoreCase))
                continue;

            // The first name matching MSIP_Label_*_Enabled decides the result: a value that is not
            // a parsable true (bool.TryParse ignores case) ends the search with false, and later
            // label properties are not examined.
            if (!bool.TryParse(property.Value?.ToString()?.Trim('\0'), out var value) || !value)
                break;

            return true;
        }

        return false;
    }

    private static CfbFileFormat CheckFormat(Guid clsid) =>
        Formats.TryGetValue(clsid, out var fmt) ? fmt : CfbFileFormat.Unknown;

    #endregion Methods
}
