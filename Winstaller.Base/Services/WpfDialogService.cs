/*
 * Shows the installer's message and retry dialogs from any thread by running them synchronously on
 * the application dispatcher, which blocks the caller until the user closes the dialog. Show
 * translates the shared dialog enums to the WPF message box types on the way in and turns the
 * result back on the way out. ShowRetry reduces the dialog's nullable result to a plain yes or no.
 */
using System.Windows;
using Winstaller.Sdk.Services;

namespace Winstaller.Base.Services
{
    /// <summary>
    /// IDialogService over AlertDialog and RetryDialog, shown on the UI thread and owned by the
    /// main window.
    /// </summary>
    public class WpfDialogService : IDialogService
    {
        public DialogResult Show(string message, string title, DialogButton buttons = DialogButton.OK, DialogIcon icon = DialogIcon.None)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var result = AlertDialog.Show(Application.Current.MainWindow, message, title, ToMessageBoxButton(buttons), ToMessageBoxImage(icon));
                switch (result)
                {
                    case MessageBoxResult.OK: return DialogResult.OK;
                    case MessageBoxResult.Cancel: return DialogResult.Cancel;
                    case MessageBoxResult.Yes: return DialogResult.Yes;
                    case MessageBoxResult.No: return DialogResult.No;
                    // Any other result, such as MessageBoxResult.None, becomes DialogResult.None.
                    default: return DialogResult.None;
                }
            });
        }

        public bool ShowRetry(string message, string title)
        {
            // ShowDialog returns bool?, so both false and null give false here.
            return Application.Current.Dispatcher.Invoke(() =>
                new RetryDialog(Application.Current.MainWindow, message, title).ShowDialog() == true);
        }

        private static MessageBoxButton ToMessageBoxButton(DialogButton buttons)
        {
            switch (buttons)
            {
                case DialogButton.OKCancel: return MessageBoxButton.OKCancel;
                case DialogButton.YesNo: return MessageBoxButton.YesNo;
                case DialogButton.YesNoCancel: return MessageBoxButton.YesNoCancel;
                // DialogButton.OK and any unmapped value fall back to a single OK button.
                default: return MessageBoxButton.OK;
            }
        }

        private static MessageBoxImage ToMessageBoxImage(DialogIcon icon)
        {
            switch (icon)
            {
                case DialogIcon.Info: return MessageBoxImage.Information;
                case DialogIcon.Warning: return MessageBoxImage.Warning;
                case DialogIcon.Error: return MessageBoxImage.Error;
                case DialogIcon.Question: return MessageBoxImage.Question;
                // DialogIcon.None and unmapped values show no icon.
                default: return MessageBoxImage.None;
            }
        }
    }
}
