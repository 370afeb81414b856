using System.Windows;

namespace InstallHypervisor
{
    /// <summary>
    /// Asks the user a question in a message box.
    /// </summary>
    public interface IPopupService
    {
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult);
    }
}
