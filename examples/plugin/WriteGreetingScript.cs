using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Sdk;

namespace GreetingPlugin
{
    /// <summary>
    /// A plugin script: writes greeting-note.txt with the name from the greeting step into the
    /// installation folder.
    /// </summary>
    [Step("write-greeting")]
    public class WriteGreetingScript : IScript
    {
        public Task RunAsync(IInstallerContext context, CancellationToken cancellationToken)
        {
            context.Data.TryGetValue(GreetingStep.NameKey, out var name);
            Directory.CreateDirectory(context.InstallationPath);
            File.WriteAllText(Path.Combine(context.InstallationPath, "greeting-note.txt"), $"Hello, {name ?? GreetingStep.DefaultName}!\n");
            return Task.CompletedTask;
        }
    }
}
