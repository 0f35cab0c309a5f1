/*
 * A modal retry prompt that shows a message with Retry and Cancel buttons, localized with English
 * fallbacks, plays the system exclamation sound, and reports the choice through DialogResult: true
 * for Retry, false for Cancel.
 */
using System;
using System.Windows;
using Winstaller.Core.Services;

namespace Winstaller.Base
{
    public partial class RetryDialog : Window
    {
        public RetryDialog(Window? owner, string message, string? title)
        {
            InitializeComponent();
            Owner = owner;
            MessageTextBlock.Text = message;

            RetryButton.Content = LocalizationManager.GetString("Button_Retry") ?? "Retry";
            CancelButton.Content = LocalizationManager.GetString("Button_Cancel") ?? "Cancel";

            // An empty title is treated like null and falls back to the localized default.
            if (!string.IsNullOrEmpty(title))
            {
                Title = title;
            }
            else
            {
                Title = LocalizationManager.GetString("RetryDialog_Title") ?? "Action Required";
            }

            // Play alert sound
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this value. In WPF, DialogResult can only be set on a window
            // opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
