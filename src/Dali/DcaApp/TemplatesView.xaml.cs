/*
 * Lets the user edit the timed light commands of the active channel's template in a grid, choose
 * group and ECG members in a tree, and send the template or a single command to the controller.
 * The view's DataContext is a ChannelManager; the grid binds to
 * ActiveChannel.ActiveTemplate.Commands, and every command handler reads and changes that same
 * collection. Row reordering uses a mouse-move drag that keeps the dragged row's index in a field
 * and detaches its drop handler when the drag ends. Download, test and export work runs on a
 * ProgressTask; the toolbar or the whole view stays disabled until the task completes.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using WpfColorPicker;
using static Dali.DcaApp.ETSParameters;
using Microsoft.Win32;
using Dali.Localization;
using Dali.DcaApp.Templates;
using Windows = System.Windows;

namespace Dali.DcaApp
{
    /// <summary>
    /// A UserControl to view and edit Templates data.
    /// </summary>
    public partial class TemplatesView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Mouse position at the last left-button press, relative to the window
        /// (GetPosition(null)); the move handler compares later positions against it to decide when
        /// a drag starts.
        /// </summary>
        private Point mStartPoint;
        /// <summary>
        /// Index of the row being dragged, or -1 when no drag is running; the drag-enter and drop
        /// handlers use a negative value to refuse drops that did not start from this grid.
        /// </summary>
        private int mDraggedRowIndex = -1;
        /// <summary>
        /// Two folders for the member tree: index 0 always holds the channel's groups and index 1
        /// its ECGs, an order the ActiveChannel change handler relies on.
        /// </summary>
        private ObservableCollection<FolderItem> mSelectableItems;

        /// <summary>
        /// Initializes a new instance of the TemplatesView class.
        /// </summary>
        public TemplatesView()
        {
            InitializeComponent();
            // Loaded and Unloaded can fire more than once, so all DataContext and grid wiring
            // happens there rather than in the constructor.
            Loaded += TemplatesView_Loaded;
            Unloaded += TemplatesView_Unloaded;
        }

        /// <summary>
        /// Removes the ActiveChannel change subscription made in Loaded, so a detached view is no
        /// longer called when another channel becomes active.
        /// </summary>
        private void TemplatesView_Unloaded(object sender, RoutedEventArgs e)
        {
            INotifyPropertyChanged deviceVM = DataContext as INotifyPropertyChanged;
            if (deviceVM != null)
            {
                deviceVM.PropertyChanged -= device_PropertyChanged;
            }
        }

        /// <summary>
        /// Sizes the view to its scroll host, takes a DataContext from the parent dialog if none is
        /// inherited, wires the drag handlers and fills the member tree for the active channel.
        /// </summary>
        private void TemplatesView_Loaded(object sender, RoutedEventArgs e)
        {
            if (Parent != null)
            {
                if (Parent is ScrollViewer)
                {
                    // Matching the viewport size lets the grid fill the visible area instead of
                    // growing to its full content size inside the ScrollViewer.
                    Width = ((ScrollViewer)Parent).ViewportWidth;
                    Height = ((ScrollViewer)Parent).ViewportHeight;
                }
            }

            if (DataContext == null)
            {
                // Without an inherited DataContext the parent must be a MainDialog whose
                // DataContext is a DaliDcaVM; the rest of the view then works against that VM's
                // ActiveDevice, which is used as a ChannelManager.
                DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }

            // make it mouse controlled, does not work with rubberdand selections, it would be useless
            this.dgTemplates.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
            // Each handler is removed before it is added so a repeated Loaded event leaves exactly
            // one subscription and a drag is not started twice.
            this.dgTemplates.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;

            this.dgTemplates.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            this.dgTemplates.PreviewMouseMove += Ctrl_PreviewMouseMove;

            this.dgTemplates.PreviewDragEnter -= DataGrid_PreviewDragEnter;
            this.dgTemplates.PreviewDragEnter += DataGrid_PreviewDragEnter;

            this.dgTemplates.ContextMenuOpening -= DataGrid_ContextMenuOpening;
            this.dgTemplates.ContextMenuOpening += DataGrid_ContextMenuOpening;

            // None of the Cmd*_Execute and Cmd*_CanExecute handlers below is named in the markup;
            // this call is made with the view once the grid is wired.
            Command.RegisterBindings(this);

            // The folders wrap the active channel's current Groups and FxECGs collections; later
            // channel switches refill these two folders in place.
            mSelectableItems = new ObservableCollection<FolderItem>
            {
                new FolderItem(XmlLangDictionary.Get("TEXT_GROUPS", "Groups"), (this.DataContext as ChannelManager).ActiveChannel.Groups),
                new FolderItem(XmlLangDictionary.Get("TEXT_ECGS", "ECGs"), (this.DataContext as ChannelManager).ActiveChannel.FxECGs)
            };
            this.treeViewMembers.ItemsSource = mSelectableItems;

            // Pairs with the removal in Unloaded, so the tree follows the active channel while the
            // view is shown.
            INotifyPropertyChanged deviceVM = DataContext as INotifyPropertyChanged;
            if (deviceVM != null)
            {
                deviceVM.PropertyChanged += device_PropertyChanged;
            }
        }

        /// <summary>
        /// When the ChannelManager reports a new ActiveChannel, the two existing folders are
        /// refilled with that channel's groups and ECGs, leaving the tree's ItemsSource object
        /// unchanged.
        /// </summary>
        private void device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActiveChannel")
            {
                var device = (sender as ChannelManager).ActiveChannel;
                // A null channel leaves the folders showing the previous channel's members.
                if (device != null)
                {
                    mSelectableItems[0].ReplaceItems(device.Groups);
                    mSelectableItems[1].ReplaceItems(device.FxECGs);
                    OnPropertyChanged("SelectableItems");
                }
            }
        }

        #region ### events ###

        /// <summary>
        /// Stores the press position so the move handler can measure how far the mouse travelled
        /// before starting a drag.
        /// </summary>
        private void Ctrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.mStartPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Starts a row drag once the left button is held and the pointer has moved more than the
        /// system drag distance on either axis since the press.
        /// </summary>
        private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // only start a drag if no row is being dragged yet
            if ((this.mDraggedRowIndex < 0) && (e.LeftButton == MouseButtonState.Pressed))
            {
                // Moves that begin on a scrollbar part must keep scrolling the grid, so they never
                // start a row drag.
                if (e.OriginalSource is Thumb || e.OriginalSource is ScrollViewer || e.OriginalSource is Track || e.OriginalSource is RepeatButton)
                {
                    // exit if a scrollbar stuff is hit
                    return;
                }

                // Get the current mouse position
                Point mousePos = e.GetPosition(null);

                // Example: with a minimum horizontal drag distance of 4 and a press at X=100, a
                // move to X=103 does nothing while X=105 starts the drag; a vertical move past its
                // own limit is enough on its own.
                if ((SystemParameters.MinimumHorizontalDragDistance < Math.Abs(mousePos.X - this.mStartPoint.X))
                    || (SystemParameters.MinimumVerticalDragDistance < Math.Abs(mousePos.Y - this.mStartPoint.Y)))
                {
                    // mouse has moved sufficient distance 
                    // Find the row clicked
                    Point hitPoint = e.GetPosition(sender as IInputElement);
                    // The hit test uses the position relative to the grid, while the distance
                    // check uses window coordinates from the press.
                    var hit = VisualTreeHelper.HitTest(sender as Visual, hitPoint);

                    if (hit != null && hit.VisualHit != null)
                    {
                        // find row for dragging
                        var theRow = WpfUtils.FindAncestor<DataGridRow>(hit.VisualHit);
                        // Moves over headers or empty grid space have no DataGridRow ancestor and
                        // start no drag.
                        if (theRow != null)
                        {
                            this.DataGrid_StartDrag(theRow, e);
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a modal DragDrop.DoDragDrop for the row's TplCmd; the call returns only when the
        /// drop has finished or been cancelled, and the finally block then resets the drag state.
        /// </summary>
        private void DataGrid_StartDrag(DataGridRow theRow, MouseEventArgs e)
        {
            // Get the source row
            this.mDraggedRowIndex = this.dgTemplates.Items.IndexOf(theRow.Item);
            // A row whose item is no longer in Items leaves mDraggedRowIndex at -1, so no drag
            // runs.
            if (this.mDraggedRowIndex < 0) return;

            // and select it
            this.dgTemplates.SelectedIndex = this.mDraggedRowIndex;

            // Only TplCmd rows can be dragged; any other item resets the index and ends here.
            TplCmd item = this.dgTemplates.Items[this.mDraggedRowIndex] as TplCmd;
            if (null == item)
            {
                this.mDraggedRowIndex = -1;
                return;
            }

            try
            {
                // The drop handler is attached only for the length of this drag, so drops arriving
                // outside a drag started here are never handled by it.
                this.dgTemplates.Drop += this.DataGrid_Drop;

                // Initialize the drag & drop operation
                // After a move that was not cancelled the dragged command is selected again at its
                // new position.
                if (DragDrop.DoDragDrop(this.dgTemplates, item, DragDropEffects.Move) != DragDropEffects.None)
                {
                    // Select the dummy item at the new point where the row is dropped
                    this.dgTemplates.SelectedItem = item;
                }
            }
            finally
            {
                // Resetting the index and detaching the drop handler happen even if the drag
                // throws, so the next mouse move can start a new drag.
                this.mDraggedRowIndex = -1;
                this.dgTemplates.Drop -= this.DataGrid_Drop;
            }
        }

        /// <summary>
        /// Shows the move cursor only while a row drag from this grid is running; other drag data
        /// gets no effect.
        /// </summary>
        private void DataGrid_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // performed when the mouse is moved during drag operation (left button must be pressed)
            e.Effects = this.mDraggedRowIndex < 0 ? DragDropEffects.None : DragDropEffects.Move;
        }

        /// <summary>
        /// Moves the dragged command to the row under the drop point by editing the ItemsSource
        /// list directly.
        /// </summary>
        private void DataGrid_Drop(object sender, DragEventArgs e)
        {
            // works properly after ItemsSource has been set!

            int rowIndex = WpfUtils.GetDataGridRowIndex(this.dgTemplates, e.GetPosition);
            // A negative row index, meaning no row under the pointer, leaves the collection
            // unchanged.
            if (rowIndex >= 0)
            {
                if (this.mDraggedRowIndex < 0)
                {
                    return;
                }

                if (rowIndex == this.mDraggedRowIndex)
                {
                    return;
                }

                // Decided before the removal; dropping on the last row appends, so the item ends
                // up at the end of the list.
                bool shouldAdd = rowIndex == this.dgTemplates.Items.Count - 1;

                IList itemsSource = this.dgTemplates.ItemsSource as IList;
                object item = itemsSource[this.mDraggedRowIndex];

                // Example with A,B,C,D: dragging A (0) onto row 2 removes it to give B,C,D and
                // inserts at 2 for B,C,A,D; dragging D (3) onto row 1 gives A,D,B,C, so a downward
                // move lands after the target and an upward move before it.
                itemsSource.RemoveAt(this.mDraggedRowIndex);
                if (shouldAdd)
                {
                    itemsSource.Add(item);
                }
                else
                {
                    itemsSource.Insert(rowIndex, item);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Before the context menu shows, command states are re-queried and any cell edit is
        /// cancelled so the menu items reflect the current selection.
        /// </summary>
        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var dispatcher = Windows.Application.Current.Dispatcher;
            // InvalidateRequerySuggested has to run on the dispatcher thread; from another thread
            // it is queued there with BeginInvoke.
            if (dispatcher.CheckAccess())
            {
                CommandManager.InvalidateRequerySuggested();
            }
            else // we are inside a backgroundworker thread
            {
                dispatcher.BeginInvoke(new Action(delegate
                {
                    CommandManager.InvalidateRequerySuggested(); // recheck if commands can be executed now                    
                }));
            }

            // The menu's commands go to the element with keyboard focus: give it to the grid when
            // nothing inside it has it (an empty grid), so that they reach this view's bindings.
            if (!this.dgTemplates.IsKeyboardFocusWithin)
            {
                this.dgTemplates.Focus();
            }

            // cancel edits to update context menu functionality
            this.dgTemplates.CancelEdit();
            // Leaving the event unhandled lets the context menu open as usual.
            e.Handled = false;
        }

        /// <summary>
        /// Passes every cell press to WpfUtils.DataCell1ClickEdit together with the grid and the
        /// event.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            if (cell != null)
            {
                WpfUtils.DataCell1ClickEdit(dgTemplates, cell, e);
            }
        }

        /// <summary>
        /// Adds the clicked group or ECG to, or removes it from, the template selected in
        /// comboTplItems, passing the check box state as it is, including null.
        /// </summary>
        private void TplMember_Click(object sender, RoutedEventArgs e)
        {
            CheckBox theBox = sender as CheckBox;
            // Folder rows are not ControllerItems, so clicking them changes no membership; the
            // event is still marked handled.
            ControllerItem item = theBox.DataContext as ControllerItem;
            if (item != null)
            {
                (comboTplItems.SelectedItem as Tpl).SetMember(item, theBox.IsChecked);
            }

            e.Handled = true;
        }

        #endregion

        /// <summary>
        /// Opens the colour picker for one command and writes the chosen colour back only if the
        /// dialog returns true.
        /// </summary>
        private void CmdColor_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            TplCmd item;
            FrameworkElement origin = (e.OriginalSource as FrameworkElement);
            // From the grid itself (keyboard or context menu) the target is the selected row; from
            // an element inside a row it is that element's DataContext.
            if (origin is DataGrid)
            {
                item = (origin as DataGrid).SelectedItem as TplCmd;
            }
            else
            {
                item = origin.DataContext as TplCmd;
            }

            if (item != null)
            {
                SelectColorDialog cDialog = new SelectColorDialog();
                cDialog.Owner = Window.GetWindow(this);
                // The dialog starts from the command's current value, so cancelling leaves
                // CmdValue untouched.
                cDialog.ColorValue = item.CmdValue;
                if (cDialog.ShowDialog() == true)
                {
                    item.CmdValue = cDialog.ColorValue;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Finds the target command the same way as CmdColor_Execute and enables the picker only
        /// for commands whose IsColorFunc is true.
        /// </summary>
        private void CmdColor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            TplCmd item;
            FrameworkElement origin = (e.OriginalSource as FrameworkElement);
            if (origin is DataGrid)
            {
                item = (origin as DataGrid).SelectedItem as TplCmd;
            }
            else
            {
                item = origin.DataContext as TplCmd;
            }

            e.CanExecute = ((item != null) && (item.IsColorFunc));
            e.Handled = true;
        }

        #region ### template handling ###

        /// <summary>
        /// Writes the active channel's templates to the device in the background, then sends a
        /// ColorSync command and waits for its answer before clearing the dirty flag.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            ChannelManager mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                // Progress is shown through the DataContext of the view in mgr.Context, cast to
                // IProgressIndicator.
                ProgressTask task = new ProgressTask(mgr.Context.View.DataContext as IProgressIndicator);

                // background worker
                task.DoWork += (worker, param) =>
                {
                    // The worker uses the captured mgr; the DataContext passed to RunWorkerAsync
                    // is not read.
                    bool success = false;

                    // The write uses a connection from GetConnection(false), the sync step one
                    // from GetConnection(true); each is disposed before the next step.
                    using (DeviceConnection conn = mgr.GetConnection(false))
                    {
                        success = mgr.ActiveChannel.WriteTemplates(conn, worker as IProgressIndicator);
                    }

                    if (success)
                    {
                        // Thread.Sleep takes milliseconds, so the worker waits half a second
                        // between the write and the sync.
                        System.Threading.Thread.Sleep(500);
                        using (DeviceConnection conn = mgr.GetConnection(true))
                        {
                            // ColorSync is sent with both parameters 0; if the send fails the
                            // template stays marked dirty.
                            if (mgr.ActiveChannel.SendCommand(new CommandProp()
                            {
                                Cmd = DeviceCommand.ColorSync,
                                Param1 = 0,
                                Param2 = 0
                            }, conn))
                            {
                                // WaitForAnswer receives 180, the progress sink and a format text
                                // with a {0} placeholder.
                                if (mgr.ActiveChannel.WaitForAnswer(conn, 180, worker as IProgressIndicator, XmlLangDictionary.Get("PROGRESS_PROGTPL", "Programming template...{0}")))
                                {
                                    // HasDirtyTemplate is cleared only after the write, the send
                                    // and the answer have all succeeded.
                                    mgr.ActiveChannel.HasDirtyTemplate = false;
                                }
                            }
                        }
                    }
                };

                // background worker thread is done
                task.RunWorkerCompleted += TransmitTplData_Completed;

                // launch background worker thread
                task.RunWorkerAsync(this.DataContext);

                // The toolbar stays disabled until TransmitTplData_Completed runs, so no second
                // download can start while this one is running.
                toolBar.IsEnabled = false;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Completion handler shared by the download and both test commands; it re-enables the
        /// toolbar whatever the task's outcome.
        /// </summary>
        private void TransmitTplData_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            toolBar.IsEnabled = true;
        }


        /// <summary>
        /// Appends a new SetValue command to the active template and raises the channel's command
        /// count by one.
        /// </summary>
        private void CmdAdd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = (this.DataContext as ChannelManager);
            TplCmd tplItem = new TplCmd(mgr.ActiveChannel.ActiveTemplate, TplFunc.SetValue);
            // New commands start with weekday value 127; CmdInsert uses the same value.
            tplItem.setWeekdays(127);
            mgr.ActiveChannel.ActiveTemplate.Commands.Add(tplItem);
            mgr.ActiveChannel.UpdateTplCmdCount(1, false);
            e.Handled = true;
        }

        /// <summary>
        /// Adding is allowed while the count is below the limit: with a limit of 10, counts 0
        /// through 9 enable it and 10 disables it.
        /// </summary>
        private void CmdAdd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (mgr.ActiveChannel.TplCmdCount <= ChannelManager.MAX_TPL_COMMANDS - 1);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Inserts a new SetValue command in front of the selected command, or appends it when the
        /// selection is not found in the template.
        /// </summary>
        private void CmdInsert_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                // IndexOf returns -1 for a null or unknown selection, which selects the append
                // branch.
                int index = mgr.ActiveChannel.ActiveTemplate.Commands.IndexOf(dgTemplates.SelectedItem as TplCmd);
                TplCmd tplItem = new TplCmd(mgr.ActiveChannel.ActiveTemplate, TplFunc.SetValue);
                tplItem.setWeekdays(127);
                if (index >= 0)
                {
                    mgr.ActiveChannel.ActiveTemplate.Commands.Insert(index, tplItem);
                }
                else
                {
                    mgr.ActiveChannel.ActiveTemplate.Commands.Add(tplItem);
                }
                mgr.ActiveChannel.UpdateTplCmdCount(1, false);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Requires a selected row and a command count below DeviceWrapper.MAX_TPL_COMMANDS.
        /// </summary>
        private void CmdInsert_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (dgTemplates.SelectedItem != null && (mgr.ActiveChannel.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1));
            }
            e.Handled = true;
        }

        /// <summary>
        /// Appends a clone of the selected command to the end of the template.
        /// </summary>
        private void CmdCopy_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = (this.DataContext as ChannelManager);
            var tplItem = (dgTemplates.SelectedItem as TplCmd).Clone();
            mgr.ActiveChannel.ActiveTemplate.Commands.Add(tplItem);
            mgr.ActiveChannel.UpdateTplCmdCount(1, false);

            e.Handled = true;
        }

        /// <summary>
        /// Same condition as insert: a selected row and a command count below the limit.
        /// </summary>
        private void CmdCopy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (dgTemplates.SelectedItem != null && (mgr.ActiveChannel.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1));
            }
            e.Handled = true;
        }

        /// <summary>
        /// Sorting is done by the template itself; the grid follows because it binds to the
        /// Commands collection.
        /// </summary>
        private void CmdSortTime_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            (this.DataContext as ChannelManager).ActiveChannel.ActiveTemplate.SortByTime();
            e.Handled = true;
        }

        /// <summary>
        /// Sorting is offered only when there are at least two commands.
        /// </summary>
        private void CmdSortTime_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            e.CanExecute = (mgr != null) && (mgr.ActiveChannel.ActiveTemplate.Commands.Count > 1);
            e.Handled = true;
        }

        private void CmdSortFunc_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            (this.DataContext as ChannelManager).ActiveChannel.ActiveTemplate.SortByFunc();
            e.Handled = true;
        }

        private void CmdSortFunc_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            e.CanExecute = (mgr != null) && (mgr.ActiveChannel.ActiveTemplate.Commands.Count > 1);
            e.Handled = true;
        }

        /// <summary>
        /// Removes the selected command from the active template.
        /// </summary>
        private void CmdDeleteItem_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (dgTemplates.SelectedItem != null)
            {
                ChannelManager mgr = this.DataContext as ChannelManager;
                if (mgr != null)
                {
                    // Remove returns false when the command is not in the collection, and the
                    // count is lowered only when it really was removed.
                    if (mgr.ActiveChannel.ActiveTemplate.Commands.Remove(dgTemplates.SelectedItem as TplCmd))
                    {
                        mgr.ActiveChannel.UpdateTplCmdCount(-1, false);
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Deleting needs only a selected row.
        /// </summary>
        private void CmdDeleteItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (dgTemplates.SelectedItem != null);
            e.Handled = true;                
        }

        /// <summary>
        /// Sends the selected command to the device once as an extended command for the template's
        /// members, after ValidateTplFunc4Group accepts it with no group.
        /// </summary>
        private void CmdTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                TplCmd tplCmd = dgTemplates.SelectedItem as TplCmd;
                if ((tplCmd != null) && (tplCmd.CmdFunc != TplFunc.None))
                {
                    if (mgr.ActiveChannel.ValidateTplFunc4Group(tplCmd, null))
                    {
                        ProgressTask task = new ProgressTask(mgr.Context.View.DataContext as IProgressIndicator);

                        // background worker
                        task.DoWork += (worker, param) =>
                        {
                            // The worker receives an object array of the ChannelManager and the
                            // command, in that order.
                            object[] args = param.Argument as object[];
                            ChannelManager taskMgr = args[0] as ChannelManager;
                            TplCmd cmd = args[1] as TplCmd;
                            if ((taskMgr != null) && (cmd != null))
                            {
                                    // This runs on the worker thread, so errors are shown through
                                    // the worker cast to IMessageDisplay instead of a dialog owned
                                    // by the view.
                                    try
                                    {
                                        using (DeviceConnection conn = taskMgr.GetConnection(true))
                                        {
                                            // The command's function becomes the extended
                                            // function, its colour value is converted with
                                            // Utils.ColorToProperty, and its TplIndex is cast to a
                                            // byte; Target is 0 and MembersHi 0. With Target 0 the
                                            // template's members are written before the command.
                                            taskMgr.ActiveChannel.WriteTemplateTestCommand(conn, worker as IProgressIndicator, new CommandExtProp()
                                            {
                                                CmdFunc = (DeviceExtCommand)cmd.CmdFunc,
                                                Target = 0,
                                                ColorVal = Utils.ColorToProperty(cmd.CmdValue, false),
                                                Index = (byte)cmd.TplIndex,
                                                MembersHi = 0
                                            });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        (worker as IMessageDisplay).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                            }
                        };

                        // background worker thread is done
                        task.RunWorkerCompleted += TransmitTplData_Completed;

                        // launch background worker thread
                        task.RunWorkerAsync(new object[] { this.DataContext, tplCmd });

                        // Disabled until TransmitTplData_Completed, as with a download.
                        toolBar.IsEnabled = false;
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Testing needs a selected command whose function is neither Undefined nor CallScene and a
        /// template that has members.
        /// </summary>
        private void CmdTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                TplCmd tplCmd = dgTemplates.SelectedItem as TplCmd;
                // Unlike the group test, this one also requires HasMembers.
                e.CanExecute = (tplCmd != null) && (tplCmd.CmdFunc != TplFunc.None) && (tplCmd.CmdFunc != TplFunc.CallScene) && mgr.ActiveChannel.ActiveTemplate.HasMembers;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Like CmdTest, but aimed at one group whose index arrives as the command parameter.
        /// </summary>
        private void CmdGroupTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                TplCmd tplCmd = dgTemplates.SelectedItem as TplCmd;
                if ((tplCmd != null) && (tplCmd.CmdFunc != TplFunc.None))
                {
                    // e.Parameter must convert to an Int16 that is a valid index into Groups; that
                    // group is handed to ValidateTplFunc4Group.
                    if (mgr.ActiveChannel.ValidateTplFunc4Group(tplCmd, mgr.ActiveChannel.Groups[Convert.ToInt16(e.Parameter)]))
                    {
                        ProgressTask task = new ProgressTask(mgr.Context.View.DataContext as IProgressIndicator);

                        // background worker
                        task.DoWork += (worker, param) =>
                        {
                            // The array holds the ChannelManager, the command and the original
                            // parameter, in that order.
                            object[] args = param.Argument as object[];
                            ChannelManager taskMgr = args[0] as ChannelManager;
                            TplCmd cmd = args[1] as TplCmd;
                            if ((taskMgr != null) && (cmd != null))
                            {
                                    try
                                    {
                                        using (DeviceConnection conn = mgr.GetConnection(true))
                                        {
                                            // Target is 2 here and Index is the group number;
                                            // Convert.ToByte throws for values above 255, and that
                                            // exception reaches the catch below and is shown as a
                                            // message.
                                            taskMgr.ActiveChannel.SendCommand(new CommandExtProp()
                                            {
                                                CmdFunc = (DeviceExtCommand)cmd.CmdFunc,
                                                Target = 2,
                                                ColorVal = Utils.ColorToProperty(cmd.CmdValue, false),
                                                Index = Convert.ToByte(args[2]),
                                                MembersHi = 0
                                            }, conn);
                                    }
                                    }
                                    catch (Exception ex)
                                    {
                                        (worker as IMessageDisplay).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                            }
                        };

                        // background worker thread is done
                        task.RunWorkerCompleted += TransmitTplData_Completed;

                        // launch background worker thread
                        task.RunWorkerAsync(new object[] { this.DataContext, tplCmd, e.Parameter });

                        // Disabled until TransmitTplData_Completed runs.
                        toolBar.IsEnabled = false;
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Same rules as CmdTest_CanExecute except that the template need not have members.
        /// </summary>
        private void CmdGroupTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                TplCmd tplCmd = dgTemplates.SelectedItem as TplCmd;
                e.CanExecute = (tplCmd != null) && (tplCmd.CmdFunc != TplFunc.None) && (tplCmd.CmdFunc != TplFunc.CallScene);
            }
            e.Handled = true;
        }

        /// <summary>
        /// After confirmation, loads an XML file chosen by the user into the active template and
        /// marks the template dirty.
        /// </summary>
        private void CmdImport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_TPLIMPORT_CONFIRM", "Existing template data will be overwritten!\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TPLIMPORT_TITLE", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                {
                    OpenFileDialog openDialog = new OpenFileDialog();
                    // The dialog opens in a "Templates" folder next to the executing assembly when
                    // that folder exists.
                    string templateDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Templates");
                    openDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
                    openDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";

                    if (Directory.Exists(templateDir))
                    {
                        openDialog.InitialDirectory = templateDir;
                    }

                    openDialog.FilterIndex = 1;
                    bool? result = openDialog.ShowDialog();
                    // Cancelling the dialog or getting an empty file name leaves the template as
                    // it was.
                    if ((result == true) && (!(string.IsNullOrEmpty(openDialog.FileName))))
                    {
                        // A file that cannot be read or parsed is reported by the catch below; the
                        // finally block re-enables the view in either case.
                        try
                        {
                            this.IsEnabled = false;
                            XmlDocument doc = new XmlDocument();
                            doc.Load(openDialog.FileName);
                            // The root element name must equal the runtime type name of the active
                            // template; any other file is loaded and then ignored without a
                            // message.
                            if (doc.DocumentElement.Name == mgr.ActiveChannel.ActiveTemplate.GetType().Name)
                            {
                                mgr.ActiveChannel.ActiveTemplate.InitWithXml(mgr.ActiveChannel, doc.DocumentElement);
                                // Marked dirty because the imported data now differs from what is
                                // on the device.
                                mgr.ActiveChannel.ActiveTemplate.IsDirty = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            mgr.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            this.IsEnabled = true;
                        }
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Import needs an active template.
        /// </summary>
        private void CmdImport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (mgr.ActiveChannel.ActiveTemplate != null);
            }
            e.Handled = true;
        }

        /// <summary>
        /// After confirmation, writes the active template as XML to a file chosen by the user, on a
        /// background task.
        /// </summary>
        private void CmdExport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_TPLEXPORT_CONFIRM", "Do you want to export this template data?"), XmlLangDictionary.Get("MSGBOX_TPLEXPORT_TITLE", "Export Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SaveFileDialog saveDialog = new SaveFileDialog();
                    saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
                    saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";

                    saveDialog.FilterIndex = 1;

                    bool? result = saveDialog.ShowDialog();
                    if ((result == true) && (!(string.IsNullOrEmpty(saveDialog.FileName))))
                    {
                        // background task
                        ProgressTask task = new ProgressTask(mgr.Context.View.DataContext as IProgressIndicator);

                        // background worker
                        task.DoWork += (worker, param) =>
                        {
                            // The worker rebuilds the document from the ChannelManager passed as
                            // its argument, so it needs no access to view state apart from the
                            // captured file name.
                            var taskMgr = param.Argument as ChannelManager;
                            XmlDocument doc = new XmlDocument();
                            XmlElement xmlMain = taskMgr.ActiveChannel.ActiveTemplate.ToXml(taskMgr.ActiveChannel, doc);
                            doc.AppendChild(xmlMain);
                            // XmlDocument.Save replaces an existing file at that path.
                            doc.Save(saveDialog.FileName);
                        };

                        // background worker thread is done
                        task.RunWorkerCompleted += BackgroundWork_Completed;

                        // launch background worker thread
                        task.RunWorkerAsync(this.DataContext);

                        // disable while running background worker thread
                        this.IsEnabled = false;
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Export is enabled when the template has at least one command.
        /// </summary>
        private void CmdExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (mgr.ActiveChannel.ActiveTemplate.Commands.Count > 0);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Clears all commands of the active template after a Yes in the confirmation box; an empty
        /// template asks nothing.
        /// </summary>
        private void CmdEmpty_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if ((mgr != null) && (mgr.ActiveChannel.ActiveTemplate.Commands.Count > 0))
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_TPLCMD_EMPTY", "All template actions will be deleted.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    mgr.ActiveChannel.UpdateTplCmdCount(-mgr.ActiveChannel.ActiveTemplate.Commands.Count, false);
                    mgr.ActiveChannel.ActiveTemplate.Commands.Clear();
                }
            }
            e.Handled = true;
        }

        private void CmdEmpty_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = mgr.ActiveChannel.ActiveTemplate.Commands.Count > 0;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Sets a colour fade combo box to the command's current colour fade time when the box is
        /// created.
        /// </summary>
        private void ColourFadeCombo_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox box = sender as ComboBox;
            if (box != null)
            {
                TplCmd cmd = box.DataContext as TplCmd;
                if (cmd != null)
                {
                    // The selection handler is detached while the value is set so that showing the
                    // stored value does not write it back to the command; it is re-attached
                    // afterwards.
                    box.SelectionChanged -= this.FadeIn_SelectionChanged;
                    box.SelectedValue = cmd.CmdFadeTime.CFadeTime;
                    box.SelectionChanged += this.FadeIn_SelectionChanged;
                }
            }
        }

        /// <summary>
        /// Same as ColourFadeCombo_Loaded for value fade times, and also hooks the drop-down events that
        /// pause row dragging.
        /// </summary>
        private void ValueFadeCombo_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox box = sender as ComboBox;
            if (box != null)
            {
                TplCmd cmd = box.DataContext as TplCmd;
                if (cmd != null)
                {
                    box.SelectionChanged -= this.FadeIn_SelectionChanged;
                    box.SelectedValue = cmd.CmdFadeTime.VFadeTime;

                    // While the list is open, the drag handlers are removed so a click in the list
                    // does not start a row move; removed first, so a box loaded again keeps one of
                    // each.
                    box.DropDownOpened -= OnDropDownOpened;
                    box.DropDownOpened += OnDropDownOpened;
                    box.DropDownClosed -= OnDropDownClosed;
                    box.DropDownClosed += OnDropDownClosed;

                    box.SelectionChanged += this.FadeIn_SelectionChanged;
                }
            }
        }

        /// <summary>
        /// Ends edit mode of the cell that contains the combo box.
        /// </summary>
        private void ComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            DataGridCell cell = WpfUtils.FindAncestor<DataGridCell>(sender as ComboBox);
            // An open drop-down takes the focus to its items; that is no reason to end the edit.
            if (cell != null && !(sender as ComboBox).IsDropDownOpen)
            {
                cell.IsEditing = false;
            }
        }

        /// <summary>
        /// Stores the picked fade time on the command and then leaves cell edit mode.
        /// </summary>
        private void FadeIn_SelectionChanged(object sender, RoutedEventArgs e)
        {
            ComboBox box = sender as ComboBox;
            TplCmd cmd = box.DataContext as TplCmd;
            // Colour commands take a ColourFadeIn value and all others a ValueFadeIn, so
            // SelectedValue must hold the matching enum type.
            if (cmd.IsColorFunc)
            {
                cmd.setFadeTime((ColourFadeIn)box.SelectedValue);
            }
            else
            {
                cmd.setFadeTime((ValueFadeIn)box.SelectedValue);
            }

            DataGridCell cell = WpfUtils.FindAncestor<DataGridCell>(box);
            if (cell != null)
            {
                cell.IsEditing = false;
            }
        }

        /// <summary>
        /// Sets or clears one weekday flag on the command from a check box whose Tag holds that
        /// Weekdays value.
        /// </summary>
        private void Weekday_CheckedChanged(object theSender, RoutedEventArgs e)
        {
            CheckBox box = theSender as CheckBox;
            TplCmd cmd = box.DataContext as TplCmd;
            // Box.Tag must be a Weekdays value and DataContext a TplCmd.
            Weekdays day = (Weekdays)box.Tag;

            if ((bool)box.IsChecked)
            {
                cmd.CmdWeekdays |= day;
            }
            else
            {
                // Clearing goes through int arithmetic: a mask of 5 with a day flag of 4 gives 5 &
                // ~4 = 1.
                int cmdValue = (int)cmd.CmdWeekdays;
                cmdValue &= ~(int)day;
                cmd.CmdWeekdays = (Weekdays)cmdValue;
            }
        }

        /// <summary>
        /// Shared key filter for the number cells: Return validates the text against the given
        /// range, and other keys are limited to digits and editing keys.
        /// </summary>
        private void Handle_NumberKey(TextBox theBox, KeyEventArgs theEvent, int theMinValue, int theMaxValue)
        {
            if (theBox != null)
            {
                // A valid value on Return ends the edit and hides the caret; an invalid one leaves
                // the key unhandled so the box stays in edit mode.
                if (theEvent.Key == Key.Return)
                {
                    // handle return to prevent item from being deselected
                    theEvent.Handled = WpfUtils.ValidateTextBoxInt(theBox, theMinValue, theMaxValue);
                    // ValidateTextBoxInt decides whether Return is consumed.
                    if (theEvent.Handled)
                    {
                        this.dgTemplates.CancelEdit();
                        theBox.CaretBrush = Brushes.Transparent;
                        return;
                    }
                }
                else if (theEvent.Key != Key.Delete && theEvent.Key != Key.Back && theEvent.Key != Key.Left && theEvent.Key != Key.Right)
                {
                    // this prevents inputting non-numeric keys but allows to clear the field
                    theEvent.Handled = (theEvent.Key < Key.D0 || Key.D9 < theEvent.Key) && (theEvent.Key < Key.NumPad0 || Key.NumPad9 < theEvent.Key);
                }

                // Reached for every key except a valid Return, so the caret shows again while
                // typing.
                theBox.CaretBrush = null;
            }
        }

        /// <summary>
        /// On focus loss a value in range is written to the binding source; the grid edit is
        /// cancelled in both cases, so invalid text never gets to the command through this method.
        /// </summary>
        private void Handle_EditLostFocus(TextBox theBox, RoutedEventArgs theEvent, int theMinValue, int theMaxValue)
        {
            if (theBox != null)
            {
                // Example for minutes: 45 within 0 to 59 updates the source, 75 only cancels the
                // edit.
                if (WpfUtils.ValidateTextBoxInt(theBox, theMinValue, theMaxValue))
                {
                    BindingExpression bindingExpression = theBox.GetBindingExpression(TextBox.TextProperty);
                    bindingExpression.UpdateSource();
                    theEvent.Handled = true;
                    theBox.CaretBrush = Brushes.Transparent;
                }

                this.dgTemplates.CancelEdit();
            }
        }


        /// <summary>
        /// Uses the range of the row's function: 1 to 16 for CallScene and 0 to 100 for other
        /// functions.
        /// </summary>
        private void Number_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The value from WpfUtils.GetDataGridRowIndex is lowered by one before it is used as
            // an item index; 0 or less does nothing.
            int rowIndex = WpfUtils.GetDataGridRowIndex(this.dgTemplates);if (rowIndex > 0)
            {
                TplCmd cmd = this.dgTemplates.Items[rowIndex - 1] as TplCmd;
                if (cmd != null)
                {
                    if (cmd.CmdFunc == TplFunc.CallScene)
                    {
                        Handle_NumberKey(sender as TextBox, e, 1, DeviceWrapper.MAX_SCENES);
                    }
                    else
                    {
                        Handle_NumberKey(sender as TextBox, e, 0, 100);
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup and ranges as Number_PreviewKeyDown, applied when the value box loses focus.
        /// </summary>
        private void Value_LostFocus(object sender, RoutedEventArgs e)
        {
            int rowIndex = WpfUtils.GetDataGridRowIndex(this.dgTemplates); if (rowIndex > 0)
            {
                TplCmd cmd = this.dgTemplates.Items[rowIndex - 1] as TplCmd;
                if (cmd != null)
                {
                    if (cmd.CmdFunc == TplFunc.CallScene)
                    {
                        Handle_EditLostFocus(sender as TextBox, e, 1, DeviceWrapper.MAX_SCENES);
                    }
                    else
                    {
                        Handle_EditLostFocus(sender as TextBox, e, 0, 100);
                    }
                }
            }
        }

        /// <summary>
        /// Hours are accepted from 0 to 23.
        /// </summary>
        private void Hour_KeyDown(object sender, KeyEventArgs e)
        {
            Handle_NumberKey(sender as TextBox, e, 0, 23);
        }

        private void Hour_LostFocus(object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, 0, 23);
        }

        /// <summary>
        /// Minutes are accepted from 0 to 59.
        /// </summary>
        private void Minute_KeyDown(object sender, KeyEventArgs e)
        {
            Handle_NumberKey(sender as TextBox, e, 0, 59);
        }

        private void Minute_LostFocus(object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, 0, 59);
        }

        /// <summary>
        /// Return commits the description text to its source at once; other keys are left alone.
        /// </summary>
        private void Description_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                BindingExpression bindingExpression = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
                bindingExpression.UpdateSource();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits the description text to its source when the box loses keyboard focus.
        /// </summary>
        private void Description_LostFocus(object sender, RoutedEventArgs e)
        {
            BindingExpression bindingExpression = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
            bindingExpression.UpdateSource();
            e.Handled = true;
        }
        #endregion

        #region ### helpers ###

        /// <summary>
        /// Removes the grid's drag handlers while a fade drop-down is open.
        /// </summary>
        private void OnDropDownOpened(object sender, EventArgs e)
        {
            if ((sender is ComboBox) && (sender as ComboBox).IsDropDownOpen)
            {
                // stop mouse drag handling while the drop down is open
                this.dgTemplates.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
                this.dgTemplates.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            }
        }

        /// <summary>
        /// Re-attaches the drag handlers once the drop-down closes; each close adds one
        /// subscription per handler.
        /// </summary>
        private void OnDropDownClosed(object sender, EventArgs e)
        {
            if ((sender is ComboBox) && !(sender as ComboBox).IsDropDownOpen)
            {
                // make it mouse controlled
                this.dgTemplates.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
                this.dgTemplates.PreviewMouseMove += Ctrl_PreviewMouseMove;
            }
        }

        /// <summary>
        /// Completion for export: re-enables the whole view, which CmdExport_Execute disabled.
        /// </summary>
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            this.IsEnabled = true;
        }
        #endregion

        /// <summary>
        /// A change of the selected template raises SelectableItems so bindings that use that name
        /// read again.
        /// </summary>
        private void comboTplItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged("SelectableItems");
        }
        #region ### INotifyPropertyChanged interface ###
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string thePropertyName = null)
        {
            // Copying the delegate first means a subscriber that removes itself in between cannot
            // cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(thePropertyName);
                handler(this, e);
            }
        }
        #endregion

        #region ### commands ###
        /// <summary>
        /// Routed commands without a key gesture; each name has the same prefix as its Execute and
        /// CanExecute handlers in this class.
        /// </summary>
        public static readonly Command CmdColor = Command.Create("CmdColor", ModifierKeys.None, Key.None);
        public static readonly Command CmdAdd = Command.Create("CmdAdd", ModifierKeys.None, Key.None);
        public static readonly Command CmdInsert = Command.Create("CmdInsert", ModifierKeys.None, Key.None);
        public static readonly Command CmdCopy = Command.Create("CmdCopy", ModifierKeys.None, Key.None);
        public static readonly Command CmdSortTime = Command.Create("CmdSortTime", ModifierKeys.None, Key.None);
        public static readonly Command CmdSortFunc = Command.Create("CmdSortFunc", ModifierKeys.None, Key.None);
        public static readonly Command CmdDeleteItem = Command.Create("CmdDeleteItem", ModifierKeys.None, Key.None);
        public static readonly Command CmdTest = Command.Create("CmdTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdGroupTest = Command.Create("CmdGroupTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdImport = Command.Create("CmdImport", ModifierKeys.None, Key.None);
        public static readonly Command CmdExport = Command.Create("CmdExport", ModifierKeys.None, Key.None);
        public static readonly Command CmdEmpty = Command.Create("CmdEmpty", ModifierKeys.None, Key.None);
        #endregion
    }
}
