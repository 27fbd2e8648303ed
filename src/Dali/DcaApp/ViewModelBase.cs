/*
 * Base view models that raise property change notifications on the UI thread. ViewModelBase takes
 * the application dispatcher when constructed and either raises PropertyChanged directly or queues
 * it on that dispatcher. CommonViewModel adds a display name and a loaded flag that OnLoaded and
 * OnUnloaded toggle.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Windows;

namespace Dali.DcaApp
{
  public class CommonViewModel : ViewModelBase
  {
    private bool mIsLoaded = false;

    public string DisplayName
    {
      get;
      internal set;
    }

    public virtual void OnLoaded()
    {
      if (!mIsLoaded)
      {
        mIsLoaded = true;
      }
    }

    public virtual void OnUnloaded()
    {
      if (mIsLoaded)
      {
        mIsLoaded = false;
      }
    }
  }

  public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Read at construction, so Application.Current must exist by then.
    /// </summary>
    private System.Windows.Threading.Dispatcher mDispatcher = System.Windows.Application.Current.Dispatcher;

    protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
    {
      if (PropertyChanged != null)
      {
        // Empty property names are never raised.
        if (!string.IsNullOrEmpty(thePropertyName))
        {
          if (mDispatcher == null || mDispatcher.CheckAccess())
          {
            PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
          }
          else
          {
            // Off the UI thread the event is queued asynchronously, so handlers may run after the
            // setter returns.
            mDispatcher.BeginInvoke(PropertyChanged, this, new PropertyChangedEventArgs(thePropertyName));
          }
        }
      }
    }

    protected void NotifyPropertyChanged<T>(Expression<Func<T>> theProperty)
    {
      // The lambda body must be a member access such as () => Name; anything else throws
      // InvalidCastException.
      NotifyPropertyChanged(((MemberExpression)theProperty.Body).Member.Name);
    }

    public virtual void Dispose()
    {
      // With the handlers cleared, later notifications raise nothing.
      this.PropertyChanged = null;
      this.mDispatcher = null;
    }
  }
}
