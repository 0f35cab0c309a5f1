/*
 * Builds fake installer files in memory, a minimal PE32 header followed by tagged blocks, writes
 * them to a per-test temp folder and checks that PayloadExtractor finds and reads each block. A
 * block is its data, then its length as an 8-byte BitConverter value, then a 4-byte ASCII tag, so
 * a reader walks the file from the end backwards; that is why ListBlocks reports the blocks
 * last-first. The constructor creates the folder and Dispose deletes it recursively.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Xunit;

namespace Winstaller.Tests.Platform
{
    public class PayloadTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wt-payload-" + Guid.NewGuid().ToString("N"));
        private readonly PayloadExtractor _extractor = new PayloadExtractor(new InMemoryLogger());

        public PayloadTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Blocks_are_read_back_from_an_installer_with_padding_before_WSIG(bool signed)
        {
            var file = new MemoryStream();
            // 312 bytes is exactly the header: the optional header starts at 0x58 and is 0xE0
            // long, and 0x58 + 0xE0 = 0x138 = 312.
            file.Write(PeImage(), 0, 312);
            // Non-ASCII text checks that the config is read back as UTF-8.
            Append(file, "WCFG", Encoding.UTF8.GetBytes("{\"name\":\"Ünïcode\"}"));
            Append(file, "WRES", Zip("Logo.png", "logo"));
            Append(file, "WPLG", Zip("p.dll", "plugin"));
            file.Write(new byte[5], 0, 5); // signer's alignment padding
            // WSIG sits after the padding, so ListBlocks must still reach WPLG, WRES and WCFG
            // behind it.
            Append(file, "WSIG", new byte[] { 1, 2, 3 });
            Append(file, "WPLD", Zip("app/readme.txt", "payload"));
            if (signed)
            {
                // When signed, a certificate table follows the blocks and the PE security
                // directory points to it; the extractor must start its backward walk before that
                // table, or the last bytes would not be a block tag.
                file.Write(new byte[3], 0, 3);
                long table = file.Length;
                var cert = new byte[40];
                file.Write(cert, 0, cert.Length);
                // Data directories begin at 0xB8, right after NumberOfRvaAndSizes at 0xB4, and
                // each is 8 bytes, so entry 4 is at 0xB8 + 4 * 8 = 0xD8; it gets the table's file
                // offset, then its size.
                file.Position = 0xD8; // security directory entry of the PE32 image
                file.Write(BitConverter.GetBytes((int)table), 0, 4);
                file.Write(BitConverter.GetBytes(cert.Length), 0, 4);
            }
            string exe = Path.Combine(_dir, "setup.exe");
            File.WriteAllBytes(exe, file.ToArray());

            Assert.Equal(new[] { "WPLD", "WSIG", "WPLG", "WRES", "WCFG" }, _extractor.ListBlocks(exe).Select(b => b.Tag));
            Assert.Equal("{\"name\":\"Ünïcode\"}", _extractor.ReadEmbeddedConfig(exe));
            Assert.Equal(new byte[] { 1, 2, 3 }, _extractor.ReadBlock(exe, "WSIG"));
            using (var resources = new ResourceProvider(_extractor.ReadEmbeddedResources(exe)))
            using (var logo = resources.GetResource("logo.PNG"))
            {
                Assert.Equal("logo", new StreamReader(logo!).ReadToEnd());
                Assert.Null(resources.GetResource("missing.png"));
            }
            using (var stream = _extractor.OpenBlock(exe, "WPLD"))
            using (var zip = new ZipArchive(stream!, ZipArchiveMode.Read))
            using (var reader = new StreamReader(zip.GetEntry("app/readme.txt")!.Open()))
            {
                // The block stream is read-only.
                Assert.False(stream!.CanWrite);
                Assert.Equal("payload", reader.ReadToEnd());
            }
        }

        [Fact]
        public void A_file_without_blocks_gives_nothing()
        {
            string exe = Path.Combine(_dir, "plain.exe");
            var bytes = PeImage();
            // long.MaxValue goes in the 8 bytes before the last 4, so the trailer claims far more
            // data than the file holds and must be rejected rather than read.
            BitConverter.GetBytes(long.MaxValue).CopyTo(bytes, bytes.Length - 12);
            Encoding.ASCII.GetBytes("WCFG").CopyTo(bytes, bytes.Length - 4); // a tag with an impossible length
            File.WriteAllBytes(exe, bytes);

            Assert.Empty(_extractor.ListBlocks(exe));
            Assert.Null(_extractor.ReadEmbeddedConfig(exe));
            Assert.Null(_extractor.OpenBlock(exe, "WPLD"));
            // A file that does not exist gives null, not an exception.
            Assert.Null(_extractor.ReadEmbeddedResources(Path.Combine(_dir, "missing.exe")));
        }

        /// <summary>A PE32 header (MZ, PE\0\0, COFF, optional header with 16 data directories).</summary>
        private static byte[] PeImage()
        {
            var pe = new byte[312];
            pe[0] = (byte)'M';
            pe[1] = (byte)'Z';
            pe[0x3C] = 0x40;
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(pe, 0x40);
            pe[0x44] = 0x4C;
            pe[0x45] = 0x01;
            pe[0x54] = 0xE0; // SizeOfOptionalHeader
            pe[0x58] = 0x0B;
            pe[0x59] = 0x01; // PE32 magic
            pe[0x58 + 92] = 16; // NumberOfRvaAndSizes
            return pe;
        }

        /// <summary>
        /// Appends one block in the trailer layout: payload, 8-byte length, tag.
        /// </summary>
        private static void Append(Stream file, string tag, byte[] data)
        {
            file.Write(data, 0, data.Length);
            file.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
            file.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
        }

        /// <summary>
        /// Zips one stored entry; leaveOpen keeps ms usable after the archive is disposed, and the
        /// archive must be disposed before ToArray so its central directory is written.
        /// </summary>
        private static byte[] Zip(string name, string text)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open()))
            {
                writer.Write(text);
            }
            return ms.ToArray();
        }
    }
}
