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
            Raise(() => base.OnCollectionChanged(theArgs));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs theArgs)
        {
            Raise(() => base.OnPropertyChanged(theArgs));
        }

        private void Raise(System.Action theRaise)
        {
            UIAction.DoInvoke(theRaise);
        }
    }
}
