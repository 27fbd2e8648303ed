using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Dali.DcaApp
{
    /// <summary>
    /// An observable collection that may be filled from worker threads: it raises its change
    /// events on the thread that created it (the UI thread).
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext mContext = SynchronizationContext.Current;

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
            if (mContext == null || SynchronizationContext.Current == mContext)
            {
                theRaise();
            }
            else
            {
                mContext.Send(lState => theRaise(), null);
            }
        }
    }
}
