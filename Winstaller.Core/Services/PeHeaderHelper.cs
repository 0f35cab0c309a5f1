using System.IO;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Reads the PE header far enough to locate the security (certificate table) directory.
    /// </summary>
    public static class PeHeaderHelper
    {
        private const int SecurityDirectoryIndex = 4;

        /// <summary>peHeaderOffset: file offset of "PE\0\0"; entryOffset: file offset of the security directory entry; secDirRva/size: the entry's values.</summary>
        public static bool GetSecurityDirectoryInfo(FileStream fs, out int peHeaderOffset, out int entryOffset, out int secDirRva, out int size)
        {
            peHeaderOffset = 0;
            entryOffset = 0;
            secDirRva = 0;
            size = 0;

            // Not disposed: that would close the caller's stream.
            var reader = new BinaryReader(fs);
            if (fs.Length < 0x40)
            {
                return false;
            }

            fs.Seek(0, SeekOrigin.Begin);
            if (reader.ReadUInt16() != 0x5A4D) // "MZ"
            {
                return false;
            }

            fs.Seek(0x3C, SeekOrigin.Begin);
            int peOffset = reader.ReadInt32();
            // Signature (4) + COFF header (20) + optional header magic (2).
            if (peOffset <= 0 || (long)peOffset + 26 > fs.Length)
            {
                return false;
            }

            fs.Seek(peOffset, SeekOrigin.Begin);
            if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
            {
                return false;
            }

            long optionalHeader = peOffset + 24;
            fs.Seek(optionalHeader, SeekOrigin.Begin);
            ushort magic = reader.ReadUInt16();
            int dataDirectories;
            if (magic == 0x10B)
            {
                dataDirectories = 96;
            }
            else if (magic == 0x20B)
            {
                dataDirectories = 112;
            }
            else
            {
                return false;
            }

            // NumberOfRvaAndSizes is the last field before the data directories.
            long countOffset = optionalHeader + dataDirectories - 4;
            long entry = optionalHeader + dataDirectories + SecurityDirectoryIndex * 8;
            if (entry + 8 > fs.Length)
            {
                return false;
            }

            fs.Seek(countOffset, SeekOrigin.Begin);
            if (reader.ReadUInt32() <= SecurityDirectoryIndex)
            {
                return false;
            }

            fs.Seek(entry, SeekOrigin.Begin);
            peHeaderOffset = peOffset;
            entryOffset = (int)entry;
            secDirRva = reader.ReadInt32();
            size = reader.ReadInt32();
            return true;
        }
    }
}
