using System.ComponentModel;
using System.Windows;
using Dali.Localization;

namespace Dali.DcaApp
{
    /// <summary>
    /// A background worker that reports into a progress indicator: the DoWork handlers cast their
    /// sender to IProgressIndicator, and a failure of the work is shown when it completes.
    /// </summary>
    public class ProgressTask : BackgroundWorker, IProgressIndicator
    {
        private readonly IProgressIndicator mIndicator;

        /// <param name="theIndicator">Indicator that gets progress and messages; may be null.</param>
        public ProgressTask(IProgressIndicator theIndicator)
        {
            mIndicator = theIndicator;
        }

        public void LogMessage(string theMessage)
        {
            mIndicator?.LogMessage(theMessage);
        }

        public void ShowProgress(int theValue, string theMessage = null)
        {
            mIndicator?.ShowProgress(theValue, theMessage);
        }

        public void ResetProgressIndicator()
        {
            mIndicator?.ResetProgressIndicator();
        }

        public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
        {
            return mIndicator?.ShowMessageBox(theMessage, theCaption, theButtons, theIcon) ?? MessageBoxResult.None;
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs theArgs)
        {
            if (theArgs.Error != null)
            {
                ShowMessageBox(theArgs.Error.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            base.OnRunWorkerCompleted(theArgs);
        }
    }
}
