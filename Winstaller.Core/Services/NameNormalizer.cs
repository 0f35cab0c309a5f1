using System.Text;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Turns a product name or version into a file-name-safe identifier, used for the output exe
    /// name, temp and log folder names and %appname%.
    /// </summary>
    public class NameNormalizer : INameNormalizer
    {
        /// <summary>
        /// Letters, digits, '.', '-' and '_' are kept; every other run of characters becomes one
        /// '-'; leading and trailing '-' and '.' are trimmed. Example: " My App! 2 " gives
        /// "My-App-2". An empty result gives "app".
        /// </summary>
        public static string Normalize(string name)
        {
            var sb = new StringBuilder();
            bool inRun = false;
            foreach (char c in (name ?? string.Empty).Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_')
                {
                    sb.Append(c);
                    inRun = false;
                }
                else if (!inRun)
                {
                    sb.Append('-');
                    inRun = true;
                }
            }

            string result = sb.ToString().Trim('-', '.');
            return result.Length == 0 ? "app" : result;
        }
    }
}
