/*
 * Maps a file path to a FileFormat. Compound files are classified through CfbStorage, and
 * encryption takes priority over the CLSID-based format. Files that cannot be opened as compound
 * files are checked for a fixed eight-byte leading signature.
 */
using FormatDetector.Component;
using System.IO;
using System.Linq;

namespace FormatDetector;

public static class Detector
{
    #region Methods

    public static FileFormat Detect(string filename)
    {
        var cfb = CfbStorage.Get(filename);
        if (cfb == null)
            return DetectRpmsg(filename);

        if (cfb.IsEncrypted)
            return FileFormat.CfbProtected;

        return cfb.FileFormat switch
        {
            CfbFileFormat.Msg => FileFormat.CfbMsg,
            CfbFileFormat.Excel => FileFormat.CfbExcel,
            CfbFileFormat.PowerPoint => FileFormat.CfbPowerPoint,
            CfbFileFormat.Word => FileFormat.CfbWord,
            CfbFileFormat.Visio => FileFormat.CfbVisio,
            CfbFileFormat.Unknown => FileFormat.CfbUnspecified,
            _ => FileFormat.Undetectable,
        };
    }

    private static FileFormat DetectRpmsg(string filename)
    {
        var magic = new byte[] { 0x76, 0xE8, 0x04, 0x60, 0xC4, 0x11, 0xE3, 0x86 };

        using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer        = new byte[magic.Length];

        // A file shorter than the signature, or one with any other leading bytes, gives
        // Undetectable; a missing or unreadable file throws from the FileStream constructor to the
        // caller.
        if (stream.Read(buffer, 0, buffer.Length) == magic.Length && buffer.SequenceEqual(magic))
            return FileFormat.Rpmsg;

        return FileFormat.Undetectable;
    }

    #endregion Methods
}
