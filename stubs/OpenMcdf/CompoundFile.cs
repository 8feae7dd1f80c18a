// Stand-in for the OpenMcdf v2 API (CompoundFile, CFStorage, CFStream) that 004 is written against:
// only the members it calls, handing on to the served OpenMcdf 3.3.0 storage classes.
using System;
using System.IO;

namespace OpenMcdf
{
    public sealed class CompoundFile : IDisposable
    {
        private readonly RootStorage root;

        public CompoundFile(string fileName)
        {
            root = OpenMcdf.RootStorage.OpenRead(fileName);
            RootStorage = new CFStorage(root);
        }

        public CFStorage RootStorage { get; }

        public void Dispose() => root.Dispose();
    }

    public sealed class CFStorage
    {
        private readonly Storage storage;

        internal CFStorage(Storage storage) => this.storage = storage;

        public Guid CLSID => storage.CLSID;

        public bool TryGetStream(string streamName, out CFStream stream)
        {
            stream = storage.TryOpenStream(streamName, out var cfbStream) ? new CFStream(cfbStream) : null;
            return stream != null;
        }
    }

    public sealed class CFStream
    {
        internal CFStream(Stream stream) => Stream = stream;

        internal Stream Stream { get; }

        internal byte[] GetData()
        {
            using var memory = new MemoryStream();
            Stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
