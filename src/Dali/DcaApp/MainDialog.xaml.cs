/*
 * Hosts the plug-in's main screen: a header with the channel selector, a toolbar, a status and
 * progress footer, and a scroll viewer whose content is switched between lazily created
 * commissioning, scene, template and description editor views. On load it sizes itself to its
 * parent. It then runs a background task that waits for the device to initialise; when that task
 * completes, it fills the channel selector and shows the commissioning view. Import, export and
 * read-from-device each run as a ProgressTask on the DaliDcaVM data context and disable the
 * toolbar or the whole control until BackgroundWork_Completed enables them again. Every view gets
 * the active ChannelManager as its DataContext each time it is shown.
 */
namespace Dali.DcaApp
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Windows;
  using System.Windows.Controls;
  using System.Runtime.CompilerServices;

  using Dali.Localization;
  using Microsoft.Win32;
  using System.Xml;
  using System.Threading;
  using System.Windows.Media;
  using System.Windows.Threading;

  /// <summary>
  /// Provides graphical application UI.
  /// </summary>
  public partial class MainDialog : UserControl, INotifyPropertyChanged, IMessageDisplay
  {
    // Define views
    /// <summary>
    /// Member variable for storing a reference to the currently displayed content view.
    /// </summary>
    private FrameworkElement mContentView;

    /// <summary>
    /// Member variable for storing a reference to the Commissioning View.
    /// </summary>
    private FrameworkElement mCommissioningView;

    /// <summary>
    /// Member variable for storing a reference to the Description Editor View.
    /// </summary>
    private FrameworkElement mDescriptionEditorView;

    /// <summary>
    /// Member variable for storing a reference to the Scenes View.
    /// </summary>
    private FrameworkElement mScenesView;

    /// <summary>
    /// Member variable for storing a reference to the Templates View.
    /// </summary>
    private FrameworkElement mTemplatesView;

    /// <summary>
    /// Defines the available channel colors.
    /// </summary>
    private SolidColorBrush[] mChannelColors = new SolidColorBrush[]
      {
        new SolidColorBrush(Color.FromRgb( 31, 152,  51)), // #1f9833
        new SolidColorBrush(Color.FromRgb(  0, 136, 193))  // #0088c1
      };

    /// <summary>Minimum content height.</summary>
    private double mMinContentHeight;

    /// <summary>Height taken by other main window elements without content.</summary>
    private double mHeightOffset;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainDialog"/> class.
    /// </summary>
    public MainDialog()
      : base()
    {
      // Init Designer generated UI components.
      InitializeComponent();

      // Limit resizing.
      this.MinWidth  = 640;
      // 180 is only a starting floor; once actual sizes are known, the Loaded handler replaces it
      // with twice the summed height of the toolbar, header and footer.
      this.MinHeight = 180; // Reduced initial size, will be recalculated later

      // Register load event handler.
      this.Loaded += new RoutedEventHandler(MainDialog_Loaded);
    }

    /// <summary>
    /// IsVisibleChanged event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void MainDialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // When the control becomes visible again, the selector is set back to the device's
      // ActiveChannelIdx, which may have changed while it was hidden; the DataContext is cast to
      // DaliDcaVM without a check here.
      if (this.IsVisible == true)
      {
        var lActiveDevice = (this.DataContext as DaliDcaVM).ActiveDevice;
        if (lActiveDevice != null)
        {
          // Update UI to current selected channel
          this.channelSelector.SelectedIndex = lActiveDevice.ActiveChannelIdx;
        }
      }
    }
    
    /// <summary>
    /// Loaded event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void MainDialog_Loaded(object sender, RoutedEventArgs e)
    {
      // Setup runs only while no view has been shown yet; once the load completion assigns the
      // commissioning view, later Loaded events skip resizing, handler registration and loading.
      if (mContentView == null)
      {
        if (this.Parent != null)
        {
          this.Width          = (this.Parent as FrameworkElement).ActualWidth;
          this.Height         = (this.Parent as FrameworkElement).ActualHeight;
          // mHeightOffset is the vertical space not available to the content: actual height plus
          // top and bottom margins of toolbar, header and footer. Example: 30 + 25 + 35 with no
          // margins gives 90, so MinHeight becomes 180 and mMinContentHeight 90.
          mHeightOffset       = this.toolBar.ActualHeight + this.toolBar.Margin.Top + this.toolBar.Margin.Bottom +
                                this.mainHeader.ActualHeight + this.mainHeader.Margin.Top + this.mainHeader.Margin.Bottom +
                                this.mainFooter.ActualHeight + this.mainFooter.Margin.Top + this.mainFooter.Margin.Bottom;
          this.MinHeight      = 2 * mHeightOffset;
          mMinContentHeight   = mHeightOffset;
        }

        // hack for not allowing that the ScrollViewer content is dragged away
        this.toolBar.DragEnter     += new DragEventHandler(ToolBar_DragEnter);
        this.mainFooter.DragEnter  += new DragEventHandler(Footer_DragEnter);

        if (this.Parent != null)
        {
          (this.Parent as FrameworkElement).SizeChanged += new SizeChangedEventHandler(MainDialog_SizeChanged);
        }
        this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(MainDialog_IsVisibleChanged);

        // The loader starts after the size and visibility handlers are attached; it finishes
        // asynchronously, and the toolbar stays disabled until its completion handler runs.
        StartProjectLoader();
      }
    }

    /// <summary>
    /// Footer_DragEnter event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void Footer_DragEnter(object sender, DragEventArgs e)
    {
      // Dragging over the footer scrolls the content to its end and refuses the drop;
      // ToolBar_DragEnter does the same towards the top. Marking the event handled stops further
      // routing.
      if (this.contentView.ComputedVerticalScrollBarVisibility == Visibility.Visible)
      {
        this.contentView.ScrollToBottom();
      }
      e.Effects = DragDropEffects.None;
      e.Handled = true;
    }

    /// <summary>
    /// ToolBar_DragEnter event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void ToolBar_DragEnter(object sender, DragEventArgs e)
    {
      if (this.contentView.ComputedVerticalScrollBarVisibility == Visibility.Visible)
      {
        this.contentView.ScrollToTop();
      }
      e.Effects = DragDropEffects.None;
      e.Handled = true;
    }

    /// <summary>
    /// MainDialog_SizeChanged event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void MainDialog_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      // The width never goes below MinWidth: a parent 500 wide sets both this control and the
      // content view to 640, while a parent 900 wide sets both to 900.
      if (e.WidthChanged == true)
      {
        // Adjust width.
        if (e.NewSize.Width < this.MinWidth)
        {
          this.Width  = this.MinWidth;
        }
        else
        {
          this.Width  = e.NewSize.Width;
        }

        // Adjust child alignemt.
        if (mContentView != null)
        {
          mContentView.HorizontalAlignment = HorizontalAlignment.Stretch;

          // Adjust content width.
          mContentView.Width = e.NewSize.Width > this.MinWidth ? e.NewSize.Width : this.MinWidth;
        }
      }
      if (e.HeightChanged == true)
      {
        // Adjust height.
        if (e.NewSize.Height < this.MinHeight)
        {
          this.Height = this.MinHeight;
        }
        else
        {
          this.Height = e.NewSize.Height;
        }

        // Adjust child alignemt.
        if (mContentView != null)
        {
          // The content gets the new height minus the header, toolbar and footer space; example
          // with offset 90: a height of 600 gives 510. At or below mMinContentHeight it is pinned
          // to that minimum instead.
          mContentView.VerticalAlignment = VerticalAlignment.Stretch;

          // Adjust content height.
          mContentView.Height = e.NewSize.Height > mMinContentHeight ? e.NewSize.Height - mHeightOffset : mMinContentHeight;
        }
      }

      // Trigger update of all visual properties.
      if ((e.HeightChanged == true) || (e.WidthChanged == true))
      {
        // Trigger continous layout update of the active view.
        if (mContentView != null)
        {
          // UpdateLayout runs a synchronous measure and arrange. The Invoke of an empty delegate
          // at Render priority then blocks until queued work at that priority and above has run,
          // so the view repaints while the size is still being dragged.
          mContentView.UpdateLayout();
          mContentView.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        // Trigger continous layout update.
        this.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);

        // Handling the event stops it from routing further up the tree.
        e.Handled = true;
      }
    }
    /// <summary>
    /// No-op action used only as the target of the Render-priority Invoke calls above.
    /// </summary>
    private static Action EmptyDelegate = delegate() { };

    /// <summary>
    /// ShowHelp event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void MainDialog_ShowHelp(object sender, EventArgs e)
    {
      // Help is shown through the active device's context; nothing happens when the DataContext is
      // not a DaliDcaVM.
      DaliDcaVM lDataContext = this.DataContext as DaliDcaVM;
      if (lDataContext != null)
      {
        lDataContext.ActiveDevice.Context.ShowAppHelp();
      }
    }

    /// <summary>
    /// Starts project loader.
    /// </summary>
    private void StartProjectLoader()
    {
      // The DataContext serves both as the progress sink, cast to IProgressIndicator, and as the
      // worker argument, so the DoWork lambda reads ActiveDevice from it off the UI thread.
      ProgressTask lTask = new ProgressTask((IProgressIndicator)this.DataContext);
      lTask.DoWork += (worker, param) =>
        {
          ChannelManager lDevice = (param.Argument as DaliDcaVM).ActiveDevice;
          // Startup delay for device initialisation.
          if (lDevice != null)
          {
            // Polls InitialisationDone in 50 ms steps for at most 3000 ms, that is 60 polls;
            // loading then completes even if the device is not yet initialised, and with no active
            // device there is no wait at all.
            int lDelay = 3000;
            while ((lDevice.InitialisationDone == false) && (lDelay > 0))
            {
              Thread.Sleep(50);
              lDelay -= 50;
            }
          }
        };
      // Completion fills the channel selector, shows the commissioning view and enables the
      // toolbar again.
      lTask.RunWorkerCompleted += BackgroundWorker_LoadDataCompleted;
      lTask.RunWorkerAsync(this.DataContext);

      // Force read-only.
      this.toolBar.IsEnabled = false;
    }

    /// <summary>
    /// ChannelSelector_SelectionChanged event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    void ChannelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Update active channel index.
      (this.DataContext as DaliDcaVM).ActiveDevice.ActiveChannelIdx = (sender as ComboBox).SelectedIndex;

      // Update Description Editor if it is active.
      if (this.IsDescriptionEditorActive == true)
      {
        (this.mDescriptionEditorView as DescriptionEditorView).RefreshView();
      }
    }

    /// <summary>
    /// BackgroundWorker_LoadDataCompleted event handler.
    /// </summary>
    /// <param name="theWorker">The background worker instance.</param>
    /// <param name="theArguments">The event arguments.</param>
    private void BackgroundWorker_LoadDataCompleted(Object theWorker, RunWorkerCompletedEventArgs theArguments)
    {
      // Update channel selection box
      List<DeviceWrapper> lChannels = (this.DataContext as DaliDcaVM).ActiveDevice.DaliChannels;
      // Entries are added only while the selector is empty, so a repeated completion does not
      // duplicate them; with no channels the selector stays empty and no selection handler is
      // attached.
      if ((lChannels != null) && (lChannels.Count > 0) && (this.channelSelector.Items.Count == 0))
      {
        foreach (DeviceWrapper lChannel in lChannels)
        {
          // Label number and color both come from the item count before the add: the first channel
          // gets index 1 and mChannelColors[0], the second index 2 and mChannelColors[1]; with the
          // default text, "{0:s} {1:d}" yields e.g. "Channel 2". The color array holds two
          // brushes.
          this.channelSelector.Items.Add(
            new TextBlock()
            {
              Text = String.Format("{0:s} {1:d}", XmlLangDictionary.Get("CHANNEL_TEXT", "Channel"), this.channelSelector.Items.Count + 1),
              Background = mChannelColors[this.channelSelector.Items.Count],
              Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
              Width = this.channelSelector.Width
            });
        }
        // The index is set before the handler is attached, so this initial selection does not
        // write back to ActiveChannelIdx.
        this.channelSelector.SelectedIndex = 0;
        this.channelSelector.SelectionChanged += new SelectionChangedEventHandler(ChannelSelector_SelectionChanged);
      }

      // Default to Commissioning.
      this.ContentView = this.CommissioningView;

      // Allow for read-only operations.
      this.toolBar.IsEnabled = true;
    }

    /// <summary>
    /// ImportMenuItem_Click event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ImportMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // Import overwrites the active channel's configuration, so the file dialog opens only after
      // an explicit OK; Cancel leaves everything untouched.
      MessageBoxResult lResult = MessageBox.Show(
        Window.GetWindow(this),
        XmlLangDictionary.Get("MSGBOX_TEXT_IMPORT", "All configuration data will be overwritten!\nAre you sure?"),
        XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
        MessageBoxButton.OKCancel, MessageBoxImage.Warning);
      if (lResult == MessageBoxResult.OK)
      {
        // Ask for import file.
        OpenFileDialog lOpenDialog = new OpenFileDialog();
        lOpenDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
        lOpenDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
        lOpenDialog.FilterIndex = 1;
        Nullable<bool> lDialogResult = lOpenDialog.ShowDialog();
        // ShowDialog returns a nullable bool; only an explicit true with a non-empty file name
        // starts the import.
        if ((lDialogResult.HasValue == true) && (lDialogResult.Value == true) && !String.IsNullOrEmpty(lOpenDialog.FileName))
        {
          ProgressTask lTask = new ProgressTask((IProgressIndicator)this.DataContext);
          lTask.DoWork += (worker, param) =>
            {
              ChannelManager lDevice = (param.Argument as DaliDcaVM).ActiveDevice;
              XmlDocument lNewData = new XmlDocument();
              // A null XmlResolver keeps XmlDocument from resolving external resources, such as
              // DTDs or entities, that the file refers to.
              lNewData.XmlResolver = null;
              lNewData.Load(lOpenDialog.FileName);
              // A file with a different root element name is ignored without any message. A
              // matching root whose type attribute is missing or not "gc16" shows an error and
              // returns before the channel is touched.
              if ((lNewData.DocumentElement != null) && (lNewData.DocumentElement.Name == DeviceWrapper.XML_ROOTNAME))
              {
                XmlAttribute lType = lNewData.DocumentElement.Attributes["type"];
                if ((lType == null) || (lType.Value != "gc16"))
                {
                  // Wrong type, import aborted.
                  ((IProgressIndicator)worker).ShowMessageBox(
                    XmlLangDictionary.Get("MSGBOX_TEXT_INVALIDDEVICE", "The input file does not belong to the device type you are working with. Aborting import..."),
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);

                  return;
                }
                // Valid import.
                lDevice.ActiveChannel.Initialize(lNewData.DocumentElement, (IProgressIndicator)worker);
              }
            };
          // Import and export disable the whole control, not just the toolbar;
          // BackgroundWork_Completed enables both again.
          lTask.RunWorkerCompleted += BackgroundWork_Completed;
          lTask.RunWorkerAsync(this.DataContext);

          // Force read-only.
          this.IsEnabled = false;
        }
      }
    }

    /// <summary>
    /// ExportMenuItem_Click event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // Ask for export file.
      SaveFileDialog lSaveDialog = new SaveFileDialog();
      lSaveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
      lSaveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
      lSaveDialog.FilterIndex = 1;
      Nullable<bool> lDialogResult = lSaveDialog.ShowDialog();
      if ((lDialogResult.HasValue == true) && (lDialogResult.Value == true) && !String.IsNullOrEmpty(lSaveDialog.FileName))
      {
        ProgressTask lTask = new ProgressTask((IProgressIndicator)this.DataContext);
        lTask.DoWork += (worker, param) =>
          {
            ChannelManager lDevice = (param.Argument as DaliDcaVM).ActiveDevice;
            // Only the active channel, the one chosen in the selector, is serialized and saved to
            // the chosen path.
            XmlDocument lData = lDevice.ActiveChannel.Serialize();
            lData.Save(lSaveDialog.FileName);
          };
        lTask.RunWorkerCompleted += BackgroundWork_Completed;
        lTask.RunWorkerAsync(this.DataContext);

        // Force read-only.
        this.IsEnabled = false;
      }
    }

    /// <summary>
    /// ToolStripButtonSync_Click event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ToolStripButtonSync_Click(object sender, RoutedEventArgs e)
    {
      // Reading from the device also replaces the existing configuration, so it too needs an
      // explicit OK.
      MessageBoxResult lResult = MessageBox.Show(
        Window.GetWindow(this),
        XmlLangDictionary.Get("MSGBOX_TEXT_UPLOAD", "Reading all data from device.\nExisting configuration will be overwritten.\nAre you sure?"),
        XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
        MessageBoxButton.OKCancel, MessageBoxImage.Warning);
      if (lResult == MessageBoxResult.OK)
      {
        ProgressTask lTask = new ProgressTask((IProgressIndicator)this.DataContext);
        lTask.DoWork += (worker, param) =>
          {
            DaliDcaVM lDataContext    = param.Argument as DaliDcaVM;
            ChannelManager lDevice    = lDataContext.ActiveDevice;
            if (lDevice != null)
            {
              // Upload receives the whole view model; with no active device the task completes
              // without reading anything.
              lDevice.Upload(lDataContext);
            }
          };
        // Unlike import and export, only the toolbar is disabled while reading, so the current
        // view stays usable.
        lTask.RunWorkerCompleted += BackgroundWork_Completed;
        lTask.RunWorkerAsync(this.DataContext);

        // Force read-only.
        this.toolBar.IsEnabled = false;
      }
    }

    /// <summary>
    /// Handles the "Edit Descriptions" menu entry click.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Additional event information.</param>
    private void EditDescriptionsMenuItem_Click(object sender, EventArgs e)
    {
      // The description editor has no toolbar button and is reached only through this menu entry.
      this.ContentView = this.DescriptionEditorView;
    }

    /// <summary>
    /// BackgroundWork_Completed event handler.
    /// </summary>
    /// <param name="theWorker">The background worker instance.</param>
    /// <param name="theArguments">The event arguments.</param>
    private void BackgroundWork_Completed(Object theWorker, RunWorkerCompletedEventArgs theArguments)
    {
      // Shared completion for import, export and read; it sets both flags because import and
      // export disable the whole control while read disables only the toolbar.
      this.IsEnabled           = true;
      this.toolBar.IsEnabled   = true;
    }

    /// <summary>
    /// Is the commissioning view active.
    /// </summary>
    public Boolean IsCommissionActive
    {
      // These checks compare the shown view with the cached instances and give false before any
      // view is shown; the ContentView setter raises change notifications for all four.
      get { return (mContentView != null) && (mContentView == mCommissioningView); }
    }

    /// <summary>
    /// Is the Description Editor View active.
    /// </summary>
    public Boolean IsDescriptionEditorActive
    {
      get { return (mDescriptionEditorView != null) && (mContentView == mDescriptionEditorView); }
    }

    /// <summary>
    /// Is the Scene View active.
    /// </summary>
    public Boolean IsSceneActive
    {
      get { return (mContentView != null) && (mContentView == mScenesView); }
    }

    /// <summary>
    /// Is the template view active.
    /// </summary>
    public Boolean IsTemplateActive
    {
      get { return (mContentView != null) && (mContentView == mTemplatesView); }
    }

    /// <summary>
    /// Scene list panel visibility.
    /// </summary>
    public Visibility SceneSelectorVisibility
    {
      // Both selector visibilities are constant and raise no change notification.
      get { return Visibility.Visible; }
    }

    /// <summary>
    /// Template visibility.
    /// </summary>
    public Visibility TemplateSelectorVisibility
    {
      get { return Visibility.Visible; }
    }

    /// <summary>
    /// Gets or sets the content view of the main dialog.
    /// </summary>
    public FrameworkElement ContentView 
    {
      get { return mContentView; }
      set
      {
        // The previous view is collapsed and detached before the new one is attached, so the
        // scroll viewer holds only one view at a time.
        if (mContentView != null)
        {
          // Remove from UI.
          mContentView.Visibility = Visibility.Collapsed;
          this.contentView.Content = null;
        }

        // Update member variable.
        mContentView  = value;
        // The DataContext is reset to the current ActiveDevice on every switch, so a view shown
        // again sees the device as it is now.
        mContentView.DataContext = (this.DataContext as DaliDcaVM).ActiveDevice;

        // Put into UI.
        if (mContentView != null)
        {
          // Put into UI and set as child.
          this.contentView.Content = mContentView;

          // Initial diensions adjust.
          mContentView.MinHeight = mMinContentHeight;
          // The minimum height is mMinContentHeight from Loaded, and stretching fills the viewport
          // until SizeChanged sets explicit sizes; the scenes view also calls RebuildEcgTree every
          // time it is shown, not only the first time.
          mContentView.HorizontalAlignment = HorizontalAlignment.Stretch;
          mContentView.VerticalAlignment   = VerticalAlignment.Stretch;

          // Special handling.
          if (mContentView == mScenesView)
          {
            (mScenesView as ScenesView).RebuildEcgTree();
          }

          // Make visible.
          mContentView.Visibility = Visibility.Visible;
        }

        // Update button visibility.
        NotifyPropertyChanged("IsSceneActive");
        // All four are raised because a switch turns one state false and another true at once.
        NotifyPropertyChanged("IsCommissionActive");
        NotifyPropertyChanged("IsTemplateActive");
        NotifyPropertyChanged("IsDescriptionEditorActive");
      }
    }

    /// <summary>
    /// Gets the Commissioning View.
    /// </summary>
    public FrameworkElement CommissioningView 
    {
      get 
      {
        // Views are created on first request and then cached, so switching back reuses the same
        // instance with its state; the Is...Active checks rely on these cached references.
        if (mCommissioningView == null)
        {
          mCommissioningView = new CommissioningView();
        }
        return mCommissioningView;
      }
    }

    /// <summary>
    /// Gets the Scenes View.
    /// </summary>
    public FrameworkElement ScenesView
    {
      get
      {
        if (mScenesView == null)
        {
          mScenesView = new ScenesView();
        }
        return mScenesView;
      }
    }

    /// <summary>
    /// Gets the Templates View.
    /// </summary>
    public FrameworkElement TemplatesView
    {
      get
      {
        if (mTemplatesView == null)
        {
          mTemplatesView = new TemplatesView();
        }
        return mTemplatesView;
      }
    }

    /// <summary>
    /// Gets the Description Editor View.
    /// </summary>
    public FrameworkElement DescriptionEditorView
    {
      get
      {
        if (mDescriptionEditorView == null)
        {
          mDescriptionEditorView = new DescriptionEditorView();
        }
        return mDescriptionEditorView;
      }
    }

    /// <summary>
    /// Displays a message box if the operating system is in interactive mode.
    /// </summary>
    /// <param name="theMessage">Message text.</param>
    /// <param name="theCaption">Message title.</param>
    /// <param name="theButtons">Message box button definition.</param>
    /// <param name="theIcon">Message box icon definition.</param>
    /// <returns>Result of message box.</returns>
    public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
    {
      // On a thread other than the UI thread, the call is marshalled synchronously to the
      // dispatcher and this method runs again there, so the caller still gets the user's choice.
      if (!this.Dispatcher.CheckAccess())
      {
        return this.Dispatcher.Invoke(() => this.ShowMessageBox(theMessage, theCaption, theButtons, theIcon));
      }
      else
      {
        Window lOwner = null;
        // Any failure while finding the owner window is swallowed; without an owner the box is
        // shown unparented, and a null caption becomes an empty string.
        try
        {
          lOwner = Window.GetWindow(this);
        }
        catch { }

        if (lOwner == null)
        {
          return MessageBox.Show(theMessage, theCaption == null ? String.Empty : theCaption, theButtons, theIcon);
        }
        else
        {
          return MessageBox.Show(lOwner, theMessage, theCaption == null ? String.Empty : theCaption, theButtons, theIcon);
        }
      }
    }

    /// <summary>
    /// ToolStripButtonCommissioning_Click event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ToolStripButtonCommissioning_Click(object sender, EventArgs e)
    {
      this.ContentView = this.CommissioningView;
    }

    /// <summary>
    /// ToolStripButtonScenesClick event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ToolStripButtonScenes_Click(object sender, EventArgs e)
    {
      this.ContentView = this.ScenesView;
    }

    /// <summary>
    /// ToolStripButtonEffects_Click event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ToolStripButtonEffects_Click(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// ToolStripButtonTemplates_Click event handler.
    /// </summary>
    /// <param name="sender">The event originator object.</param>
    /// <param name="e">The event arguments.</param>
    private void ToolStripButtonTemplates_Click(object sender, EventArgs e)
    {
      this.ContentView = this.TemplatesView;
    }

    #region INotifyPropertyChanged 

    /// <summary>
    /// A property of this class has been changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// An property of this class changed.
    /// Report to whom ever it may concern.
    /// </summary>
    /// <param name="thePropertyName">The property name of the changed element.</param>
    protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
    {
      // Notification is skipped when there are no subscribers or the name is empty;
      // CallerMemberName supplies the name when called from a property.
      if ((PropertyChanged != null) && !String.IsNullOrEmpty(thePropertyName))
      {
        PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
      }
    }
    
    /// <summary>
    /// The free up Method
    /// </summary>
    public virtual void Dispose()
    {
      // Release event handler references.
      this.PropertyChanged = null;
    }
    #endregion

    private void toolStripButtonAbout_Click(object sender, RoutedEventArgs e)
    {
      // ShowDialog blocks until the About window closes.
      About lAbout = new About();
      lAbout.ShowDialog();
    }
  }
}
