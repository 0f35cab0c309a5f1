/*
 * Installs the configured content in two phases. A SourceSet opens the installer's WPLD payload
 * once, and Plan turns every ContentItem into destination paths paired with stream openers, so all
 * sources are located before anything is written. CopyContent then creates each destination,
 * copies the data and reports progress, while Measure walks the same items to size them. SourceSet
 * keeps every archive it opens alive until it is disposed, because the openers read from them
 * lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Copies the configured content into the installation folder: embedded items from the
    /// installer's WPLD block (or, in a plain -config run, from the source folder), external-*
    /// items from beside the installer.
    /// </summary>
    public class CopyService
    {
        private readonly InstallerConfig _config;
        private readonly IFileSystem _fileSystem;
        private readonly ILogger _logger;
        /// <summary>
        /// Set explicitly, or resolved on the first read of InstallerPath.
        /// </summary>
        private string? _installerPath;

        public CopyService(InstallerConfig config, IFileSystem fileSystem, ILogger logger, IPathVariableResolver resolver)
        {
            _config = config;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>The running installer; the payload and external items are read from it and beside it.</summary>
        public string InstallerPath
        {
            // ??= resolves the path once; later reads return the cached value.
            get => _installerPath ??= new EnvironmentService().GetInstallerPath();
            set => _installerPath = value;
        }

        /// <summary>
        /// Copies every content item below installationPath, recording each write in journal, and
        /// reports 0-80 %. Returns the written files.
        /// </summary>
        public List<string> CopyContent(string installationPath, InstallExecutor journal, IProgress<InstallationProgress>? progress, CancellationToken cancellationToken)
        {
            var written = new List<string>();
            using (var sources = new SourceSet(this))
            {
                // Everything is located first, so a missing source fails before anything is written.
                var files = new List<(string Destination, Func<Stream> Open)>();
                // A null Content list is treated as empty, so nothing is copied and an empty list
                // is returned.
                foreach (var item in _config.Content ?? new List<ContentItem>())
                {
                    files.AddRange(sources.Plan(item, installationPath));
                }

                for (int i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked only between files; a file already being copied is
                    // finished first.
                    cancellationToken.ThrowIfCancellationRequested();
                    var file = files[i];
                    journal.EnsureDirectory(_fileSystem, Path.GetDirectoryName(file.Destination)!);
                    // The destination is recorded before the file is created, so a copy that fails
                    // midway still leaves it in the journal.
                    journal.RecordFileWrite(file.Destination);
                    // The source is opened only now, so one source stream is open at a time.
                    using (var source = file.Open())
                    using (var target = _fileSystem.Create(file.Destination))
                    {
                        source.CopyTo(target);
                    }

                    written.Add(file.Destination);
                    _logger.Debug($"Copied {file.Destination}");
                    // Integer percent out of 80: with 3 files the reports are 26, 53 and 80. With
                    // no files the loop never runs, so there is no division by zero.
                    progress?.Report(new InstallationProgress(
                        (i + 1) * 80 / files.Count,
                        $"Copying {Path.GetFileName(file.Destination)}",
                        $"Copied {file.Destination}"));
                }
            }

            return written;
        }

        /// <summary>Total bytes of the content; a missing external item is counted as zero and flagged.</summary>
        public InstallSizeResult Measure()
        {
            var result = new InstallSizeResult();
            using (var sources = new SourceSet(this))
            {
                foreach (var item in _config.Content ?? new List<ContentItem>())
                {
                    try
                    {
                        result.TotalBytes += sources.Measure(item);
                    }
                    catch (IOException ex) when (IsExternal(item))
                    {
                        _logger.Warning($"External content not found: {ex.Message}");
                        result.HasMissingExternal = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Where sources of a run without payload live: the folder of the -config= file on the
        /// command line, else the installer's folder.
        /// </summary>
        public static string GetSourceDirectory(string installerPath)
        {
            // The last -config= argument wins and surrounding quotes are trimmed; a bare -config=
            // with no path falls back to the installer's folder.
            var arg = Environment.GetCommandLineArgs().LastOrDefault(a => a.StartsWith("-config="));
            if (arg != null && arg.Length > "-config=".Length)
            {
                return Path.GetDirectoryName(Path.GetFullPath(NormalizeSeparators(arg.Substring("-config=".Length).Trim('"'))))!;
            }

            return Path.GetDirectoryName(Path.GetFullPath(installerPath))!;
        }

        /// <summary>Turns '\' and '/' into this system's separator.</summary>
        public static string NormalizeSeparators(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>The last segment of a source path, the way the builder names its payload entry.</summary>
        private static string EntryName(string source)
        {
            // Trailing separators are dropped first, so assets\img\ gives img and a/b.txt gives
            // b.txt.
            string trimmed = source.TrimEnd('\\', '/');
            int cut = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return cut >= 0 ? trimmed.Substring(cut + 1) : trimmed;
        }

        private static bool IsExternal(ContentItem item) =>
            item.Type.StartsWith("external-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The external- prefix is removed and case is ignored, so External-Dir and dir both give
        /// "dir".
        /// </summary>
        private static string Kind(ContentItem item) =>
            (IsExternal(item) ? item.Type.Substring("external-".Length) : item.Type).ToLowerInvariant();

        private static string Under(string root, string relative)
        {
            // Leading separators are trimmed so the relative part is combined below root instead
            // of replacing it, and the result is made absolute.
            return Path.GetFullPath(Path.Combine(root, NormalizeSeparators(relative).TrimStart(Path.DirectorySeparatorChar)));
        }

        /// <summary>The payload archive (when the installer has one) and the archives opened from it.</summary>
        private sealed class SourceSet : IDisposable
        {
            private readonly CopyService _owner;
            /// <summary>
            /// Disposables in the order they were opened; Dispose releases them in reverse.
            /// </summary>
            private readonly List<IDisposable> _open = new List<IDisposable>();
            private readonly ZipArchive? _payload;
            private readonly string _installerDir;
            private string? _sourceDir;

            public SourceSet(CopyService owner)
            {
                _owner = owner;
                string installer = owner.InstallerPath;
                _installerDir = Path.GetDirectoryName(Path.GetFullPath(installer))!;
                // A missing installer file, or one without a WPLD block, leaves _payload null, and
                // then every item is read from disk.
                var stream = File.Exists(installer) ? new PayloadExtractor(owner._logger).OpenBlock(installer, "WPLD") : null;
                if (stream != null)
                {
                    _open.Add(stream);
                    _payload = new ZipArchive(stream, ZipArchiveMode.Read);
                    _open.Add(_payload);
                }
            }

            /// <summary>
            /// Returns destination and opener pairs without opening any file stream. A missing
            /// source still throws here, and zip items are opened now so their entries can be
            /// listed.
            /// </summary>
            public IEnumerable<(string, Func<Stream>)> Plan(ContentItem item, string installationPath)
            {
                string kind = Kind(item);
                string name = EntryName(item.Source);
                bool hasDestination = !string.IsNullOrWhiteSpace(item.Destination);
                var result = new List<(string, Func<Stream>)>();

                if (kind == "file")
                {
                    string target = Under(installationPath, hasDestination ? item.Destination! : name);
                    if (Embedded(item))
                    {
                        var entry = PayloadEntry(name);
                        // The lambda captures this entry, so the payload archive must still be
                        // open when CopyContent calls it.
                        result.Add((target, () => entry.Open()));
                    }
                    else
                    {
                        string path = SourceFile(item);
                        result.Add((target, () => File.OpenRead(path)));
                    }
                }
                else if (kind == "dir")
                {
                    string root = Under(installationPath, hasDestination ? item.Destination! : name);
                    if (Embedded(item))
                    {
                        // Zip entry names use '/', and entries ending in '/' are folder markers,
                        // which are skipped.
                        string prefix = name + "/";
                        foreach (var entry in _payload!.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && !e.FullName.EndsWith("/")))
                        {
                            result.Add((Under(root, entry.FullName.Substring(prefix.Length)), () => entry.Open()));
                        }
                    }
                    else
                    {
                        string dir = SourceDirectory(item);
                        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        {
                            // SourceDirectory trimmed the trailing separator, so the cut leaves a
                            // leading one to remove; for dir /src/assets and file
                            // /src/assets/img/a.png the relative part is img/a.png.
                            result.Add((Under(root, file.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar)), () => File.OpenRead(file)));
                        }
                    }
                }
                else if (kind == "zip")
                {
                    // Without a destination a zip is expanded straight into the installation
                    // folder.
                    string root = hasDestination ? Under(installationPath, item.Destination!) : Path.GetFullPath(installationPath);
                    var archive = new ZipArchive(Embedded(item) ? PayloadEntry(name).Open() : File.OpenRead(SourceFile(item)), ZipArchiveMode.Read);
                    // The archive is kept in _open because its entry openers are called later from
                    // CopyContent.
                    _open.Add(archive);
                    foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith("/") && !e.FullName.EndsWith("\\")))
                    {
                        result.Add((Under(root, entry.FullName), () => entry.Open()));
                    }
                }
                else
                {
                    // An unknown type adds nothing, so the item is skipped rather than failing the
                    // install.
                    _owner._logger.Warning($"Unknown content type '{item.Type}' for {item.Source}; skipped.");
                }

                return result;
            }

            public long Measure(ContentItem item)
            {
                string kind = Kind(item);
                string name = EntryName(item.Source);
                if (kind == "dir")
                {
                    // Folder entries in the payload have length 0, so including them does not
                    // change the sum.
                    return Embedded(item)
                        ? _payload!.Entries.Where(e => e.FullName.StartsWith(name + "/", StringComparison.Ordinal)).Sum(e => e.Length)
                        : Directory.GetFiles(SourceDirectory(item), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                }

                if (kind == "file" || kind == "zip")
                {
                    return Embedded(item) ? PayloadEntry(name).Length : new FileInfo(SourceFile(item)).Length;
                }

                // Unknown types weigh nothing, matching Plan, which skips them.
                return 0;
            }

            /// <summary>
            /// Without a payload every item, embedded or not, is read from disk.
            /// </summary>
            private bool Embedded(ContentItem item) => _payload != null && !IsExternal(item);

            private ZipArchiveEntry PayloadEntry(string name)
            {
                // GetEntry needs the exact entry name, which EntryName derives from the last
                // segment of the source.
                return _payload!.GetEntry(name)
                       ?? throw new FileNotFoundException($"'{name}' is missing from the installer payload.", name);
            }

            private string SourcePath(ContentItem item)
            {
                // external-* items sit beside the installer; in a run without payload every
                // source, external ones too, sits in the source folder.
                string baseDir = IsExternal(item) && _payload != null ? _installerDir : (_sourceDir ??= GetSourceDirectory(_owner.InstallerPath));
                string source = NormalizeSeparators(item.Source);
                // A rooted source is used as given; a relative one is resolved under baseDir,
                // whose source-folder form is computed once and cached.
                return Path.GetFullPath(Path.IsPathRooted(source) ? source : Path.Combine(baseDir, source));
            }

            private string SourceFile(ContentItem item)
            {
                string path = SourcePath(item);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException($"Source file not found: {path}", path);
                }
                return path;
            }

            private string SourceDirectory(ContentItem item)
            {
                // The trailing separator is trimmed so that Plan can cut exactly dir.Length
                // characters off each file path.
                string path = SourcePath(item).TrimEnd(Path.DirectorySeparatorChar);
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException($"Source folder not found: {path}");
                }
                return path;
            }

            public void Dispose()
            {
                // Reverse order closes zips opened from payload entries before the payload
                // archive, and that archive before the stream under it.
                for (int i = _open.Count - 1; i >= 0; i--)
                {
                    _open[i].Dispose();
                }
            }
        }
    }
}
