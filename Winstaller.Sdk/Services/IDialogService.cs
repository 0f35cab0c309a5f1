namespace Winstaller.Sdk.Services
{
    public enum DialogResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public enum DialogButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum DialogIcon
    {
        None,
        Info,
        Warning,
        Error,
        Question
    }

    /// <summary>
    /// Messages and questions a step puts to the user, on whatever screen the installer has.
    /// </summary>
    public interface IDialogService
    {
        DialogResult Show(string message, string title, DialogButton buttons = DialogButton.OK, DialogIcon icon = DialogIcon.None);
        bool ShowRetry(string message, string title);
    }
}
