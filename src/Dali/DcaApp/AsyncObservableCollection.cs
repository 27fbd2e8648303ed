using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Dali.DcaApp
{
    /// <summary>
    /// An observable collection that may be filled from worker threads: it raises its change
    /// events on the application's dispatcher (the UI thread).
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs theArgs)
        {
            UIAction.DoInvoke(() => base.OnCollectionChanged(theArgs));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs theArgs)
        {
            UIAction.DoInvoke(() => base.OnPropertyChanged(theArgs));
        }
    }
}
