/*
 * Gives installer steps console output and input on top of System.Console: plain and coloured
 * writes, tagged status lines, and prompts that fall back to defaults. The coloured writes save
 * the current foreground colour, set the requested one, and restore it in a finally block, so the
 * console colour comes back even if the write throws. When output is redirected, colour is skipped
 * and the text is written plain. The success, warning, error and muted helpers all go through the
 * coloured WriteLine. Each prompt trims its input and treats an empty reply or end of input (null)
 * as the default.
 */
using System;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Console context implementation for IStep console integration.
    /// Provides standard console I/O operations that steps can use when running in console mode.
    /// </summary>
    public class ConsoleContext : IConsoleContext
    {
        /// <summary>
        /// True when standard output goes to a file or pipe; both coloured writers check it before
        /// touching the colour.
        /// </summary>
        public bool IsOutputRedirected => Console.IsOutputRedirected;

        public void Write(string text)
        {
            Console.Write(text);
        }

        public void Write(string text, ConsoleColor color)
        {
            if (this.IsOutputRedirected)
            {
                // When output is redirected, just write plain text
                Console.Write(text);
            }
            else
            {
                // Saved before the change so the finally block can put it back.
                var originalColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = color;
                    Console.Write(text);
                }
                finally
                {
                    Console.ForegroundColor = originalColor;
                }
            }
        }

        /// <summary>
        /// The default is null, and null writes only a line terminator.
        /// </summary>
        public void WriteLine(string text = null!)
        {
            if (text == null)
            {
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine(text);
            }
        }

        public void WriteLine(string text, ConsoleColor color)
        {
            if (this.IsOutputRedirected)
            {
                // When output is redirected, just write plain text
                Console.WriteLine(text);
            }
            else
            {
                var originalColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = color;
                    Console.WriteLine(text);
                }
                finally
                {
                    Console.ForegroundColor = originalColor;
                }
            }
        }

        public void WriteSuccess(string text)
        {
            // For example, WriteSuccess("Copied") prints "[OK] Copied" in green, or plain text
            // when redirected.
            WriteLine($"[OK] {text}", ConsoleColor.Green);
        }

        public void WriteWarning(string text)
        {
            WriteLine($"[WARN] {text}", ConsoleColor.Yellow);
        }

        public void WriteError(string text)
        {
            WriteLine($"[ERROR] {text}", ConsoleColor.Red);
        }

        public void WriteMuted(string text)
        {
            WriteLine(text, ConsoleColor.DarkGray);
        }

        public string ReadLine()
        {
            // Console.ReadLine returns null at end of input; the null-forgiving operator only
            // silences the warning, so callers can still receive null.
            return Console.ReadLine()!;
        }

        public string Prompt(string prompt, string defaultValue = null!)
        {
            // The default is shown in brackets only when it is non-empty, giving for example "Name
            // [setup]: ".
            if (!string.IsNullOrEmpty(defaultValue))
            {
                Console.Write($"{prompt} [{defaultValue}]: ");
            }
            else
            {
                Console.Write($"{prompt}: ");
            }

            var input = Console.ReadLine()?.Trim();
            
            // If no input and we have a default, use the default
            if (string.IsNullOrEmpty(input) && defaultValue != null)
            {
                return defaultValue!;
            }
            
            // With no default, a null read becomes an empty string, so the result is never null.
            return input ?? string.Empty;
        }

        public bool PromptYesNo(string prompt, bool defaultYes = true)
        {
            // The capital letter in the hint shows which answer an empty reply gives.
            var hint = defaultYes ? "[Y/n]" : "[y/N]";
            Console.Write($"{prompt} {hint}: ");
            
            var input = Console.ReadLine()?.Trim().ToLowerInvariant();
            
            if (string.IsNullOrEmpty(input))
            {
                return defaultYes;
            }
            
            // The reply has already been lowercased, so "Y" and "YES" count as yes; any other
            // non-empty text, including typos, counts as no.
            return input is "y" or "yes" or "t" or "tak";
        }

        public int PromptInt(string prompt, int defaultValue)
        {
            Console.Write($"{prompt} [{defaultValue}]: ");
            var input = Console.ReadLine()?.Trim();
            
            if (string.IsNullOrEmpty(input))
            {
                return defaultValue;
            }

            // Text that does not parse, such as "abc" or a value beyond int range, returns the
            // default rather than asking again.
            if (int.TryParse(input, out var value))
            {
                return value;
            }

            return defaultValue;
        }
    }
}
