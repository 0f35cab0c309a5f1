/*
 * Covers runtime helpers: the lock-file guard against running twice, the file logger with replay
 * of buffered lines into it, and directory deletion outside Windows. The guard test starts an
 * external sleep process, so it needs a Unix-like environment, and it relies on the lock file
 * holding the owning process id as text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Winstaller.Core;
using Winstaller.Core.Implementation;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Xunit;

namespace Winstaller.Tests.Platform
{
    public class RuntimeTests
    {
        [Fact]
        public void Guard_is_held_against_other_processes_and_taken_over_from_dead_ones()
        {
            string code = "wt-guard-" + Guid.NewGuid().ToString("N");
            string lockFile = Path.Combine(Path.GetTempPath(), "winstaller", "locks", code + ".lock");
            using (var first = new SingleInstanceGuard(code))
            using (var second = new SingleInstanceGuard(code))
            {
                Assert.True(first.IsUniqueInstance);
                Assert.False(second.IsUniqueInstance);
            }
            // Once both guards are disposed no lock file remains.
            Assert.False(File.Exists(lockFile));

            var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
            try
            {
                // The locks folder already exists from the guards above; writing a live process's
                // id makes the file look held by another program.
                File.WriteAllText(lockFile, other.Id.ToString());
                using (var guard = new SingleInstanceGuard(code))
                {
                    Assert.False(guard.IsUniqueInstance);
                }
                other.Kill();
                // Waiting for exit makes sure the id names no live process before the next guard
                // checks it.
                other.WaitForExit();
                using (var guard = new SingleInstanceGuard(code))
                {
                    Assert.True(guard.IsUniqueInstance);
                    // Taking over a stale lock rewrites the file with this process's id.
                    Assert.Equal(Process.GetCurrentProcess().Id.ToString(), File.ReadAllText(lockFile));
                }
            }
            finally
            {
                if (!other.HasExited) other.Kill();
                File.Delete(lockFile);
            }
        }

        [Fact]
        public void Buffered_lines_are_replayed_into_the_per_process_file_log()
        {
            var buffer = new InMemoryLogger { MinLogLevel = LogLevel.Info };
            // Below the Info level, so it must not reach the file.
            buffer.Debug("hidden");
            buffer.Warning("early warning");
            var logger = new FileLogger("wt-log-" + Guid.NewGuid().ToString("N"), LogLevel.Info, true);
            try
            {
                buffer.Replay(logger);
                logger.Debug("also hidden");
                logger.LogException(new InvalidOperationException("boom"), "failed");

                Assert.EndsWith("_" + Process.GetCurrentProcess().Id + ".log", logger.LogFilePath);
                string log = File.ReadAllText(logger.LogFilePath);
                // The replayed warning is the first line, with a date-time stamp and the
                // upper-case level.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[WARNING\] .*early warning\r?\n", log);
                Assert.Contains("[ERROR] failed", log);
                Assert.Contains("System.InvalidOperationException: boom", log);
                // Covers both Debug lines, the buffered one and the one sent straight to the file
                // logger.
                Assert.DoesNotContain("hidden", log);
            }
            finally
            {
                File.Delete(logger.LogFilePath);
            }
        }

        [Fact]
        public void Scheduled_directory_deletion_removes_the_folder_now_outside_windows()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wt-sched-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "f.txt"), "x");
            // Outside Windows the folder and its contents are already gone when the call returns.
            new WindowsFileSystem().ScheduleDirectoryDeletion(dir);
            Assert.False(Directory.Exists(dir));
        }
    }
}
