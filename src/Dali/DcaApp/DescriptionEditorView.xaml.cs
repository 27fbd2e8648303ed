/*
 * Lets the user edit, clear, import and export the descriptions of a channel's groups or ECGs in a
 * data grid. FillEditableItems copies the chosen list from the ChannelManager in the data context
 * into one ObservableCollection that stays bound to the grid, and records which list is shown in
 * VisibleDescription. Export and import run on a ProgressTask with the grid's rows as argument and
 * pick XML or plain text by file extension. The view stays disabled until the completion handler
 * re-enables it. The enum's Description text names the XML root element, so a file only imports
 * into the same kind of list.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Dali.Localization;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for DescriptionEditorView.xaml
    /// </summary>
    public partial class DescriptionEditorView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The Description strings are the XML root names written on export and searched for on
        /// import; NoDescription is the state before any list is shown.
        /// </summary>
        public enum DescriptionType
        {
            [Description("NO_TEXT")]
            NoDescription = 0,
            [Description("GRP_TEXT")]
            GroupDescription,
            [Description("ECG_TEXT")]
            EcgDescription,
            [Description("MD_TEXT")]
            MDDescription
        };

        /// <summary>
        /// A single collection instance stays bound to the grid for the view's lifetime; lists are
        /// swapped by clearing and refilling it, never by replacing it.
        /// </summary>
        private ObservableCollection<ControllerItem> mEditableItems;
        private DescriptionType mVisibleDescription;

        public static readonly Command CmdDescExport = Command.Create("CmdDescExport", ModifierKeys.None, Key.None);
        public static readonly Command CmdDescImport = Command.Create("CmdDescImport", ModifierKeys.None, Key.None);
        public static readonly Command CmdDescEmpty = Command.Create("CmdDescEmpty", ModifierKeys.None, Key.None);

        public DescriptionEditorView()
        {
            mVisibleDescription = DescriptionType.NoDescription;
            mEditableItems = new ObservableCollection<ControllerItem>();
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(DescriptionEditorView_Loaded);
        }

        internal ObservableCollection<ControllerItem> EditableItems
        {
            get { return mEditableItems; }
        }

        /// <summary>
        /// Changing the shown list also raises change notices for the three Is...Visible flags,
        /// which derive from it; setting the same value raises nothing.
        /// </summary>
        internal DescriptionType VisibleDescription
        {
            get { return mVisibleDescription; }
            set
            {
                if (value != mVisibleDescription)
                {
                    mVisibleDescription = value;
                    NotifyPropertyChanged("VisibleDescription");
                    NotifyPropertyChanged("IsGroupVisible");
                    NotifyPropertyChanged("IsEcgVisible");
                    NotifyPropertyChanged("IsMdVisible");
                }
            }
        }

        public bool IsGroupVisible
        {
            get { return mVisibleDescription == DescriptionType.GroupDescription; }
        }

        public bool IsEcgVisible
        {
            get { return mVisibleDescription == DescriptionType.EcgDescription; }
        }

        public bool IsMdVisible
        {
            get { return mVisibleDescription == DescriptionType.MDDescription; }
        }

        /// <summary>
        /// Sizes the control to its ScrollViewer viewport, falls back to the parent's active device
        /// as data context, and shows group descriptions first. The grid source is set after
        /// filling, and later refills reuse the same collection.
        /// </summary>
        private void DescriptionEditorView_Loaded(object sender, RoutedEventArgs e)
        {
            if ((this.Parent != null) && (this.Parent is ScrollViewer))
            {
                this.Width = (this.Parent as ScrollViewer).ViewportWidth;
                this.Height = (this.Parent as ScrollViewer).ViewportHeight;
            }

            // With no context given, the parent is taken to be a MainDialog whose data context is
            // a DaliDcaVM.
            if (this.DataContext == null)
            {
                this.DataContext = ((this.Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }

            this.ContextMenu = this.TryFindResource("descContextMenu") as ContextMenu;

            Command.RegisterBindings(this);
            FillEditableItems(DescriptionType.GroupDescription);
            dataGridDescriptions.ItemsSource = mEditableItems;
        }

        /// <summary>
        /// Only groups and ECGs are filled; any other kind returns before clearing, so the grid and
        /// VisibleDescription stay as they were. Without a ChannelManager context nothing changes.
        /// </summary>
        private void FillEditableItems(DescriptionType theDescription)
        {
            ChannelManager chnMgr = (this.DataContext as ChannelManager);
            if (chnMgr != null)
            {
                ControllerItem [] rows;
                switch (theDescription)
                {
                    case DescriptionType.GroupDescription:  rows = chnMgr.ActiveChannel.Groups;  break;
                    case DescriptionType.EcgDescription:    rows = chnMgr.ActiveChannel.ECGs;    break;

                    default: return;
                }

                // Clearing and re-adding keeps the grid binding. VisibleDescription is set last,
                // so it changes only once the rows match it.
                mEditableItems.Clear();
                foreach (ControllerItem item in rows)
                {
                    mEditableItems.Add(item);
                }
                NotifyPropertyChanged("EditableItems");
                VisibleDescription = theDescription;
            }
        }

        #region data grid handlers

        /// <summary>
        /// Starts editing as soon as a cell with a control inside gains focus, so a single click is
        /// enough to type into a description.
        /// </summary>
        private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is DataGridCell)
            {
                Control control = WpfUtils.GetFirstVisualChild<Control>(e.OriginalSource as DataGridCell);
                if (control != null)
                {
                    (sender as DataGrid).BeginEdit(e);
                    control.Focus();
                }
            }
        }

        private void GroupDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.GroupDescription);
            e.Handled = true;
        }

        private void EcgDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.EcgDescription);
            e.Handled = true;
        }

        private void MDDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.MDDescription);
            e.Handled = true;
        }

        #endregion

        #region Command Bindings
        /// <summary>
        /// All three commands are enabled only with a ChannelManager context that is not busy.
        /// </summary>
        private void CmdDescExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager chnMgr = (this.DataContext as ChannelManager);
            e.CanExecute = (chnMgr != null) && (!chnMgr.IsBusy);
            e.Handled = true;
        }
        #endregion

        #region Command - Handler
        private void CmdDescImport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager chnMgr = (this.DataContext as ChannelManager);
            e.CanExecute = (chnMgr != null) && (!chnMgr.IsBusy);
            e.Handled = true;
        }
        #endregion

        #region Command - Handler
        private void CmdDescEmpty_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager chnMgr = (this.DataContext as ChannelManager);
            e.CanExecute = (chnMgr != null) && (!chnMgr.IsBusy);
            e.Handled = true;
        }
        #endregion

        /// <summary>
        /// The default filter is XML, but the format written depends only on the chosen file's
        /// extension, compared without regard to case. Any name not ending in .xml is written as
        /// text.
        /// </summary>
        private void CmdDescExport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
            saveDialog.Filter = "XML files (*.xml)|*.xml|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            saveDialog.FilterIndex = 1;
            bool? success = saveDialog.ShowDialog();
            if (success.HasValue && success.Value && !String.IsNullOrEmpty(saveDialog.FileName))
            {
                ProgressTask task = new ProgressTask((IProgressIndicator)(this.DataContext as ChannelManager).Context.View.DataContext);
                // Runs off the UI thread. The rows come from the grid's ItemsSource, read on the UI
                // thread and passed as the argument, so whichever list is shown when the command
                // runs is exported.
                task.DoWork += delegate (object worker, DoWorkEventArgs param)
                {
                    bool asXml = ".xml".Equals(Path.GetExtension(saveDialog.FileName), StringComparison.CurrentCultureIgnoreCase);
                    Collection<ControllerItem> list = param.Argument as Collection<ControllerItem>;
                    if (asXml)
                    {
                        XmlDocument xml = new XmlDocument();
                        // The root element is named after the shown list's Description. Each item
                        // becomes a text element with its Number as index and its description, for
                        // example index 1 with description Hall.
                        XmlElement root = xml.CreateElement(Utils.GetEnumDescription(VisibleDescription));

                        XmlDeclaration xmlDecl = xml.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        xml.AppendChild(xmlDecl);
                        xml.AppendChild(root);

                        foreach (ControllerItem item in list)
                        {
                            XmlElement text = xml.CreateElement("text");
                            text.SetAttribute("index", item.Number.ToString());
                            text.SetAttribute("description", item.Description);
                            root.AppendChild(text);
                        }
                        xml.Save(saveDialog.FileName);
                    }
                    else
                    {
                        using (StreamWriter writer = new StreamWriter(saveDialog.FileName, false, Encoding.UTF8))
                        {
                            foreach (ControllerItem item in list)
                            {
                                // Writes one line per item in order. An empty description becomes
                                // '' so its line is not blank, and the text import reads '' back
                                // as an empty description.
                                string txt = item.Description;
                                if (txt.Length == 0)
                                {
                                    txt = "''";
                                }
                                writer.WriteLine(txt);
                            }
                            writer.Close();
                        }
                    }
                };
                task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                // The view stays disabled until BackgroundWork_Completed, which blocks further
                // edits and commands while the file is written.
                task.RunWorkerAsync(dataGridDescriptions.ItemsSource);
                this.IsEnabled = false;
            }
            e.Handled = true;
        }

        private void CmdDescImport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Nothing happens unless the data context is a ChannelManager and the user confirms the
            // overwrite.
            ChannelManager mgr = this.DataContext as ChannelManager;
            if ((mgr != null) && (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_DESC_IMPORT", "Current descriptions will be overwritten!\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK))
            {
                OpenFileDialog openDialog = new OpenFileDialog();
                openDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
                openDialog.Filter = "XML files (*.xml)|*.xml|Text files (*.txt)|*.txt|All files (*.*)|*.*";
                openDialog.FilterIndex = 1;
                bool? success = openDialog.ShowDialog();
                if (success.HasValue && success.Value && !String.IsNullOrEmpty(openDialog.FileName))
                {

                    ProgressTask task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    task.DoWork += delegate (object worker, DoWorkEventArgs param)
                    {
                        bool asXml = ".xml".Equals(Path.GetExtension(openDialog.FileName), StringComparison.CurrentCultureIgnoreCase);
                        Collection<ControllerItem> list = param.Argument as Collection<ControllerItem>;
                        if (asXml)
                        {
                            XmlDocument xml = new XmlDocument();
                            // With no resolver, the loader does not fetch external DTDs or
                            // entities named in the file.
                            xml.XmlResolver = null;
                            xml.Load(openDialog.FileName);
                            // Only a file with exactly one element named after the shown list is
                            // used; any other file leaves the descriptions unchanged.
                            XmlNodeList nodeList = xml.GetElementsByTagName(Utils.GetEnumDescription(VisibleDescription));
                            if (nodeList.Count == 1)
                            {
                                nodeList = (nodeList.Item(0) as XmlElement).GetElementsByTagName("text");
                                foreach (XmlElement item in nodeList)
                                {
                                    int idx;
                                    string attrValue = item.GetAttribute("index");
                                    // Indexes are 1-based positions in the shown list, and
                                    // non-numeric, zero, negative or too-large values are skipped.
                                    // A missing description attribute clears the item, and longer
                                    // texts are cut to 30 characters. For example, index 3 with 40
                                    // characters sets the third item to the first 30.
                                    if (Int32.TryParse(attrValue, out idx) && (idx > 0) && (idx <= mEditableItems.Count))
                                    {
                                        attrValue = item.GetAttribute("description");
                                        if (String.IsNullOrEmpty(attrValue))
                                        {
                                            attrValue = String.Empty;
                                        }
                                        else
                                        {
                                            if (attrValue.Length > 30)
                                            {
                                                attrValue = attrValue.Substring(0, 30);
                                            }
                                        }
                                        list[idx - 1].Description = attrValue;
                                    }
                                }
                                NotifyPropertyChanged("EditableItems");
                            }
                        }
                        else
                        {
                            using (StreamReader reader = new StreamReader(openDialog.FileName, Encoding.UTF8))
                            {
                                ushort idx = 0x00;
                                string line;
                                // Lines map to items by position, and reading stops once every
                                // item has a line. Extra lines are ignored, and a short file
                                // leaves the later items as they were.
                                while ((idx < list.Count) && ((line = reader.ReadLine()) != null))
                                {
                                    line = line.TrimEnd();
                                    // Trailing whitespace is trimmed first. A blank line keeps the
                                    // item's description but still moves on to the next item,
                                    // while '' clears it. For example, the lines A, blank, '' set
                                    // the first item to A, keep the second and clear the third.
                                    if (line.Length > 0)
                                    {
                                        if (line.Length > 30)
                                        {
                                            line = line.Substring(0, 30);
                                        }
                                        list[idx].Description = "''".Equals(line) ? String.Empty : line;
                                    }
                                    idx++;
                                }
                                reader.Close(); // closes also underlying stream
                            }
                        }
                    };
                    task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                    task.RunWorkerAsync(dataGridDescriptions.ItemsSource);
                    this.IsEnabled = false;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Clears every description in the shown list at once, with no confirmation and no
        /// background task.
        /// </summary>
        private void CmdDescEmpty_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (ControllerItem item in mEditableItems)
            {
                item.Description = String.Empty;
            }
            NotifyPropertyChanged("EditableItems"); 
        }

        /// <summary>
        /// Also runs when the worker throws, so the view is re-enabled after a failed import or
        /// export.
        /// </summary>
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            this.IsEnabled = true;            
        }

        #region Editing state

        /// <summary>
        /// True between a cell's BeginningEdit and CellEditEnding; it raises no change notice.
        /// </summary>
        public bool IsEditing { get; set; }


        private void DataGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            IsEditing = true;
        }

        private void DataGrid_EndEdit(object sender, DataGridCellEditEndingEventArgs e)
        {
            IsEditing = false;
        }

        #endregion

        /// <summary>
        /// The caller's member name fills in the property name when none is given; an empty name
        /// raises nothing.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
        {
            if ((PropertyChanged != null) && (!String.IsNullOrEmpty(thePropertyName)))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
            }
        }

        #region Dispose

        /// <summary>
        /// Drops all PropertyChanged subscribers; the control itself stays usable.
        /// </summary>
        public virtual void Dispose()
        {
            PropertyChanged = null;
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Reloads whichever list is shown, so changes in the channel's lists appear. With
        /// MDDescription or nothing shown, the grid is left unchanged.
        /// </summary>
        public virtual void RefreshView()
        {
            FillEditableItems(VisibleDescription);
        }

        #endregion
    }

}
