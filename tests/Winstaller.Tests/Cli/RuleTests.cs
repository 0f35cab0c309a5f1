/*
 * Unit tests for the builder's rules: destination and version checks, name normalization, zip
 * entry names, config loading errors, finding the PE security directory, and cutting the
 * uninstaller signature out of a signed file. Sign fakes a signature by appending a small
 * certificate table and pointing the security directory at it, so no signing tool is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Winstaller.Cli.Services;
using Winstaller.Cli.Validation;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;
using Xunit;

namespace Winstaller.Tests.Cli
{
    public class RuleTests
    {
        /// <summary>
        /// A trailing separator is accepted for "dir" and rejected for "file". The last row uses
        /// "FILE" and still gets all three errors, so the type is compared without regard to case.
        /// </summary>
        [Theory]
        [InlineData("docs/readme.txt", "file", "")]
        [InlineData("bin\\", "dir", "")]
        [InlineData("C:\\app\\a.txt", "file", "absolute path")]
        [InlineData("\\app", "dir", "absolute path")]
        [InlineData("/app", "dir", "absolute path")]
        [InlineData("\\\\server\\share", "dir", "absolute path")]
        [InlineData("a/../../b", "dir", "contains '..'")]
        [InlineData("a/b?.txt", "file", "invalid path characters: ?")]
        [InlineData("ab:c*", "file", "invalid path characters: : *")]
        [InlineData("docs/", "file", "ends with a separator")]
        [InlineData("C:/x/../", "FILE", "absolute path|contains '..'|ends with a separator")]
        public void Destination_rules(string destination, string type, string expected)
        {
            var errors = new List<string>();
            DestinationValidator.Validate(destination, "content[2].destination", type, errors);

            // Expected holds error fragments separated by '|', in the order the validator reports
            // them; an empty string means no errors.
            var parts = expected.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(parts.Length, errors.Count);
            Assert.All(parts.Zip(errors, (p, e) => (p, e)), x => Assert.StartsWith("content[2].destination: ", x.e));
            Assert.All(parts.Zip(errors, (p, e) => (p, e)), x => Assert.Contains(x.p, x.e));
        }

        /// <summary>
        /// Versions have one to four numeric parts, each from 0 to 65535. A '-' suffix is allowed
        /// only with allowPrerelease and must not be empty, and each bad version gives exactly one
        /// error.
        /// </summary>
        [Theory]
        [InlineData("", false, "version is required")]
        [InlineData("1", false, "")]
        [InlineData("1.2.3.65535", false, "")]
        [InlineData("1.2.3.4.5", false, "at most 4")]
        [InlineData("1.65536", false, "part '65536'")]
        [InlineData("1.x", false, "part 'x'")]
        [InlineData("1..2", false, "part ''")]
        [InlineData("1.0-beta", false, "pre-release suffix")]
        [InlineData("1.0-beta", true, "")]
        [InlineData("1.0-", true, "empty pre-release suffix")]
        public void Version_rules(string version, bool allowPrerelease, string expected)
        {
            var errors = new List<string>();
            VersionValidator.Validate(version, "version", errors, allowPrerelease);

            Assert.Equal(expected.Length == 0 ? 0 : 1, errors.Count);
            Assert.All(errors, e => Assert.StartsWith("version", e));
            Assert.All(errors, e => Assert.Contains(expected, e));
        }

        /// <summary>
        /// Runs of characters other than letters, digits, '.', '-' and '_' collapse to one '-'.
        /// Leading and trailing dots, hyphens and spaces are stripped and non-ASCII letters
        /// survive; if nothing is left, the result is "app". Example: " My App! 2 " becomes
        /// "My-App-2".
        /// </summary>
        [Theory]
        [InlineData(" My App! 2 ", "My-App-2")]
        [InlineData("a.b-c_d", "a.b-c_d")]
        [InlineData("..Hello World..", "Hello-World")]
        [InlineData("x  /\\:y", "x-y")]
        [InlineData("Ünïcode", "Ünïcode")]
        [InlineData("?!", "app")]
        [InlineData("", "app")]
        public void Names_become_file_name_safe(string name, string expected) => Assert.Equal(expected, NameNormalizer.Normalize(name));

        /// <summary>
        /// Backslashes become '/', one leading '/' is dropped and a drive colon is removed.
        /// Example: "\\srv\x" becomes "//srv/x" and then "/srv/x", keeping one leading '/'.
        /// </summary>
        [Theory]
        [InlineData("C:\\app\\a.dll", "C/app/a.dll")]
        [InlineData("\\\\srv\\x", "/srv/x")]
        [InlineData("/a/b", "a/b")]
        [InlineData("dir\\sub/f.txt", "dir/sub/f.txt")]
        public void Zip_entry_names_are_normalized(string path, string expected) => Assert.Equal(expected, BuilderService.NormalizeZipEntryName(path));

        [Theory]
        [InlineData("{ \"productCode\": \"p\" }", "'name' is required")]
        [InlineData("{ \"name\": \"n\" }", "'productCode' is required")]
        [InlineData("{ \"name\": \"n\", \"productCode\": \"p\", \"installation\": { \"type\": \"user\" } }", "'installation.type'")]
        [InlineData("{ \"name\": \"n\", \"productCode\": \"p\", \"content\": [ { \"type\": \"file\" } ] }", "'content[0].source' is required")]
        [InlineData("{ \"name\": \"n\", \"productCode\": \"p\", \"content\": [ { \"type\": \"folder\", \"source\": \"a\" } ] }", "'content[0].type'")]
        [InlineData("{ \"name\": \"n\", \"productCode\": \"p\", \"steps\": [ { \"properties\": {} } ] }", "'steps[0].name' is required")]
        [InlineData("", "is empty")]
        [InlineData("{ \"name\": [ }", "line 1, position 11")]
        [InlineData("{ \"name\": \"n\", \"productCode\": \"p\", \"installation\": { \"type\": \"System\" }, \"content\": [ { \"type\": \"external-zip\", \"source\": \"z\" } ] }", null)]
        public void Config_structure_is_checked(string json, string? expected)
        {
            using var t = new TempDir();
            var path = t.File("winstaller.json", json);
            // Record.Exception returns the thrown exception or null, so success rows and failure
            // rows share one assertion path.
            var ex = Record.Exception(() => ConfigLoader.LoadFromFile(path));

            if (expected == null) Assert.Null(ex);
            else Assert.IsType(expected.StartsWith("line") ? typeof(JsonParseException) : typeof(ConfigValidationException), ex);
            Assert.Contains(expected ?? "", ex?.Message ?? "");
        }

        /// <summary>Appends an 8-aligned certificate table and points the security directory at it, as a signer does.</summary>
        private static (int Entry, long Offset, byte[] Table) Sign(string pe)
        {
            var bytes = File.ReadAllBytes(pe).ToList();
            // 0x3C holds the PE header's file offset. Adding 24 for the signature and COFF header,
            // 96 for the PE32 optional header fields and 32 for four 8-byte directory entries
            // reaches the security directory entry.
            int entry = BitConverter.ToInt32(bytes.ToArray(), 0x3C) + 24 + 96 + 32;
            while (bytes.Count % 8 != 0) bytes.Add(0);
            // The table is 16 bytes and its first four hold its own length. It is appended after
            // the zero padding that brings the file to a multiple of 8.
            var table = BitConverter.GetBytes(16).Concat(new byte[] { 0, 2, 2, 0 }).Concat("SIGNATUR".Select(c => (byte)c)).ToArray();
            int offset = bytes.Count;
            bytes.AddRange(table);
            var all = bytes.ToArray();
            // The entry's first four bytes get the table's file offset and the next four its
            // length.
            BitConverter.GetBytes(offset).CopyTo(all, entry);
            BitConverter.GetBytes(table.Length).CopyTo(all, entry + 4);
            File.WriteAllBytes(pe, all);
            return (entry, offset, table);
        }

        [Theory]
        [InlineData("unsigned")]
        [InlineData("signed")]
        [InlineData("text")]
        [InlineData("truncated")]
        public void Security_directory_is_located(string kind)
        {
            using var t = new TempDir();
            string pe = Path.Combine(t.Path, "a.dll");
            File.Copy(typeof(ConfigLoader).Assembly.Location, pe);
            int entry = 0, offset = 0, size = 0;
            // Only the signed case has known expected values; the text and truncated cases replace
            // or cut the headers so nothing can be found.
            if (kind == "signed") { var s = Sign(pe); entry = s.Entry; offset = (int)s.Offset; size = s.Table.Length; }
            if (kind == "text") File.WriteAllText(pe, new string('x', 4096));
            // Cut to 0x90 bytes, too short to hold the full headers.
            if (kind == "truncated") File.WriteAllBytes(pe, File.ReadAllBytes(pe).Take(0x90).ToArray());

            using var fs = new FileStream(pe, FileMode.Open);
            bool found = PeHeaderHelper.GetSecurityDirectoryInfo(fs, out int peOffset, out int entryOffset, out int rva, out int length);

            Assert.Equal(kind == "signed" || kind == "unsigned", found);
            // For a signed file the entry offset matches Sign's, the directory points at the
            // table, and peOffset is the header offset the entry was computed from.
            if (kind == "signed") Assert.Equal(new[] { entry, offset, size, entry }, new[] { entryOffset, rva, length, peOffset + 24 + 96 + 32 });
            // An unsigned file has a zero offset and a zero length in the entry.
            if (kind == "unsigned") Assert.Equal(0, rva + length);
        }

        [Fact]
        public void Uninstaller_signature_is_cut_out_and_the_entry_cleared()
        {
            using var t = new TempDir();
            string pe = Path.Combine(t.Path, "a.exe");
            File.Copy(BuildJobTests.Template, pe);
            long original = new FileInfo(pe).Length;
            var s = Sign(pe);

            // Extraction returns the table, truncates the file to where the table began and zeroes
            // the 8-byte entry.
            var sig = SignService.ExtractUninstallerSignature(pe, out int size);

            Assert.Equal(s.Table, sig);
            Assert.Equal(s.Table.Length, size);
            Assert.Equal(s.Offset, new FileInfo(pe).Length);
            // The template is already a multiple of 8 long, so Sign added no padding and
            // truncation restores the original size.
            Assert.Equal(original, s.Offset);
            Assert.Equal(new byte[8], File.ReadAllBytes(pe).Skip(s.Entry).Take(8));
            // A second call finds an empty entry and returns null.
            Assert.Null(SignService.ExtractUninstallerSignature(pe, out _));
        }
    }
}
