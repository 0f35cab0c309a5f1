/*
 * Exercises the path helpers: variable expansion in PathVariableResolver, the user-profile and
 * root checks and byte formatting in PathService, and free-space lookup in WindowsFileSystem.
 * Tests that touch process environment variables give them a random suffix and remove them
 * afterwards, so they cannot collide with real variables or leak into other tests.
 */
using System;
using System.IO;
using Winstaller.Core.Implementation;
using Winstaller.Core.Services;
using Xunit;

namespace Winstaller.Tests.Platform
{
    public class PathTests
    {
        private static readonly char Sep = Path.DirectorySeparatorChar;

        [Fact]
        public void Resolve_prefers_own_variables_then_environment_then_special_folders()
        {
            string suffix = Guid.NewGuid().ToString("N");
            Environment.SetEnvironmentVariable("WT_OWN_" + suffix, "from-env");
            Environment.SetEnvironmentVariable("WT_ENV_" + suffix, "/env/dir");
            try
            {
                var resolver = new PathVariableResolver();
                // Set in lowercase but looked up in uppercase below, while an environment variable
                // of the same name holds "from-env"; the resolver's own value must win, and names
                // must match ignoring case.
                resolver.SetVariable("wt_own_" + suffix, "own");
                resolver.SetVariable("AppName", "Acme");

                Assert.Equal("own", resolver.Resolve($"%WT_OWN_{suffix}%"));
                // The environment variable is named in lowercase here, and the backslash becomes
                // the platform separator: /env/dir + \ + Acme gives /env/dir/Acme on Unix.
                Assert.Equal($"{Sep}env{Sep}dir{Sep}Acme", resolver.Resolve($"%wt_env_{suffix}%\\%appname%"));
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + Sep + "x",
                    resolver.Resolve("%desktop%/x"));
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), resolver.Resolve("%userprofile%"));
                // An unknown variable is left as written, though its slash is still normalised.
                Assert.Equal($"%no_such_{suffix}%{Sep}a", resolver.Resolve($"%no_such_{suffix}%/a"));
            }
            finally
            {
                // Setting null removes the variable from the process environment.
                Environment.SetEnvironmentVariable("WT_OWN_" + suffix, null);
                Environment.SetEnvironmentVariable("WT_ENV_" + suffix, null);
            }
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("/Apps/Acme", true)]
        [InlineData("upper", true)]
        [InlineData("sibling", false)]
        [InlineData("outside", false)]
        [InlineData("none", false)]
        public void IsUserDirectory_matches_whole_segments_below_the_profile(string relative, bool expected)
        {
            // The trailing separator is trimmed so appending Sep never doubles it.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Sep);
            // "upper" checks that the comparison ignores case; "sibling" shares the profile only
            // as a text prefix, as /home/ann-other/x does with /home/ann, and must fail; "none" is
            // an empty path, unlike "" which gives the profile itself.
            string path = relative == "upper" ? home.ToUpperInvariant() + Sep + "x"
                : relative == "sibling" ? home + "-other" + Sep + "x"
                : relative == "outside" ? Path.GetPathRoot(home) + "wt-outside-" + Guid.NewGuid().ToString("N")
                : relative == "none" ? ""
                : home + relative;
            Assert.Equal(expected, PathService.IsUserDirectory(path));
        }

        [Theory]
        [InlineData("C:\\", true)]
        [InlineData("d:", true)]
        [InlineData("/", true)]
        [InlineData("C:\\Apps", false)]
        [InlineData("/opt", false)]
        [InlineData("", false)]
        public void IsRootDirectory(string path, bool expected)
        {
            Assert.Equal(expected, PathService.IsRootDirectory(path));
        }

        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(512, "512 B")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(12939428, "12.34 MB")]
        [InlineData(1095216660, "1.02 GB")]
        public void FormatBytes(long bytes, string expected)
        {
            // 1536 / 1024 = 1.5, shown in KB without a trailing zero; 12939428 / 1048576 ≈ 12.34
            // and 1095216660 / 1073741824 ≈ 1.02 show two decimals in MB and GB.
            Assert.Equal(expected, PathService.FormatBytes(bytes));
        }

        [Fact]
        public void Free_space_is_read_from_the_nearest_existing_parent()
        {
            // Neither the random folder nor a/b exists, so the value must come from the temp
            // directory above them.
            string missing = Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"), "a", "b");
            Assert.True(new WindowsFileSystem().GetAvailableFreeSpace(missing) > 0);
        }
    }
}
