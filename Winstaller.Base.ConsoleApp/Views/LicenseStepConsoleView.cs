/*
 * Console licence step. Outside silent mode it prints the licence text as it is stored and asks
 * for acceptance, defaulting to No. A silent run accepts. The answer is saved in the context data,
 * and a refusal prints a warning and cancels the step.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Prints the licence text and asks for acceptance (default No). A silent run accepts.
    /// </summary>
    public class LicenseStepConsoleView : ConsoleStepViewBase<LicenseStep>
    {
        protected override Task RunAsync(LicenseStep step, IConsoleContext context)
        {
            bool accepted = true;
            if (!step.Context.IsSilent)
            {
                context.WriteLine();
                context.WriteLine(LocalizationManager.GetString("LicenseStep_Title"), ConsoleColor.Cyan);
                context.WriteLine(ReadLicense(step));
                context.WriteLine();
                accepted = context.PromptYesNo(LocalizationManager.GetString("LicenseStep_AcceptTerms"), false);
            }

            // Saved as "true" or "false" before branching, so a refusal is recorded as well.
            step.Context.Data["License.Accepted"] = accepted.ToString().ToLowerInvariant();
            if (accepted)
            {
                step.RaiseNext();
            }
            else
            {
                context.WriteWarning(LocalizationManager.GetString("LicenseStep_MustAcceptText"));
                step.RaiseCanceled();
            }

            return Task.CompletedTask;
        }

        /// <summary>The text as stored (RTF is not converted); empty when there is none.</summary>
        private static string ReadLicense(LicenseStep step)
        {
            try
            {
                // The stream is disposed after reading. A null stream yields empty text, and the
                // user is still asked.
                using (var stream = step.GetLicenseStream())
                {
                    if (stream == null)
                    {
                        return string.Empty;
                    }

                    // Bytes are decoded as UTF-8.
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors are logged as warnings, and the step still continues with empty
                // text.
                step.Context.GetService<ILogger>()?.Warning($"Failed to load license resource: {ex.Message}");
                return string.Empty;
            }
        }
    }
}
