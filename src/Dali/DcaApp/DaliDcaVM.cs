/*
 * Presents a set of project devices to the UI as one view model and acts as the progress and
 * message sink for work done on them. Each device is wrapped in a ChannelManager built with the
 * same context. Progress and status changes are raised through the base class. Messages, log
 * entries and all per-device access go through the first manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

using WpfColorPicker.Base;

using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;

using Dali.Localization;

namespace Dali.DcaApp
{
  //=========================================================================================//
  // M O D E L
  //=========================================================================================//
  #region MODEL
  //=========================================================================================//

  public class DaliDcaVM : ViewModelBase, IProgressIndicator, IMessageDisplay
  {
    private readonly Func<string> mGetTitle;
    private readonly IEnumerable<ChannelManager> mDevices;

    private int mWorkProgress;
    private string mStatusMessage;

    public DaliDcaVM(IEnumerable<Device> theDevices, ContextItem theContext, Func<string> theTitleFunc)
    {
      this.mGetTitle    = theTitleFunc; 
      // ToList builds the managers once, so every read of Devices returns the same instances that
      // Dispose later releases.
      this.mDevices     = theDevices.Select(device => new ChannelManager(device, theContext)).ToList();

      // The dictionary loader and the current UI culture are set before any text is looked up.
      LanguageContext.Instance.SetFactory(XmlLangDictionary.LoadDictionary).Culture = Thread.CurrentThread.CurrentUICulture;
    }

    public string Title
    {
      get { return this.mGetTitle(); }
    }

    public IEnumerable<ChannelManager> Devices
    {
      get { return this.mDevices; }
    }

    public ChannelManager ActiveDevice
    {
      // Always the first manager, so it throws when the device list is empty; the message and log
      // methods that use it throw too.
      get { return this.mDevices.ElementAt(0); }
    }

    public int WorkProgress
    {
      get { return this.mWorkProgress; }
      set
      {
        // Negative and unchanged values are ignored, and no notification is raised for them.
        if (value >= 0 && value != this.mWorkProgress)
        {
          this.mWorkProgress = value;
          this.NotifyPropertyChanged();
        }
      }
    }

    public string StatusMessage
    {
      get { return this.mStatusMessage; }
      set
      {
        if (value != this.mStatusMessage)
        {
          this.mStatusMessage = value;
          this.NotifyPropertyChanged(); 
        }
      }
    }

    public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
    {
      // Without a view, nothing is shown and None is returned.
      if(this.ActiveDevice.Context.View == null)
        return MessageBoxResult.None;

      return this.ActiveDevice.Context.View.ShowMessageBox(theMessage, theCaption, theButtons, theIcon);
    }

    public void LogMessage(string theMessage)
    {
      // Each entry gets a local-time stamp and ends with a newline, so the project notes grow by
      // one line per call.
      string lMsg = $"[{DateTime.Now}] {theMessage}\n";

      this.ActiveDevice.Context.ProjectNotes += lMsg;
    }

    public void ShowProgress(int theValue, string theMessage)
    {
      this.WorkProgress = theValue;

      // A null message keeps the previous status text, while an empty one clears it.
      if (theMessage != null)
      {
        this.StatusMessage = theMessage;
      }
    }

    public void ResetProgressIndicator()
    {
      this.WorkProgress = 0;
      this.StatusMessage = string.Empty;
    }

    public override void Dispose()
    {
      // The managers are disposed before the base clears its handlers.
      foreach (var lDevice in this.mDevices)
      {
        lDevice.Dispose();
      }

      base.Dispose();
    }
  }
  #endregion
}
