/*
 * Serves named entries of an in-memory zip as separate seekable streams. The constructor opens the
 * archive once over the given bytes. GetResource and HasResource both look entries up through
 * FindEntry under one lock, and Dispose closes the archive under that same lock; after that, every
 * lookup returns null or false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    /// <summary>The UI resources zip embedded as the WRES block.</summary>
    public class ResourceProvider : IResourceProvider, IDisposable
    {
        private readonly object _sync = new object();
        private ZipArchive? _archive;

        public ResourceProvider(byte[]? zipBytes)
        {
            // Null or empty bytes leave _archive null, so the provider behaves as an empty
            // archive.
            if (zipBytes != null && zipBytes.Length > 0)
            {
                _archive = new ZipArchive(new MemoryStream(zipBytes, false), ZipArchiveMode.Read);
            }
        }

        /// <summary>A fresh seekable copy of the entry (exact name first, then any case), or null.</summary>
        public Stream? GetResource(string name)
        {
            lock (_sync)
            {
                var entry = FindEntry(name);
                if (entry == null) return null;
                // The whole entry is copied into memory, so the caller gets a stream it can seek
                // and keep after the lock is released or the archive is disposed.
                var copy = new MemoryStream();
                using (var source = entry.Open())
                {
                    source.CopyTo(copy);
                }
                copy.Position = 0;
                return copy;
            }
        }

        public bool HasResource(string name)
        {
            lock (_sync)
            {
                return FindEntry(name) != null;
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _archive?.Dispose();
                _archive = null;
            }
        }

        private ZipArchiveEntry? FindEntry(string name)
        {
            if (_archive == null || string.IsNullOrEmpty(name)) return null;
            // The exact-name lookup runs first. The case-insensitive scan over all entries runs
            // only when that lookup fails.
            return _archive.GetEntry(name)
                   ?? _archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
