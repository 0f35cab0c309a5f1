/*
 * Builds Windows shortcut files byte by byte. CreateShortcut resolves absolute paths, works out
 * the optional relative path with RelativePath, and collects the optional strings together with
 * their flag bits. It then writes the header, LinkInfo, StringData and terminal block into one
 * memory buffer in that fixed order, because each later part's position is implied by the earlier
 * ones. DeleteShortcut only removes a file that exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Implementation
{
    /// <summary>
    /// Writes .lnk files directly in the Shell Link binary format (no COM): header, LinkInfo with
    /// the target's local path, and Unicode StringData for the optional strings.
    /// </summary>
    public class WindowsShortcutManager : IShortcutManager
    {
        /// <summary>
        /// Class identifier that every ShellLinkHeader carries right after its size field.
        /// </summary>
        private static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        /// <summary>
        /// LinkFlags bits: each Has* bit set in the header promises one matching structure later in
        /// the file, so a flag and its data must always be added together.
        /// </summary>
        private const uint HasLinkInfo = 0x2;
        private const uint HasName = 0x4;
        private const uint HasRelativePath = 0x8;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint HasIconLocation = 0x40;
        private const uint IsUnicode = 0x80;
        private const uint FileAttributeDirectory = 0x10;
        private const uint FileAttributeNormal = 0x80;
        private const uint ShowNormal = 1;
        private const uint DriveFixed = 3;

        public void CreateShortcut(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? description, string? iconPath)
        {
            // Absolute paths are needed both for the LinkInfo base path and for comparing folders
            // in RelativePath.
            string target = Path.GetFullPath(targetPath);
            string shortcut = Path.GetFullPath(shortcutPath);
            string? folder = Path.GetDirectoryName(shortcut);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            string? relative = RelativePath(folder, target);
            var strings = new List<string>();
            uint flags = HasLinkInfo | IsUnicode;
            // Strings are added in the order the format reads them (name, relative path, working
            // directory, arguments, icon location); reordering these lines would make readers
            // assign strings to the wrong fields.
            if (!string.IsNullOrEmpty(description)) { flags |= HasName; strings.Add(description!); }
            if (relative != null) { flags |= HasRelativePath; strings.Add(relative); }
            if (!string.IsNullOrEmpty(workingDirectory)) { flags |= HasWorkingDir; strings.Add(workingDirectory!); }
            if (!string.IsNullOrEmpty(arguments)) { flags |= HasArguments; strings.Add(arguments!); }
            if (!string.IsNullOrEmpty(iconPath)) { flags |= HasIconLocation; strings.Add(iconPath!); }

            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                WriteHeader(w, target, flags);
                WriteLinkInfo(w, target);
                foreach (var s in strings)
                {
                    // The count is in UTF-16 characters, not bytes, and no terminator follows; for
                    // example "abc" is written as 3 followed by six bytes.
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0u); // TerminalBlock of ExtraData
                w.Flush();
                // Nothing touches the disk until the whole link is composed, so an exception while
                // building leaves no partial file.
                File.WriteAllBytes(shortcut, stream.ToArray());
            }
        }

        public void DeleteShortcut(string shortcutPath)
        {
            if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
        }

        /// <summary>ShellLinkHeader, 0x4C bytes.</summary>
        private static void WriteHeader(BinaryWriter w, string target, uint flags)
        {
            bool isDir = Directory.Exists(target);
            var info = isDir ? (FileSystemInfo)new DirectoryInfo(target) : new FileInfo(target);
            bool exists = info.Exists;

            w.Write(0x4Cu);
            w.Write(ShellLinkClsid.ToByteArray());
            w.Write(flags);
            w.Write(isDir ? FileAttributeDirectory : FileAttributeNormal);
            // A target that does not exist yet gets zero times and size, so a shortcut can be
            // written before its target is copied.
            w.Write(exists ? info.CreationTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(exists ? info.LastAccessTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(exists ? info.LastWriteTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(exists && !isDir ? (uint)((FileInfo)info).Length : 0u);
            w.Write(0); // IconIndex
            w.Write(ShowNormal);
            w.Write((ushort)0); // HotKey
            w.Write((ushort)0); // Reserved1
            w.Write(0u); // Reserved2
            w.Write(0u); // Reserved3
        }

        /// <summary>LinkInfo with a VolumeID and LocalBasePath (ANSI and Unicode) = the target path.</summary>
        private static void WriteLinkInfo(BinaryWriter w, string target)
        {
            // Nine 4-byte header fields, including the two Unicode offsets written below.
            const int headerSize = 0x24;
            // VolumeID layout: size 17, drive type, serial number 0, label offset 0x10, then one
            // zero byte at offset 16 that serves as the empty label.
            byte[] volumeId = new byte[17];
            BitConverter.GetBytes(17u).CopyTo(volumeId, 0);
            BitConverter.GetBytes(DriveFixed).CopyTo(volumeId, 4);
            BitConverter.GetBytes(0x10u).CopyTo(volumeId, 12); // empty volume label follows

            byte[] ansiPath = Encoding.Default.GetBytes(target + "\0");
            byte[] ansiSuffix = { 0 };
            byte[] unicodePath = Encoding.Unicode.GetBytes(target + "\0");
            byte[] unicodeSuffix = { 0, 0 };

            // Each part follows the previous one; for C:\App\a.exe (12 characters, one byte each
            // in ANSI) the offsets are 36, 53, 66, 67 and 93, and size is 95.
            int volumeIdOffset = headerSize;
            int localBasePathOffset = volumeIdOffset + volumeId.Length;
            int suffixOffset = localBasePathOffset + ansiPath.Length;
            int unicodePathOffset = suffixOffset + ansiSuffix.Length;
            int unicodeSuffixOffset = unicodePathOffset + unicodePath.Length;
            int size = unicodeSuffixOffset + unicodeSuffix.Length;

            w.Write(size);
            w.Write(headerSize);
            w.Write(1u); // VolumeIDAndLocalBasePath
            w.Write(volumeIdOffset);
            w.Write(localBasePathOffset);
            w.Write(0); // CommonNetworkRelativeLinkOffset
            w.Write(suffixOffset);
            w.Write(unicodePathOffset);
            w.Write(unicodeSuffixOffset);
            w.Write(volumeId);
            w.Write(ansiPath);
            w.Write(ansiSuffix);
            w.Write(unicodePath);
            w.Write(unicodeSuffix);
        }

        /// <summary>The target relative to the shortcut's folder (".\x" or "..\x"), or null across roots.</summary>
        private static string? RelativePath(string? fromDir, string target)
        {
            if (string.IsNullOrEmpty(fromDir)) return null;
            char sep = Path.DirectorySeparatorChar;
            string[] from = fromDir!.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries);
            string[] to = target.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries);
            if (!string.Equals(Path.GetPathRoot(fromDir), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)) return null;

            int common = 0;
            // Stopping one short of to.Length keeps at least the target's file name in the result;
            // for folder C:\Users\me\Desktop and target C:\Users\me\App\a.exe, common ends at 3
            // and the result is ..\App\a.exe.
            while (common < from.Length && common < to.Length - 1 &&
                   string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }
            var parts = Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)).ToList();
            // When the target sits inside the shortcut's own folder no ".." is added, so a leading
            // "." is inserted instead, giving .\a.exe.
            if (from.Length == common) parts.Insert(0, ".");
            return string.Join(sep.ToString(), parts);
        }
    }
}
