using System;
using System.IO;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public class ResourceProvider : IResourceProvider, IDisposable
    {
        public ResourceProvider(byte[]? zipBytes) { throw new NotImplementedException(); }
        public Stream? GetResource(string name) { throw new NotImplementedException(); }
        public bool HasResource(string name) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
