/*
 * The confirmation page shown before uninstalling. On load it fills the header and message and
 * shows only the Next and Cancel buttons, and each navigation override forwards to the matching
 * Raise method on ConfirmUninstallStep.
 */
using System.Windows;
using Winstaller.Core.Services;

namespace Winstaller.Base.Steps
{
    public partial class ConfirmStepView : StepViewBase
    {
        private readonly Winstaller.Core.Steps.ConfirmUninstallStep _step;

        public ConfirmStepView(Winstaller.Core.Steps.ConfirmUninstallStep step)
        {
            InitializeComponent();
            _step = step;
            Step = step;
            Loaded += ConfirmStepView_Loaded;
        }

        private void ConfirmStepView_Loaded(object sender, RoutedEventArgs e)
        {
            // The same localized string, formatted with the app name, is used for both the title
            // and the header.
            Title = LocalizationManager.GetString("ConfirmStep_Title", _step.Context.AppName);
            Header = LocalizationManager.GetString("ConfirmStep_Title", _step.Context.AppName);
            HeaderTextBlock.Text = Header;

            // Only null falls back to the default message, so an empty Message shows blank text.
            if (_step.Message != null)
            {
                MessageTextBlock.Text = _step.Message;
            }
            else
            {
                MessageTextBlock.Text = LocalizationManager.GetString("ConfirmStep_MessageDefault", _step.Context.AppName);
            }

            this.IsBackVisible = false;
            // Back is hidden and disabled, but OnBack still forwards if it is called.
            this.IsBackEnabled = false;
            this.IsNextVisible = true;
            this.IsNextEnabled = true;
            this.IsCancelVisible = true;
            this.IsCancelEnabled = true;
            this.IsFinishVisible = false;
        }

        public override void OnNext()
        {
            _step.RaiseNext();
        }

        public override void OnBack()
        {
            _step.RaiseBack();
        }

        public override void OnCancel()
        {
            // MainWindow reaches this only after the user confirms the cancel dialog.
            _step.RaiseCanceled();
        }
    }
}
