/*
 * Writes a .lnk file through WindowsShortcutManager and parses its bytes by hand to check the
 * Shell Link binary layout: header, LinkInfo with the absolute target, five counted Unicode
 * strings and a zero terminal block. The test creates its folders under a random temp path, which
 * Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Winstaller.Core.Implementation;
using Xunit;

namespace Winstaller.Tests.Platform
{
    public class ShortcutTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wt-lnk-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Shortcut_is_written_in_the_shell_link_layout()
        {
            string target = Path.Combine(_dir, "App", "acme.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, "exe");
            string lnk = Path.Combine(_dir, "Menu", "Acme.lnk");
            var manager = new WindowsShortcutManager();

            manager.CreateShortcut(lnk, target, "-x", Path.GetDirectoryName(target), "Acme app", target + ",0");
            byte[] b = File.ReadAllBytes(lnk);

            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
            Assert.Equal(0xFEu, BitConverter.ToUInt32(b, 0x14)); // LinkInfo, Name, RelativePath, WorkingDir, Arguments, IconLocation, Unicode
            Assert.Equal(1, BitConverter.ToInt32(b, 0x3C)); // SW_SHOWNORMAL

            // Flag bit 0 is clear in 0xFE, so no ID list follows and LinkInfo starts right after
            // the 0x4C-byte header.
            int linkInfo = 0x4C;
            int linkInfoSize = BitConverter.ToInt32(b, linkInfo);
            Assert.Equal(1, BitConverter.ToInt32(b, linkInfo + 8)); // VolumeIDAndLocalBasePath
            int basePath = linkInfo + BitConverter.ToInt32(b, linkInfo + 16);
            // The local base path is a zero-terminated string in the system code page, so its
            // length is found by searching for the first zero byte.
            Assert.Equal(target, Encoding.Default.GetString(b, basePath, Array.IndexOf(b, (byte)0, basePath) - basePath));

            int pos = linkInfo + linkInfoSize;
            var strings = Enumerable.Range(0, 5).Select(_ =>
            {
                // Counts are in characters, not bytes: a 4-character string takes 2 + 8 bytes.
                int count = BitConverter.ToUInt16(b, pos);
                string s = Encoding.Unicode.GetString(b, pos + 2, count * 2);
                pos += 2 + count * 2;
                return s;
            }).ToArray();
            string sep = Path.DirectorySeparatorChar.ToString();
            // The relative path runs from the link's Menu folder up one level into App.
            Assert.Equal(new[] { "Acme app", ".." + sep + "App" + sep + "acme.exe", Path.GetDirectoryName(target), "-x", target + ",0" }, strings);
            Assert.Equal(0, BitConverter.ToInt32(b, pos)); // terminal block
            // Nothing follows the terminal block, so no extra data blocks are written.
            Assert.Equal(b.Length, pos + 4);

            manager.DeleteShortcut(lnk);
            Assert.False(File.Exists(lnk));
        }
    }
}
