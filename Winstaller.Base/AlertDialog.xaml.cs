/*
 * Shows a themed modal alert in place of the system message box and returns a MessageBoxResult.
 * The static Show builds an AlertDialog on the application dispatcher, picks an owner window and
 * runs it modally; with no WPF Application it falls back to System.Windows.MessageBox. The
 * constructor fills in the text, then SetupIcon and SetupButtons lay out the three fixed buttons
 * for the requested MessageBoxButton set. Each click handler stores a result in _result, which
 * Show reads once ShowDialog returns. The primary and secondary handlers tell Yes/No apart from
 * OK/Cancel by the button caption, so captions and results must stay in step.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Winstaller.Core.Services;

namespace Winstaller.Base
{
    /// <summary>
    /// Interaction logic for AlertDialog.xaml
    /// </summary>
    public partial class AlertDialog : Window
    {
        /// <summary>
        /// Starts as MessageBoxResult.None. Closing the window through its frame runs no click
        /// handler, so Show then returns None.
        /// </summary>
        private MessageBoxResult _result;

        /// <summary>
        /// InitializeComponent has to run first, because TitleTextBlock, MessageTextBlock, IconPath
        /// and the buttons are only set by it.
        /// </summary>
        public AlertDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();
            Title = title;
            TitleTextBlock.Text = title;
            MessageTextBlock.Text = message;

            SetupIcon(icon);
            SetupButtons(buttons);
        }

        /// <summary>
        /// Hand, Stop and Asterisk share values with Error and Information, and Exclamation shares
        /// one with Warning, so those aliases land in the same cases. A failing sound is swallowed
        /// by the empty catch. FindResource throws when a key is missing; only the AccentBrush
        /// lookup is caught, falling back to a fixed blue, so a missing geometry key throws out of
        /// the constructor. MessageBoxImage.None, and any value that matches no case, collapses the
        /// icon.
        /// </summary>
        private void SetupIcon(MessageBoxImage icon)
        {
            switch (icon)
            {
                case MessageBoxImage.Error:
                    try { System.Media.SystemSounds.Hand.Play(); } catch { }
                    IconPath.Data = (Geometry)FindResource("IconErrorGeometry");
                    IconPath.Fill = new SolidColorBrush(Color.FromRgb(232, 17, 35));
                    IconPath.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Warning:
                    try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                    IconPath.Data = (Geometry)FindResource("IconWarningGeometry");
                    IconPath.Fill = new SolidColorBrush(Color.FromRgb(247, 99, 12));
                    IconPath.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Information:
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    IconPath.Data = (Geometry)FindResource("IconInfoGeometry");
                    try
                    {
                        IconPath.Fill = (Brush)FindResource("AccentBrush");
                    }
                    catch
                    {
                        IconPath.Fill = new SolidColorBrush(Color.FromRgb(0, 103, 192));
                    }
                    IconPath.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Question:
                    try { System.Media.SystemSounds.Question.Play(); } catch { }
                    IconPath.Data = (Geometry)FindResource("IconQuestionGeometry");
                    try
                    {
                        IconPath.Fill = (Brush)FindResource("AccentBrush");
                    }
                    catch
                    {
                        IconPath.Fill = new SolidColorBrush(Color.FromRgb(0, 103, 192));
                    }
                    IconPath.Visibility = Visibility.Visible;
                    break;
                default:
                    IconPath.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// The ?? fallbacks apply only when GetString returns null, not when it returns an empty
        /// string. IsDefault lets Enter click that button, and IsCancel lets Esc click it. With OK
        /// alone, the single button carries both flags, so Esc also yields OK. In YesNoCancel only
        /// the tertiary button is the cancel button. The cancelling button, secondary or tertiary,
        /// gets PrimaryButton; the other visible buttons get SecondaryButton. A MessageBoxButton
        /// value outside the four cases leaves the buttons as the XAML defines them.
        /// </summary>
        private void SetupButtons(MessageBoxButton buttons)
        {
            string okText = LocalizationManager.GetString("Button_OK") ?? "OK";
            string cancelText = LocalizationManager.GetString("Button_Cancel") ?? "Cancel";
            string yesText = LocalizationManager.GetString("Button_Yes") ?? "Yes";
            string noText = LocalizationManager.GetString("Button_No") ?? "No";

            var primaryStyle = (Style)FindResource("PrimaryButton");
            var secondaryStyle = (Style)FindResource("SecondaryButton");

            switch (buttons)
            {
                case MessageBoxButton.OK:
                    ButtonPrimary.Content = okText;
                    ButtonPrimary.Style = secondaryStyle;
                    ButtonPrimary.IsDefault = true;
                    ButtonPrimary.IsCancel = true;
                    ButtonPrimary.Visibility = Visibility.Visible;
                    ButtonSecondary.Visibility = Visibility.Collapsed;
                    ButtonTertiary.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                    ButtonPrimary.Content = okText;
                    ButtonPrimary.Style = secondaryStyle;
                    ButtonPrimary.IsDefault = true;
                    ButtonPrimary.Visibility = Visibility.Visible;

                    ButtonSecondary.Content = cancelText;
                    ButtonSecondary.Style = primaryStyle;
                    ButtonSecondary.IsCancel = true;
                    ButtonSecondary.Visibility = Visibility.Visible;
                    ButtonTertiary.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNo:
                    ButtonPrimary.Content = yesText;
                    ButtonPrimary.Style = secondaryStyle;
                    ButtonPrimary.IsDefault = true;
                    ButtonPrimary.Visibility = Visibility.Visible;

                    ButtonSecondary.Content = noText;
                    ButtonSecondary.Style = primaryStyle;
                    ButtonSecondary.IsCancel = true;
                    ButtonSecondary.Visibility = Visibility.Visible;
                    ButtonTertiary.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNoCancel:
                    ButtonPrimary.Content = yesText;
                    ButtonPrimary.Style = secondaryStyle;
                    ButtonPrimary.IsDefault = true;
                    ButtonPrimary.Visibility = Visibility.Visible;

                    ButtonSecondary.Content = noText;
                    ButtonSecondary.Style = secondaryStyle;
                    ButtonSecondary.Visibility = Visibility.Visible;

                    ButtonTertiary.Content = cancelText;
                    ButtonTertiary.Style = primaryStyle;
                    ButtonTertiary.IsCancel = true;
                    ButtonTertiary.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// The result is inferred from the caption. For example, with YesNo and a localized Yes
        /// text of "Ja", the content "Ja" matches yesMarker and gives Yes. With OK or OKCancel the
        /// caption is the OK text, which matches neither marker and gives OK. The extra literal
        /// "Yes" comparison also catches an unlocalized caption.
        /// </summary>
        private void ButtonPrimary_Click(object sender, RoutedEventArgs e)
        {
            string content = ButtonPrimary.Content.ToString();
            string yesMarker = LocalizationManager.GetString("Button_Yes") ?? "Yes";

            if (string.Equals(content, yesMarker, StringComparison.OrdinalIgnoreCase) || string.Equals(content, "Yes", StringComparison.OrdinalIgnoreCase))
            {
                _result = MessageBoxResult.Yes;
            }
            else
            {
                _result = MessageBoxResult.OK;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Mirrors the primary handler. The caption matches the No text in YesNo and YesNoCancel
        /// and gives No; in OKCancel it is the Cancel text and gives Cancel. DialogResult is false
        /// in both cases.
        /// </summary>
        private void ButtonSecondary_Click(object sender, RoutedEventArgs e)
        {
            string content = ButtonSecondary.Content.ToString();
            string noMarker = LocalizationManager.GetString("Button_No") ?? "No";
            
            if (string.Equals(content, noMarker, StringComparison.OrdinalIgnoreCase) || string.Equals(content, "No", StringComparison.OrdinalIgnoreCase))
            {
                _result = MessageBoxResult.No;
            }
            else
            {
                _result = MessageBoxResult.Cancel;
            }

            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This button is shown only for YesNoCancel, so it always means Cancel.
        /// </summary>
        private void ButtonTertiary_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Cancel;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the delegate synchronously on the UI thread, so this can be
        /// called from a background thread and result is set before it returns.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            MessageBoxResult result = MessageBoxResult.None;

            if (System.Windows.Application.Current != null)
            {
                // Owner choice: the explicit owner, else the currently active window, else
                // MainWindow. The new dialog is not yet shown, so it cannot be the active window.
                // Because ?? only skips null, an explicit owner that is hidden does not fall
                // through to the other candidates; it just makes the dialog centre on the screen.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialog = new AlertDialog(message, title, buttons, icon);

                    // Robust owner detection
                    var ownerWindow = owner
                        ?? System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current.MainWindow;

                    if (ownerWindow != null && ownerWindow.IsVisible)
                    {
                        dialog.Owner = ownerWindow;
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }

                    dialog.ShowDialog();
                    // ShowDialog blocks until one of the click handlers or the window frame closes
                    // the dialog, so _result is final at this point.
                    result = dialog._result;
                });
            }
            else
            {
                // Without a WPF Application there is no dispatcher or resources, so the system
                // message box is used with the same arguments and the owner is ignored.
                result = System.Windows.MessageBox.Show(message, title, buttons, icon);
            }
            return result;
        }

        /// <summary>
        /// Passes a null owner, so the owner is picked automatically as above.
        /// </summary>
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return Show(null, message, title, buttons, icon);
        }
    }
}
