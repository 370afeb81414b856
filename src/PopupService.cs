/*
 * Shows a modal message box by passing every argument straight to the WPF MessageBox, so it can
 * stand behind IPopupService.
 */
using System.Windows;

namespace InstallHypervisor
{
    public class PopupService : IPopupService
    {
        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
        }
    }
}
