using System.Linq;
using System.Windows;

namespace Dali.DcaApp
{
    // Interfaces to make calls from a Model class to a UI indicators
    public interface IMessageDisplay
    {
        MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null,
            MessageBoxButton theButtons = MessageBoxButton.OK,
            MessageBoxImage theIcon = MessageBoxImage.None);
    }

    public interface IProgressIndicator : IMessageDisplay
    {
        void LogMessage(string theMessage);
        void ShowProgress(int theValue, string theMessage = null);
        void ResetProgressIndicator();
    }
}
