using System;
using System.IO;
using System.Text;
using FormatDetector;
using OpenMcdf;
using Xunit;

public class DetectorTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Cfb(string clsid, params (string Name, byte[] Data)[] streams)
    {
        var path = Path.Combine(dir, Guid.NewGuid() + ".cfb");
        using (var root = RootStorage.Create(path))
        {
            root.CLSID = new Guid(clsid);
            foreach (var (name, data) in streams)
                using (var stream = root.CreateStream(name))
                    stream.Write(data, 0, data.Length);
        }
        return path;
    }

    private string File(byte[] data)
    {
        var path = Path.Combine(dir, Guid.NewGuid() + ".bin");
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    // "\u0005DocumentSummaryInformation" with an empty first section and a user-defined second section
    // (codepage 1252, dictionary of names, one VT_LPWSTR property).
    private static byte[] SummaryInformation(string name, string value)
    {
        var section = new MemoryStream();
        var w = new BinaryWriter(section);
        var nameBytes = Encoding.GetEncoding(1252).GetBytes(name + "\0");
        var dictionary = new MemoryStream();
        var d = new BinaryWriter(dictionary);
        d.Write(1); d.Write(2); d.Write(nameBytes.Length); d.Write(nameBytes);
        while (dictionary.Length % 4 != 0) d.Write((byte)0);
        var codepage = new byte[] { 2, 0, 0, 0, 0xE4, 0x04, 0, 0 };
        var property = new MemoryStream();
        var p = new BinaryWriter(property);
        p.Write((ushort)0x1F); p.Write((ushort)0); p.Write(value.Length + 1); p.Write(Encoding.Unicode.GetBytes(value + "\0"));
        while (property.Length % 4 != 0) p.Write((byte)0);
        var offset = 8 + 3 * 8;
        w.Write(offset + (int)dictionary.Length + codepage.Length + (int)property.Length); w.Write(3);
        w.Write(0); w.Write(offset);
        w.Write(1); w.Write(offset + (int)dictionary.Length);
        w.Write(2); w.Write(offset + (int)dictionary.Length + codepage.Length);
        w.Write(dictionary.ToArray()); w.Write(codepage); w.Write(property.ToArray());

        var stream = new MemoryStream();
        var s = new BinaryWriter(stream);
        s.Write((ushort)0xFFFE); s.Write((ushort)0); s.Write(0x00020006); s.Write(new byte[16]); s.Write(2);
        s.Write(new Guid("D5CDD502-2E9C-101B-9397-08002B2CF9AE").ToByteArray()); s.Write(68);
        s.Write(new Guid("D5CDD505-2E9C-101B-9397-08002B2CF9AE").ToByteArray()); s.Write(76);
        s.Write(8); s.Write(0);
        s.Write(section.ToArray());
        return stream.ToArray();
    }

    private static (int ExitCode, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            return ((int)typeof(Detector).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void Program_WritesTheFormatAndExitCodes()
    {
        Assert.Equal((0, "CfbWord"), Run(Cfb("00020906-0000-0000-C000-000000000046", ("WordDocument", new byte[] { 1 }))));

        var usage = Run();
        Assert.Equal(1, usage.ExitCode);
        Assert.StartsWith("Usage: FormatDetector.exe <SourceFile>", usage.Output);

        var missing = Run(Path.Combine(dir, "missing.doc"));
        Assert.Equal(2, missing.ExitCode);
        Assert.StartsWith("Unexpected exception. ", missing.Output);
    }

    [Theory]
    [InlineData("00020820-0000-0000-C000-000000000046", FileFormat.CfbExcel)]
    [InlineData("64818D10-4F9B-11CF-86EA-00AA00B929E8", FileFormat.CfbPowerPoint)]
    [InlineData("00020D0B-0000-0000-C000-000000000046", FileFormat.CfbMsg)]
    [InlineData("00021A14-0000-0000-C000-000000000046", FileFormat.CfbVisio)]
    [InlineData("12345678-0000-0000-C000-000000000046", FileFormat.CfbUnspecified)]
    public void Detect_MapsTheRootClassId(string clsid, FileFormat expected)
    {
        Assert.Equal(expected, Detector.Detect(Cfb(clsid, ("Data", new byte[] { 1 }))));
    }

    [Fact]
    public void Detect_EncryptedPackageIsProtectedOnlyWithAnEnabledLabel()
    {
        var encrypted = ("EncryptedPackage", new byte[] { 1 });
        var empty = Guid.Empty.ToString();
        var label = "MSIP_Label_2096f6a2-d2f7-48be-b329-b73aaa526e5d_Enabled";

        Assert.Equal(FileFormat.CfbProtected, Detector.Detect(Cfb(empty, encrypted, ("\u0005DocumentSummaryInformation", SummaryInformation(label, "true")))));
        Assert.Equal(FileFormat.CfbUnspecified, Detector.Detect(Cfb(empty, encrypted, ("\u0005DocumentSummaryInformation", SummaryInformation(label, "false")))));
        Assert.Equal(FileFormat.CfbUnspecified, Detector.Detect(Cfb(empty, encrypted)));
        Assert.Equal(FileFormat.CfbUnspecified, Detector.Detect(Cfb(empty, ("\u0005DocumentSummaryInformation", SummaryInformation(label, "true")))));
    }

    [Fact]
    public void Detect_NonCompoundFilesByRpmsgMagic()
    {
        Assert.Equal(FileFormat.Rpmsg, Detector.Detect(File(new byte[] { 0x76, 0xE8, 0x04, 0x60, 0xC4, 0x11, 0xE3, 0x86, 0x78, 0x9C })));
        Assert.Equal(FileFormat.Undetectable, Detector.Detect(File(Encoding.ASCII.GetBytes("plain text file"))));
    }
}
