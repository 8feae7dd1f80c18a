// Stand-in for OpenMcdf.Extensions (not served): reads the user-defined property set
// (FMTID D5CDD505-2E9C-101B-9397-08002B2CF9AE, the second section of "\x05DocumentSummaryInformation",
// with its dictionary of names) of an OLE property set stream [MS-OLEPS].
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenMcdf.Extensions
{
    public sealed class OLEProperty
    {
        public string PropertyName { get; internal set; }
        public object Value { get; internal set; }
    }

    public sealed class OLEPropertiesContainer
    {
        private static readonly Guid UserDefinedFmtid = new("D5CDD505-2E9C-101B-9397-08002B2CF9AE");

        public OLEPropertiesContainer UserDefinedProperties { get; private set; }
        public IList<OLEProperty> Properties { get; } = new List<OLEProperty>();

        internal static OLEPropertiesContainer Read(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            reader.BaseStream.Position = 24; // ByteOrder, Version, SystemIdentifier, CLSID
            var sectionCount = reader.ReadInt32();
            var container = new OLEPropertiesContainer();
            for (var i = 0; i < sectionCount; i++)
            {
                var fmtid = new Guid(reader.ReadBytes(16));
                var offset = reader.ReadInt32();
                // Only the user-defined section is read here, so the returned container's own
                // Properties list stays empty, unlike OpenMcdf.Extensions, which fills it from the
                // first section of the stream.
                if (fmtid == UserDefinedFmtid)
                    container.UserDefinedProperties = ReadSection(data, offset);
            }
            return container;
        }

        private static OLEPropertiesContainer ReadSection(byte[] data, int section)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            reader.BaseStream.Position = section + 4; // Size
            var count = reader.ReadInt32();
            var offsets = new Dictionary<uint, int>();
            for (var i = 0; i < count; i++)
                offsets[reader.ReadUInt32()] = section + reader.ReadInt32();

            var encoding = Encoding.Default;
            if (offsets.TryGetValue(1, out var codepageOffset))
            {
                reader.BaseStream.Position = codepageOffset + 4; // VT_I2 and padding
                var codepage = reader.ReadUInt16();
                encoding = codepage == 1200 ? Encoding.Unicode : Encoding.GetEncoding(codepage);
            }

            var names = new Dictionary<uint, string>();
            if (offsets.TryGetValue(0, out var dictionaryOffset))
            {
                reader.BaseStream.Position = dictionaryOffset;
                var entries = reader.ReadInt32();
                for (var i = 0; i < entries; i++)
                {
                    var id = reader.ReadUInt32();
                    var length = reader.ReadInt32();
                    if (encoding == Encoding.Unicode)
                    {
                        names[id] = encoding.GetString(reader.ReadBytes(length * 2));
                        reader.BaseStream.Position += (4 - length * 2 % 4) % 4;
                    }
                    else
                        names[id] = encoding.GetString(reader.ReadBytes(length));
                }
            }

            var container = new OLEPropertiesContainer();
            foreach (var entry in offsets)
            {
                if (entry.Key <= 1 || !names.TryGetValue(entry.Key, out var name))
                    continue;
                reader.BaseStream.Position = entry.Value;
                container.Properties.Add(new OLEProperty { PropertyName = name, Value = ReadValue(reader, encoding) });
            }
            return container;
        }

        private static object ReadValue(BinaryReader reader, Encoding encoding)
        {
            var type = reader.ReadUInt16();
            reader.ReadUInt16(); // padding
            switch (type)
            {
                case 0x0B: // VT_BOOL
                    return reader.ReadInt16() != 0;
                case 0x03: // VT_I4
                    return reader.ReadInt32();
                case 0x1E: // VT_LPSTR
                    return encoding.GetString(reader.ReadBytes(reader.ReadInt32()));
                case 0x1F: // VT_LPWSTR
                    return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32() * 2));
                // Any other type, such as VT_FILETIME, VT_R8 or a vector, gives null in this stub,
                // unlike OpenMcdf.Extensions, which decodes those types too.
                default:
                    return null;
            }
        }
    }

    public static class OlePropertiesExtensions
    {
        public static OLEPropertiesContainer AsOLEPropertiesContainer(this CFStream stream) =>
            OLEPropertiesContainer.Read(stream.GetData());
    }
}
