using System;
using System.Windows;
using System.Windows.Threading;

namespace Dali.DcaApp
{
    /// <summary>
    /// Runs actions on the UI thread.
    /// </summary>
    public static class UIAction
    {
        /// <summary>
        /// Runs the action synchronously on the UI thread: directly when there is no dispatcher or
        /// when already on it, else through the dispatcher.
        /// </summary>
        public static void DoInvoke(Action theAction)
        {
            Dispatcher lDispatcher = Application.Current?.Dispatcher;
            if (lDispatcher == null || lDispatcher.CheckAccess())
            {
                theAction();
            }
            else
            {
                lDispatcher.Invoke(theAction);
            }
        }
    }
}
