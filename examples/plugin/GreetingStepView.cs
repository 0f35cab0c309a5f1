/*
 * Sample plugin page that asks for a name. The constructor ties the page to its GreetingStep,
 * shows Next and Cancel, and builds a label and a text box in code. Next stores the name in the
 * shared context data and then advances.
 */
using System.Windows.Controls;
using Winstaller.Sdk;

namespace GreetingPlugin
{
    /// <summary>
    /// WPF page of the greeting step, built in code: one text box for the name.
    /// </summary>
    public class GreetingStepView : StepViewBase
    {
        private readonly GreetingStep _step;
        /// <summary>
        /// The box starts with DefaultName, so pressing Next straight away stores the default.
        /// </summary>
        private readonly TextBox _nameBox = new TextBox { Text = GreetingStep.DefaultName };

        public GreetingStepView(GreetingStep step)
        {
            _step = step;
            Step = step;
            Title = "Greeting";
            Header = "Who is installing?";
            IsNextVisible = true;
            IsNextEnabled = true;
            IsCancelVisible = true;
            IsCancelEnabled = true;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Your name:" });
            panel.Children.Add(_nameBox);
            Content = panel;
        }

        public override void OnNext()
        {
            string name = _nameBox.Text;
            // Blank or whitespace input falls back to DefaultName; other input is trimmed. The
            // value is stored before RaiseNext so later steps can read it.
            _step.Context.Data[GreetingStep.NameKey] = string.IsNullOrWhiteSpace(name) ? GreetingStep.DefaultName : name.Trim();
            _step.RaiseNext();
        }

        public override void OnCancel()
        {
            _step.RaiseCanceled();
        }
    }
}
