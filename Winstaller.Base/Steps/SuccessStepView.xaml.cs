/*
 * Shows the last screen of the wizard. When the view loads, it picks the install or uninstall
 * texts based on the step's context and hides every navigation button except Finish. Finish may
 * first launch the installed application through the step, and then always raises Next on the
 * step.
 */
using System.Windows.Controls;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk.Steps;

namespace Winstaller.Base.Steps;

/// <summary>
/// View for the SuccessStep step using SDK StepView.
/// </summary>
public partial class SuccessStepView : StepViewBase
{
    /// <summary>
    /// Supplies the context (uninstall flag, app name), the optional Content key, the launch path,
    /// and the launch and next actions.
    /// </summary>
    private readonly SuccessStep _step;

    public SuccessStepView(SuccessStep step)
    {
        InitializeComponent();
        _step = step;
        Step = step;
        // Texts and button states are applied in the Loaded handler, not in the constructor, so
        // they are set whenever the view raises Loaded.
        Loaded += SuccessStepView_Loaded;
    }

    private void SuccessStepView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_step.Context.IsUninstall)
        {
            Title = LocalizationManager.GetString("SuccessStep_UninstallTitle");
            Header = LocalizationManager.GetString("SuccessStep_UninstallHeader");

            HeaderTextBlock.Text = Header;

            // Prefer i18n key passed in step Content; fallback to default message
            if (!string.IsNullOrEmpty(_step.Content))
            {
                // Content is first tried as a localization key; if the lookup yields null it is
                // shown as literal text, so Content "Thanks!" with no such key displays "Thanks!".
                ContentTextBlock.Text = LocalizationManager.GetString(_step.Content) ?? _step.Content;
            }
            else
            {
                // The default uninstall message takes the application name as its format argument.
                ContentTextBlock.Text = LocalizationManager.GetString("SuccessStep_UninstallDescriptionDefault", _step.Context.AppName);
            }

            // On the uninstall path the launch option is always hidden.
            LaunchCheckBox.Visibility = System.Windows.Visibility.Collapsed;
        }
        else
        {
            Title = LocalizationManager.GetString("SuccessStep_Title");
            Header = LocalizationManager.GetString("SuccessStep_Header");

            HeaderTextBlock.Text = Header;

            // Prefer i18n key passed in step Content; fallback to default message
            if (!string.IsNullOrEmpty(_step.Content))
            {
                ContentTextBlock.Text = LocalizationManager.GetString(_step.Content) ?? _step.Content;
            }
            else
            {
                ContentTextBlock.Text = LocalizationManager.GetString("SuccessStep_DescriptionDefault", _step.Context.AppName);
            }

            // The launch checkbox appears only when the step has a launch path; OnFinish reads its
            // checked state.
            if (!string.IsNullOrEmpty(_step.LaunchPath))
            {
                LaunchCheckBox.Visibility = System.Windows.Visibility.Visible;
                LaunchCheckBox.Content = LocalizationManager.GetString("SuccessStep_LaunchApp", _step.Context.AppName);
            }
            else
            {
                LaunchCheckBox.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        // Hide Back, Cancel and Next buttons, only show Finish button
        // Enable Finish button
        IsBackVisible = false;
        IsCancelVisible = false;
        IsNextVisible = false;
        IsFinishVisible = true;
        IsFinishEnabled = true;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true launches, and only in install mode;
    /// Next is raised in every case after that.
    /// </summary>
    public override void OnFinish()
    {
        // Handle launching app if checked
        if (!_step.Context.IsUninstall && LaunchCheckBox.IsChecked == true)
        {
            _step.LaunchApplication();
        }

        _step.RaiseNext();
    }

    /// <summary>
    /// Raises Next without ever launching the application.
    /// </summary>
    public override void OnNext()
    {
        _step.RaiseNext();
    }

}
