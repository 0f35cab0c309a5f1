/*
 * Draws a single-line text progress bar that redraws in place by starting each write with a
 * carriage return. Report clamps the percentage, skips repeats that carry no status, builds a
 * 30-character bar, and pads with spaces to cover leftovers of the longest earlier line. Finish
 * draws a full bar, ends the line, and resets the state so the next Report starts a new bar. A
 * lock keeps concurrent callers from interleaving partial lines or racing on the shared fields.
 */
using System;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Handles rendering progress updates to the console.
    /// Manages progress bar display and throttling.
    /// </summary>
    public class ConsoleProgressRenderer : IProgress<InstallationProgress>
    {
        private readonly bool _isSilent;
        /// <summary>
        /// -1 means nothing has been drawn since construction or the last Finish, and Finish uses
        /// it to skip output.
        /// </summary>
        private int _lastPercentage = -1;
        /// <summary>
        /// Longest line written so far, so that a shorter redraw can blank the characters it does
        /// not overwrite.
        /// </summary>
        private int _lastLineLength = 0;
        private readonly object _lock = new();

        public ConsoleProgressRenderer(bool isSilent)
        {
            this._isSilent = isSilent;
        }

        public void Report(InstallationProgress value)
        {
            if (this._isSilent || value == null) return;

            lock (this._lock)
            {
                var percent = Math.Max(0, Math.Min(100, value.Percentage));
                // A repeated percentage is redrawn only when it brings a status; a new percentage
                // is always drawn.
                if (percent == this._lastPercentage && string.IsNullOrEmpty(value.Status)) return;
                this._lastPercentage = percent;

                const int width = 30;
                // At 50%, filled is 15, so the bar is 14 '=' plus '>' plus 15 spaces, which makes
                // 30; at 0% the bar is 30 spaces.
                int filled = (int)Math.Round(width * (percent / 100.0));
                var bar = new string('=', Math.Max(0, filled - 1)) + (filled > 0 ? ">" : "") +
                          new string(' ', width - filled);

                var message = value.Status ?? string.Empty;
                // Long statuses are cut to 42 characters plus "...", keeping the message at 45 at
                // most.
                if (message.Length > 45)
                {
                    message = message.Substring(0, 42) + "...";
                }

                var line = $"[{bar}] {percent,3}% {message}";
                // If the longest earlier line was 80 characters and this one is 60, 20 spaces
                // follow it.
                var pad = Math.Max(0, this._lastLineLength - line.Length);
                this._lastLineLength = Math.Max(this._lastLineLength, line.Length);

                try
                {
                    System.Console.Write("\r" + line + new string(' ', pad));
                }
                catch
                {
                    /* ignore console write errors in redirected environments */
                }
            }
        }

        public void Finish(string finalStatus = "Done.")
        {
            // Nothing was drawn, so no final line is written.
            if (this._isSilent || this._lastPercentage < 0) return;

            lock (this._lock)
            {
                const int width = 30;
                var bar = new string('=', width);
                var message = finalStatus ?? string.Empty;
                var line = "[" + bar + "] 100% " + message;
                var pad = Math.Max(0, this._lastLineLength - line.Length);

                try
                {
                    // WriteLine ends the bar line, so later output starts on a fresh line.
                    System.Console.WriteLine("\r" + line + new string(' ', pad));
                }
                catch
                {
                    /* ignore */
                }

                this._lastLineLength = 0;
                this._lastPercentage = -1;
            }
        }
    }
}
