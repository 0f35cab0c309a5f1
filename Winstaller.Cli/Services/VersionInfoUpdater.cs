/*
 * Writes a version resource into an installer executable so that Windows shows the product's name,
 * publisher and version. UpdateVersionInfo loads the file with dnlib and keeps every existing
 * Win32 resource except the version type. It adds a fresh block under type RtVersion, name 1 and
 * language LanguageId, then overwrites the file. BuildVersionInfo assembles that block from nested
 * nodes made by Node, with Align keeping each part on a 4-byte boundary. ParseVersion supplies the
 * four numbers that the fixed part needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using dnlib.DotNet;
using dnlib.DotNet.Writer;
using dnlib.IO;
using dnlib.W32Resources;
using Winstaller.Core.Configuration;

namespace Winstaller.Cli.Services
{
    /// <summary>
    /// Stamps the product's name, publisher and version into the RT_VERSION resource of a copied
    /// template. dnlib writes the module back with its metadata preserved.
    /// </summary>
    public static class VersionInfoUpdater
    {
        private const int RtVersion = 16;
        // Language neutral, Unicode code page: what the .NET compilers write.
        private const ushort LanguageId = 0;
        private const ushort CodePage = 1200;

        public static void UpdateVersionInfo(string exePath, InstallerConfig config)
        {
            byte[] versionInfo = BuildVersionInfo(config);
            // The module is loaded from these in-memory bytes, so the file on disk can be
            // rewritten once writing is done.
            byte[] image = File.ReadAllBytes(exePath);

            using (var module = ModuleDefMD.Load(image))
            {
                // Every other resource type is carried over; the version directory is replaced.
                var resources = new Win32ResourcesUser();
                if (module.Win32Resources != null)
                {
                    foreach (var dir in module.Win32Resources.Root.Directories.Where(d => d.Name != new ResourceName(RtVersion)))
                    {
                        resources.Root.Directories.Add(dir);
                    }
                    foreach (var data in module.Win32Resources.Root.Data)
                    {
                        resources.Root.Data.Add(data);
                    }
                }

                // Name 1 holds a single language entry whose data is the whole block, with its
                // length equal to the block's byte count.
                var nameDir = new ResourceDirectoryUser(new ResourceName(1));
                nameDir.Data.Add(new ResourceData(new ResourceName(LanguageId),
                    ByteArrayDataReaderFactory.Create(versionInfo, null), 0, (uint)versionInfo.Length));
                var typeDir = new ResourceDirectoryUser(new ResourceName(RtVersion));
                typeDir.Directories.Add(nameDir);
                resources.Root.Directories.Add(typeDir);

                var options = new ModuleWriterOptions(module)
                {
                    Win32Resources = resources
                };
                options.MetadataOptions.Flags |= MetadataFlags.PreserveAll;
                using (var output = new MemoryStream())
                {
                    module.Write(output, options);
                    image = output.ToArray();
                }
            }

            File.WriteAllBytes(exePath, image);
        }

        /// <summary>
        /// A VS_VERSIONINFO block: the fixed file info, one string table and the translation.
        /// </summary>
        private static byte[] BuildVersionInfo(InstallerConfig config)
        {
            ushort[] parts = ParseVersion(config.Version);
            // Each 32-bit word packs two parts, high word first: version 1.2.3 gives parts
            // 1,2,3,0, so ms is 0x00010002 and ls is 0x00030000.
            uint ms = (uint)(parts[0] << 16 | parts[1]);
            uint ls = (uint)(parts[2] << 16 | parts[3]);

            var fixedInfo = new MemoryStream();
            var w = new BinaryWriter(fixedInfo);
            w.Write(0xFEEF04BDu);   // signature
            w.Write(0x00010000u);   // structure version
            w.Write(ms);            // file version
            w.Write(ls);
            w.Write(ms);            // product version
            w.Write(ls);
            w.Write(0x3Fu);         // flags mask
            w.Write(0u);            // flags
            w.Write(0x4u);          // VOS__WINDOWS32
            w.Write(0x1u);          // VFT_APP
            w.Write(0u);            // subtype
            w.Write(0u);            // date
            // Thirteen 4-byte writes make 52 bytes, which is the value length passed for the fixed
            // info below.
            w.Write(0u);

            var strings = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("FileDescription", config.Name),
                new KeyValuePair<string, string>("FileVersion", config.Version),
                new KeyValuePair<string, string>("ProductName", config.Name),
                new KeyValuePair<string, string>("ProductVersion", config.Version)
            };
            if (!string.IsNullOrEmpty(config.Publisher))
            {
                // CompanyName is added first, and only when a publisher is set; the other four
                // strings are always written.
                strings.Insert(0, new KeyValuePair<string, string>("CompanyName", config.Publisher!));
            }

            // For text nodes the value length counts characters including the terminator, so a
            // version of "1.2.3" gives 6.
            var stringNodes = strings.Select(s => Node(s.Key, Encoding.Unicode.GetBytes(s.Value + "\0"), (ushort)(s.Value.Length + 1), true)).ToArray();
            // The table key is the language and code page in hex, "000004b0" here, and it matches
            // the translation entry built below.
            byte[] table = Node($"{LanguageId:x4}{CodePage:x4}", new byte[0], 0, true, stringNodes);
            byte[] stringFileInfo = Node("StringFileInfo", new byte[0], 0, true, table);

            byte[] translation = BitConverter.GetBytes(LanguageId).Concat(BitConverter.GetBytes(CodePage)).ToArray();
            byte[] varFileInfo = Node("VarFileInfo", new byte[0], 0, true, Node("Translation", translation, 4, false));

            return Node("VS_VERSION_INFO", fixedInfo.ToArray(), 52, false, stringFileInfo, varFileInfo);
        }

        /// <summary>
        /// One node: wLength, wValueLength, wType, the key, the value and the children, each part
        /// starting on a 32-bit boundary. wLength leaves out the padding after the node.
        /// </summary>
        private static byte[] Node(string key, byte[] value, ushort valueLength, bool isText, params byte[][] children)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((ushort)0);
            w.Write(valueLength);
            w.Write((ushort)(isText ? 1 : 0));
            w.Write(Encoding.Unicode.GetBytes(key + "\0"));
            // Alignment is measured from the node's own start. This works because a parent always
            // aligns before writing a child, so offsets inside the child match offsets in the
            // final block.
            Align(w);
            w.Write(value);
            foreach (var child in children)
            {
                Align(w);
                w.Write(child);
            }

            byte[] bytes = ms.ToArray();
            // For the "Translation" node, the header is 6 bytes and the key is 24 bytes (30 in
            // all), padding brings it to 32, and the 4-byte value follows, so wLength is 36.
            BitConverter.GetBytes((ushort)bytes.Length).CopyTo(bytes, 0);
            return bytes;
        }

        private static void Align(BinaryWriter w)
        {
            while (w.BaseStream.Position % 4 != 0)
            {
                w.Write((byte)0);
            }
        }

        /// <summary>
        /// "1.2.3" gives 1.2.3.0; a pre-release suffix is left out.
        /// </summary>
        private static ushort[] ParseVersion(string version)
        {
            var parts = new ushort[4];
            // Only the text before the first '-' counts, so "2.0.1-beta" becomes 2.0.1.0.
            string core = version.Split('-')[0];
            string[] given = core.Split('.');
            for (int i = 0; i < given.Length && i < 4; i++)
            {
                // A part that is missing, not numeric or above 65535 stays 0, and parts past the
                // fourth are ignored.
                ushort.TryParse(given[i], out parts[i]);
            }

            return parts;
        }
    }
}
