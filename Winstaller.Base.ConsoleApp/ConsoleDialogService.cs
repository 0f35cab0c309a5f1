/*
 * Answers dialog requests on the console, or with no I/O at all when it is constructed as silent.
 * In silent mode, Show picks OK or Yes and ShowRetry declines. In interactive mode, messages are
 * printed with a tag chosen from the icon. Yes/no questions read one line, and an empty reply or a
 * recognised affirmative counts as yes.
 */
using System;
using Winstaller.Sdk.Services;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Console implementation of IDialogService for CLI mode.
    /// In silent mode, automatically returns default responses without prompting.
    /// In interactive mode, prints messages to console with Y/n prompts.
    /// </summary>
    public class ConsoleDialogService : IDialogService
    {
        private readonly bool _isSilent;

        public ConsoleDialogService(bool isSilent)
        {
            _isSilent = isSilent;
        }

        public DialogResult Show(string message, string title, DialogButton buttons = DialogButton.OK,
            DialogIcon icon = DialogIcon.None)
        {
            // YesNoCancel never yields Cancel here, and any unlisted button set maps to OK.
            if (this._isSilent)
            {
                // Auto-select default responses in silent mode
                return buttons switch
                {
                    DialogButton.OK => DialogResult.OK,
                    DialogButton.YesNo => DialogResult.Yes,
                    DialogButton.YesNoCancel => DialogResult.Yes,
                    _ => DialogResult.OK
                };
            }

            // For example, a Warning icon with the title "Disk" prints "[WARNING] Disk" before the
            // message.
            var prefix = icon switch
            {
                DialogIcon.Error => "[ERROR] ",
                DialogIcon.Warning => "[WARNING] ",
                DialogIcon.Question => "[?] ",
                _ => "[INFO] "
            };

            if (!string.IsNullOrEmpty(title))
            {
                System.Console.WriteLine(prefix + title);
            }

            System.Console.WriteLine(message);

            // Cancel is never offered, so interactively YesNoCancel also returns only Yes or No.
            if (buttons == DialogButton.YesNo || buttons == DialogButton.YesNoCancel)
            {
                System.Console.Write("Proceed? [Y/n]: ");
                var input = System.Console.ReadLine()?.Trim().ToLowerInvariant();
                // An empty reply, including end of input, means Yes; any other unrecognised reply
                // means No.
                return string.IsNullOrEmpty(input) || input is "y" or "yes" or "t" or "tak"
                    ? DialogResult.Yes
                    : DialogResult.No;
            }

            return DialogResult.OK;
        }

        public bool ShowRetry(string message, string title)
        {
            if (this._isSilent)
            {
                return false; // Don't retry in silent mode - fail immediately
            }

            System.Console.WriteLine("[WARNING] " + title + ": " + message);
            System.Console.Write("Retry operation? [Y/n]: ");
            var input = System.Console.ReadLine()?.Trim().ToLowerInvariant();
            // Follows the same yes rule as Show, so pressing Enter retries and any other text
            // gives up.
            return string.IsNullOrEmpty(input) || input is "y" or "yes" or "t" or "tak";
        }
    }
}
