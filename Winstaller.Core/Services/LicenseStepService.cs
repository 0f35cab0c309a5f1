/*
 * Locates the licence text by trying one requested name or, when none is given, three default
 * names in turn. For each name it asks the resource provider first, then opens the file that the
 * config maps that name to, or the given path itself. Both public methods go through Find.
 * GetLicenseStream hands its stream to the caller, while IsRtfFormat closes the stream it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// The licence text: the step's "file" or "resource" property, else the resource "license",
    /// "license.txt" or "license.rtf"; embedded (WRES) first, else the configured resource file.
    /// </summary>
    public class LicenseStepService : ILicenseStep
    {
        private static readonly string[] DefaultNames = { "license", "license.txt", "license.rtf" };

        public Stream? GetLicenseStream(IInstallerContext context, IDictionary<string, object>? properties)
        {
            return Find(context, properties).Stream;
        }

        public bool IsRtfFormat(IInstallerContext context, IDictionary<string, object>? properties)
        {
            var (name, stream) = Find(context, properties);
            if (stream == null) return false;
            // An .rtf name settles the answer without reading; the stream is still closed, since
            // this method only tests the format.
            if (name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase))
            {
                stream.Dispose();
                return true;
            }

            // The reader honours a byte-order mark, so a BOM before {\rtf does not hide it, and
            // disposing the reader also closes the stream.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                var start = new char[5];
                int read = reader.ReadBlock(start, 0, start.Length);
                return new string(start, 0, read) == "{\\rtf";
            }
        }

        private static (string Name, Stream? Stream) Find(IInstallerContext context, IDictionary<string, object>? properties)
        {
            string? given = null;
            // "file" takes precedence over "resource"; a key that is present but holds null leaves
            // given null, so the default names are tried.
            if (properties != null && (properties.TryGetValue("file", out var value) || properties.TryGetValue("resource", out value)))
            {
                given = value?.ToString();
            }

            var resources = context.GetService<IResourceProvider>();
            var configured = context.GetService<InstallerConfig>()?.Resources;
            foreach (var wanted in given != null ? new[] { given } : DefaultNames)
            {
                // The configured key as written, found without regard to case.
                string name = configured?.Keys.FirstOrDefault(k => string.Equals(k, wanted, StringComparison.OrdinalIgnoreCase)) ?? wanted;
                var stream = resources?.GetResource(name);
                if (stream != null) return (name, stream);

                // Not embedded (a plain -config run): the resource's file, relative to the source folder.
                string? file = configured != null && configured.TryGetValue(name, out var source) ? source : given;
                // Without a config entry, only a given name is tried as a file path; default names
                // never are.
                if (file != null)
                {
                    string installer = context.GetService<CopyService>()?.InstallerPath ?? new EnvironmentService().GetInstallerPath();
                    string path = CopyService.NormalizeSeparators(file);
                    // Relative paths are taken from the source directory of the installer's path,
                    // which comes from CopyService when one is registered.
                    path = Path.IsPathRooted(path) ? path : Path.Combine(CopyService.GetSourceDirectory(installer), path);
                    if (File.Exists(path)) return (name, File.OpenRead(path));
                }
            }

            // When nothing is found, the reported name is the given one, or "license", with no
            // stream.
            return (given ?? DefaultNames[0], null);
        }
    }
}
