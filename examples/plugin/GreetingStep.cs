using System.Threading.Tasks;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace GreetingPlugin
{
    /// <summary>
    /// An interactive plugin step: asks the user's name and keeps it in Context.Data for later steps.
    /// The console view is named by type: Mono has no WPF, so listing this assembly's types by name
    /// fails on the WPF view; the WPF view is named by type name so reading the attribute does not
    /// load it.
    /// </summary>
    [Step("greeting")]
    [ConsoleView(typeof(GreetingStepConsoleView))]
    [WindowsView("GreetingStepView")]
    public class GreetingStep : StepBase
    {
        public const string NameKey = "Greeting.Name";
        public const string DefaultName = "friend";
    }

    /// <summary>
    /// Console page of the greeting step; silent runs take the default name.
    /// </summary>
    public class GreetingStepConsoleView : IConsoleStepView
    {
        public Task ExecuteAsync(IStep step, IConsoleContext context)
        {
            string name = step.Context.IsSilent
                ? GreetingStep.DefaultName
                : context.Prompt("Who is installing?", GreetingStep.DefaultName);
            step.Context.Data[GreetingStep.NameKey] = string.IsNullOrWhiteSpace(name) ? GreetingStep.DefaultName : name.Trim();
            ((StepBase)step).RaiseNext();
            return Task.CompletedTask;
        }
    }
}
