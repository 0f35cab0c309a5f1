using System;
using System.Reflection;

namespace Winstaller.Core.Services
{
    /// <summary>The message a step view shows for a failed install or uninstall.</summary>
    public static class StepErrorFormatter
    {
        public static string Format(Exception ex, string localizationKey, string fallbackText)
        {
            while (ex.InnerException != null && (ex is AggregateException || ex is TargetInvocationException))
            {
                ex = ex is AggregateException aggregate ? aggregate.Flatten().InnerExceptions[0] : ex.InnerException;
            }

            string? text = LocalizationManager.GetString(localizationKey, ex.Message);
            if (string.IsNullOrEmpty(text) || text == localizationKey)
            {
                text = fallbackText;
            }

            // The reason is what the retry prompt is for, so a text without it gets it appended.
            return text!.Contains(ex.Message) ? text! : text + " " + ex.Message;
        }
    }
}
