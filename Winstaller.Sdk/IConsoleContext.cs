/*
 * Declares the console input and output that console step views use: plain and colored writes,
 * styled writers for success, warning, error and muted text, raw line reads, and prompts that take
 * a default value.
 */
using System;

namespace Winstaller.Sdk
{
    /// <summary>
    /// Console input and output for console step views.
    /// </summary>
    public interface IConsoleContext
    {
        bool IsOutputRedirected { get; }
        void Write(string text);
        void Write(string text, ConsoleColor color);
        /// <summary>
        /// The default is null, marked with !, so a call with no argument compiles in a nullable
        /// context; implementations then receive null.
        /// </summary>
        void WriteLine(string text = null!);
        void WriteLine(string text, ConsoleColor color);
        void WriteSuccess(string text);
        void WriteWarning(string text);
        void WriteError(string text);
        void WriteMuted(string text);
        string ReadLine();
        string Prompt(string prompt, string defaultValue = null!);
        bool PromptYesNo(string prompt, bool defaultYes = true);
        int PromptInt(string prompt, int defaultValue);
    }
}
