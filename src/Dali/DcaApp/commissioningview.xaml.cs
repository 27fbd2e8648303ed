/*
 * Code-behind of a WPF view for commissioning DALI control gear on the active channel of a
 * ChannelManager bound as DataContext. Mouse handlers shared by the ECG data grid and two tree
 * views (groups and unassigned devices) start drags that carry a DragInfo. Each target's
 * DragEnter, DragOver and Drop handlers then use the source control and item type to assign,
 * unassign, regroup or unlink ECGs. Routed command handlers and toolbar or menu clicks build
 * ETSParameters.CommandProp commands and send them through the channel, either at once or inside a
 * ProgressTask that disables the view until BackgroundWork_Completed runs. The fields mIsDragging
 * and IsEditing keep dragging and cell editing from overlapping, and mVisibleDetailRow keeps at
 * most one detail row open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dali.Localization;
using Knx.Ets.Sdk.Utils;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for CommissioningView.xaml
    /// </summary>
    public partial class CommissioningView : UserControl
    {
        /// <summary>
        /// Position of the last left button press on any of the three drag sources, taken relative
        /// to the window root; Ctrl_PreviewMouseMove measures the drag distance from this point.
        /// </summary>
        private Point mStartPoint;
        /// <summary>
        /// True only while DragDrop.DoDragDrop runs inside one of the StartDrag methods; it stops
        /// the move handler from starting a second drag and makes DataGrid_BeginEdit cancel cell
        /// editing, and both finally blocks reset it even when the drag throws.
        /// </summary>
        private bool mIsDragging;
        /// <summary>
        /// Row whose details pane is currently open, or null; DataGridRow_DblClicked toggles it and
        /// DataGrid_StartDrag closes it before a drag begins.
        /// </summary>
        private DataGridRow mVisibleDetailRow;

        // Routed Commands
        public static readonly Command CmdExport = Command.Create(nameof(CmdExport));
        public static readonly Command CmdImport = Command.Create(nameof(CmdImport));
        /// <summary>
        /// Its parameter becomes the mode of SwitchBroadcast: 1 is full on, 2 is blink, any higher
        /// value blinks with the reset value, and anything else sends SetAllEcg with value 0.
        /// </summary>
        public static readonly Command CmdBroadcast = Command.Create(nameof(CmdBroadcast));
        /// <summary>
        /// Executed by CmdSwitchEcg_Execute, which converts the command parameter with
        /// Convert.ToInt32 into the mode used by SwitchLight (1, 2 or 4; any other value sends
        /// SetEcgValue with 0).
        /// </summary>
        public static readonly Command CmdSwitchEcg = Command.Create(nameof(CmdSwitchEcg));
        /// <summary>
        /// Its parameter goes to SwitchGroup, whose modes mirror SwitchLight except that blink mode
        /// 2 adds no flag bit to the group index.
        /// </summary>
        public static readonly Command CmdSwitchGroup = Command.Create(nameof(CmdSwitchGroup));
        public static readonly Command CmdUnlinkEcg = Command.Create(nameof(CmdUnlinkEcg));
        /// <summary>
        /// Acts only on the DevECG selected in the unassigned-device tree, after a Yes/No
        /// confirmation.
        /// </summary>
        public static readonly Command CmdDeleteEcg = Command.Create(nameof(CmdDeleteEcg));
        /// <summary>
        /// Sends ConverterInhibit with both parameters 0 over a fresh connection; enabled only
        /// while a connection is available and the manager is idle.
        /// </summary>
        public static readonly Command CmdConverterInhibit = Command.Create(nameof(CmdConverterInhibit));


        public CommissioningView()
        {

            // InitializeComponent creates the named controls (dataGridEcgs, the two tree views,
            // cbAutoBlink) that the Loaded handler wires up, so it has to run first.
            this.InitializeComponent();

            // The wiring happens in Loaded and not here because it reads Parent and DataContext,
            // which are only set once the view has been placed in its host.
            this.Loaded += CommissioningView_Loaded;
        }

        /// <summary>
        /// NOTE: CommissioningView is part of MainArea when main grid is selected
        ///       and part of ChannelView when channel tab is active
        /// </summary>
        private void CommissioningView_Loaded(object sender, RoutedEventArgs e)
        {
            // Set viewport width to aviod flickering scrollbar if not connected -> ECG DataGrid exceeds ChannelView panel
            if ((this.Parent != null) && (this.Parent is ScrollViewer))
            {
                // The view takes the viewport size, not the ScrollViewer's full extent, so it
                // matches the visible area of whichever host it is placed in.
                this.Width = (this.Parent as ScrollViewer).ViewportWidth;
                this.Height = (this.Parent as ScrollViewer).ViewportHeight;
            }

            if (this.DataContext == null)
            {
                // Used when no DataContext was inherited: the parent must then be a MainDialog
                // whose DataContext is a DaliDcaVM, and the view binds to its ActiveDevice. Every
                // other handler casts DataContext to ChannelManager and does nothing when that
                // cast fails.
                this.DataContext = ((this.Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }
            // Each handler is removed before it is added, so a repeated Loaded event (the view is
            // shown again) leaves exactly one subscription and a drop is not handled twice.
            // ECG dragging/dropping
            this.dataGridEcgs.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
            this.dataGridEcgs.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
            this.dataGridEcgs.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            this.dataGridEcgs.PreviewMouseMove += Ctrl_PreviewMouseMove;
            this.dataGridEcgs.DragOver -= DataGrid_DragOver;
            this.dataGridEcgs.DragOver += DataGrid_DragOver;
            this.dataGridEcgs.Drop -= DataGrid_Drop;
            this.dataGridEcgs.Drop += DataGrid_Drop;
            this.dataGridEcgs.ContextMenuOpening -= DataGridEcgs_ContextMenuOpening;
            this.dataGridEcgs.ContextMenuOpening += DataGridEcgs_ContextMenuOpening;

            // Treeview ECG Groups
            this.treeViewGroups.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
            // The groups tree uses the same press and move handlers as the grid, so a drag can
            // start from any of the three controls, while each control keeps its own DragEnter,
            // DragOver and Drop rules.
            this.treeViewGroups.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
            this.treeViewGroups.PreviewMouseRightButtonDown -= TreeView_PreviewMouseRightButtonDown;
            this.treeViewGroups.PreviewMouseRightButtonDown += TreeView_PreviewMouseRightButtonDown;
            this.treeViewGroups.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            this.treeViewGroups.PreviewMouseMove += Ctrl_PreviewMouseMove;
            this.treeViewGroups.DragEnter -= TreeViewGroups_DragEnter;
            this.treeViewGroups.DragEnter += TreeViewGroups_DragEnter;
            this.treeViewGroups.DragOver -= TreeViewGroups_DragOver;
            this.treeViewGroups.DragOver += TreeViewGroups_DragOver;
            this.treeViewGroups.Drop -= TreeViewGroups_Drop;
            this.treeViewGroups.Drop += TreeViewGroups_Drop;

            // Treeview Unassigned ECGs
            this.treeViewDeviceItems.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
            this.treeViewDeviceItems.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
            this.treeViewDeviceItems.PreviewMouseRightButtonDown -= TreeView_PreviewMouseRightButtonDown;
            this.treeViewDeviceItems.PreviewMouseRightButtonDown += TreeView_PreviewMouseRightButtonDown;
            this.treeViewDeviceItems.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            this.treeViewDeviceItems.PreviewMouseMove += Ctrl_PreviewMouseMove;
            this.treeViewDeviceItems.DragEnter -= TreeViewDeviceItems_DragEnter;
            this.treeViewDeviceItems.DragEnter += TreeViewDeviceItems_DragEnter;
            this.treeViewDeviceItems.DragOver -= TreeViewDeviceItems_DragOver;
            this.treeViewDeviceItems.DragOver += TreeViewDeviceItems_DragOver;
            this.treeViewDeviceItems.Drop -= TreeViewDeviceItems_Drop;
            this.treeViewDeviceItems.Drop += TreeViewDeviceItems_Drop;
            this.treeViewDeviceItems.ContextMenuOpening -= TreeViewDeviceItems_ContextMenuOpening;
            this.treeViewDeviceItems.ContextMenuOpening += TreeViewDeviceItems_ContextMenuOpening;

            // auto blink
            this.cbAutoBlink.SelectedIndex = 0;
            // The combo box index serves as the auto-blink mode. 0 is off. Any higher index makes
            // selecting a device in the unassigned tree blink it, and index 1 also enables the
            // neighbour selection after a drop from that tree onto the grid.
            this.cbAutoBlink.SelectionChanged -= CbAutoBlink_SelectionChanged;
            this.cbAutoBlink.SelectionChanged += CbAutoBlink_SelectionChanged;

            // Runs on each Loaded after the event wiring; the Execute and CanExecute handlers in
            // this class follow the CmdName_Execute and CmdName_CanExecute naming of the static
            // commands above.
            Command.RegisterBindings(this);
        }

        // Show the context menu even if the items aren't selected
        private void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click does not select a tree item on its own. The item under the cursor is
            // found by walking up from the clicked visual and is then focused and selected, so the
            // ContextMenuOpening and CanExecute handlers, which read SelectedItem, act on that
            // item. Clicks on empty space leave the selection unchanged.
            TreeViewItem treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(e.OriginalSource as
                DependencyObject);
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                treeViewItem.IsSelected = true;
            }
        }

        #region DataGrid drag handling

        /// <summary>
        /// Drops onto the grid are accepted only from the two tree views; a drag inside the grid
        /// itself gets None. The event is marked handled only when DragInfo data is present, so
        /// foreign data keeps its default handling.
        /// </summary>
        private void DataGrid_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                if ((dragInfo.Src == this.treeViewDeviceItems) || (dragInfo.Src == this.treeViewGroups))
                {
                    e.Effects = DragDropEffects.Move;
                }
                e.Handled = true;
            }
        }

        private void DataGrid_StartDrag(DataGrid theSender, MouseEventArgs e)
        {
            // Called from Ctrl_PreviewMouseMove once the pointer has passed the drag threshold
            // over a row. DoDragDrop blocks until the drop finishes, which is why mIsDragging can
            // safely be reset in finally. Nothing is dragged when no row is selected.
            mIsDragging = true;
            try
            {
                if (theSender.SelectedItems.Count > 0)
                {
                    DataObject data;
                    // With several rows selected the whole SelectedItems list is dragged,
                    // otherwise the single item, so drop targets must handle both. Example: three
                    // selected rows give DragInfo(SelectedItems, grid, 3); one row gives
                    // DragInfo(item, grid) with Count 1.
                    if (theSender.SelectedItems.Count > 1)
                    {
                        var draggedItems = theSender.SelectedItems;
                        data = new DataObject(new DragInfo(draggedItems, theSender, draggedItems.Count));
                    }
                    else
                    {
                        object draggedItem = theSender.SelectedItem;
                        data = new DataObject(new DragInfo(draggedItem, theSender));
                    }
                    // The allowed effects depend on the button: a right-button drag offers Scroll,
                    // Copy and Move, a left-button drag offers only Move. The drop targets in this
                    // view only ever set Move or None.
                    if (data != null)
                    {
                        // Close ECG info expander
                        if (mVisibleDetailRow != null)
                        {
                            // mVisibleDetailRow is cleared as well, so a later double click does
                            // not treat this row as still open.
                            mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
                            mVisibleDetailRow = null;
                        }

                        // "Move" == default, "Copy" == CTRL, "Link" == SHIFT
                        DragDrop.DoDragDrop(theSender, data, e.RightButton == MouseButtonState.Pressed ? DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.Move);
                    }
                    e.Handled = true;
                }
            }
            finally
            {
                mIsDragging = false;
            }
        }

        private void DataGrid_Drop(object sender, DragEventArgs e)
        {
            // There are two cases, decided by source. ECGs or whole groups dragged from the groups
            // tree are unlinked from their groups. An item from any other control is assigned to
            // the ECG row under the drop point. The event is marked handled whenever DragInfo is
            // present, even if nothing changed.
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                if (dragInfo != null)
                {
                    // mgr is used only on the assignment path; the unlinking path works on the
                    // dragged objects alone.
                    ChannelManager mgr = this.DataContext as ChannelManager;
                    if (dragInfo.Src == this.treeViewGroups)
                    {
                        // Unassign ECGs from groups
                        if (dragInfo.DraggedItem is ECG)
                        {
                            (dragInfo.DraggedItem as ECG).UnlinkGroup();
                        }
                        else if (dragInfo.DraggedItem is Group)
                        {
                            // Dropping a group unlinks each of its ECGs one at a time; this code
                            // does not remove the group object itself.
                            foreach (ECG childEcg in (dragInfo.DraggedItem as Group).ECGs)
                            {
                                childEcg.UnlinkGroup();
                            }
                        }
                    }
                    else
                    {
                        var dest = sender as DataGrid;
                        // The target row is found by hit testing at the drop point and walking up
                        // to the enclosing DataGridRow; that row's DataContext is the drop target.
                        Point p = e.GetPosition(dest);

                        // Find visual element at position to set drag target
                        HitTestResult res = VisualTreeHelper.HitTest(dest, p);
                        DataGridRow row = WpfUtils.FindAncestor<DataGridRow>(res.VisualHit);
                        if (row != null)
                        {
                            ControllerItem dropTarget = row.DataContext as ControllerItem;
                            if ((dropTarget != null) && (dropTarget is ECG))
                            {
                                ECG ecgTarget = dropTarget as ECG;
                                // ECGs from other tree views can be assigned directly if type is matching
                                if ((dragInfo.Src != dataGridEcgs) || (ecgTarget == dragInfo.DraggedItem))
                                {
                                    // Assignment proceeds when the dragged item comes from another
                                    // control, or when it is the very row it was dropped on. Only
                                    // a DevECG is assigned; any other dragged item, such as a
                                    // multi-row list, skips straight to the selection change
                                    // below.
                                    DevECG ecg = dragInfo.DraggedItem as DevECG;
                                    if (ecg != null)
                                    {
                                        // DALI device type matching
                                        if (ecgTarget.MatchType(ecg))
                                        {
                                            //auto blink after rearrange.
                                            if (dragInfo.Src == this.treeViewDeviceItems
                                                && (this.cbAutoBlink.SelectedIndex == 1))
                                            {
                                                // With auto blink at index 1 and the drag coming
                                                // from the unassigned-device tree, the tree
                                                // selection moves to a neighbouring device, and
                                                // TreeViewDeviceItems_SelectedItemChanged then makes
                                                // that neighbour blink. A lone device has no
                                                // neighbour, so it gets mode 4 (blink and reset)
                                                // instead.
                                                if (this.treeViewDeviceItems.Items.Count == 1)
                                                {
                                                    SwitchLight(4, ecg);
                                                }
                                                else
                                                {
                                                    // The item after the dropped one is chosen, stepping
                                                    // back by two at the end. With 4 items and the
                                                    // dropped ECG at index 3: 3 + 1 = 4 exceeds 3, so
                                                    // index 2 is selected. At index 1, index 2 is
                                                    // selected. If the ECG is not in the list, IndexOf
                                                    // gives -1 and index 0 is used.
                                                    int curIndex = this.treeViewDeviceItems.Items.IndexOf(ecg);
                                                    curIndex += 1;
                                                    if (curIndex > this.treeViewDeviceItems.Items.Count - 1)
                                                    {
                                                        curIndex -= 2;
                                                    }
                                                    var nextItem = this.treeViewDeviceItems.Items[curIndex];


                                                    // ContainerFromItem returns null when no container
                                                    // has been generated for the item (for example,
                                                    // under virtualization), and then nothing is
                                                    // selected.
                                                    if (this.treeViewDeviceItems.ItemContainerGenerator.ContainerFromItem(nextItem) is TreeViewItem nextContainer)
                                                    {
                                                        nextContainer.IsSelected = true;
                                                    }
                                                }
                                            }
                                            // The neighbour is chosen and blinked before this
                                            // call, so it is picked from the tree contents as they
                                            // were before the assignment.
                                            mgr.ActiveChannel.AssignEcg(ecgTarget, ecg);
                                        }
                                        else
                                        {
                                            // A type mismatch only informs the user; the dialog
                                            // result is ignored and nothing is assigned.
                                            MessageBox.Show(
                                                Window.GetWindow(mgr.Context.View),
                                                XmlLangDictionary.Get("MSGBOX_TEXT_MATCHERR", "Device type does not match ETS configuration. Assignment ignored."),
                                                XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                MessageBoxButton.OKCancel,
                                                MessageBoxImage.Hand);
                                        }
                                    }
                                }
                                // The target row becomes the grid selection after every drop on an
                                // ECG row, whether or not an assignment took place.
                                this.dataGridEcgs.SelectedItem = ecgTarget;
                            }
                        }
                    }
                }
                e.Handled = true;
            }
        }

        private void DataGridEcgs_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Check for empty data grid rows
            if (dataGridEcgs.SelectedItem != null)
            {
                // ecgContextMenu is a resource shared with the unassigned-device tree, which
                // toggles the same last two entries the opposite way. From the grid, the
                // second-to-last entry is shown only when the ECG has a group, and the last entry
                // is hidden. Both handlers index from the end, so these two entries must stay last
                // in the menu.
                ECG ecg = dataGridEcgs.SelectedItem as ECG;

                // Context menu item visibility depends on assignment status
                ContextMenu ecgCtxMenu = (ContextMenu)this.Resources["ecgContextMenu"];
                (ecgCtxMenu.Items[ecgCtxMenu.Items.Count - 2] as MenuItem).Visibility = ecg.HasGroup ? Visibility.Visible : Visibility.Collapsed;
                (ecgCtxMenu.Items[ecgCtxMenu.Items.Count - 1] as MenuItem).Visibility = Visibility.Collapsed;
            }
            else
            {
                // Marking the event handled when nothing is selected keeps the menu from opening
                // over an empty grid area.
                e.Handled = true;
            }
        }

        private void DataGridRow_DblClicked(object sender, MouseButtonEventArgs e)
        {
            // Toggles the details pane of the double-clicked row when its ECG is assigned; any
            // open row is collapsed first. Example: with A open, double-clicking B closes A and
            // opens B; double-clicking B again closes it and sets mVisibleDetailRow to null.
            var ecg = dataGridEcgs.SelectedItem as ECG;
            if (ecg != null)
            {
                // Close opened info field first
                if (mVisibleDetailRow != null)
                {
                    mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
                }
                // Open info field if assigned
                if (ecg.IsAssigned)
                {
                    var row = sender as DataGridRow;
                    if (mVisibleDetailRow != row)
                    {
                        row.DetailsVisibility = Visibility.Visible;
                        mVisibleDetailRow = row;
                    }
                    else
                    {
                        mVisibleDetailRow = null;
                    }
                }
            }
        }

        private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
        {
            // When focus lands on a cell that contains a Control, the grid enters edit mode and
            // focus moves into that control, so editing starts without a second click. Cells
            // without a Control child are left alone.
            if (e.OriginalSource is DataGridCell)
            {
                var control = WpfUtils.GetFirstVisualChild<Control>(e.OriginalSource as DataGridCell);
                if (control != null)
                {
                    (sender as DataGrid).BeginEdit(e);
                    control.Focus();
                }
            }
        }
        #endregion

        #region Generic drag handling
        // Store starting point for Mouse move handler
        private void Ctrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the window root (null), so it can be compared with
            // the position read in Ctrl_PreviewMouseMove whichever control raised the event.
            mStartPoint = e.GetPosition(null);
        }

        private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while no cell is being edited and no drag is running. The event
            // is marked handled only when a drag actually starts, so ordinary mouse moves still
            // reach the controls.
            if (!IsEditing && !mIsDragging)
            {
                if ((e.LeftButton == MouseButtonState.Pressed) || (e.RightButton == MouseButtonState.Pressed))
                {
                    // Presses on scroll bar parts (thumb, track, repeat buttons) or on the
                    // ScrollViewer itself must not start a drag; otherwise scrolling a list would
                    // drag its selected item.
                    if ((e.OriginalSource is System.Windows.Controls.Primitives.Thumb) ||
                        (e.OriginalSource is System.Windows.Controls.ScrollViewer) ||
                        (e.OriginalSource is System.Windows.Controls.Primitives.Track) ||
                        (e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton))
                    {
                        return;
                    }
                    Point mousePos = e.GetPosition(null);
                    Vector diff = mStartPoint - mousePos;

                    // The drag begins once the pointer has moved beyond the system drag threshold
                    // on either axis. For example, with a threshold of 4, a 5-pixel horizontal
                    // move starts a drag, while 3 pixels on both axes does not.
                    if ((Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                        (Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        // The hit test uses coordinates relative to the sender, and a drag starts
                        // only over a TreeViewItem or DataGridRow, not over empty space. The
                        // dragged data is the current selection, which is not necessarily the item
                        // under the pointer.
                        Point pos = e.GetPosition(sender as IInputElement);
                        HitTestResult res = VisualTreeHelper.HitTest(sender as Visual, pos);

                        if (res != null && res.VisualHit != null)
                        {
                            if (sender is TreeView)
                            {
                                if (WpfUtils.FindAncestor<TreeViewItem>(res.VisualHit) != null)
                                {
                                    Treeview_StartDrag(sender as TreeView, e);
                                    e.Handled = true;
                                }
                            }
                            else if ((sender is DataGrid) && (WpfUtils.FindAncestor<DataGridRow>(res.VisualHit) != null))
                            {
                                DataGrid_StartDrag(sender as DataGrid, e);
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region TreeViewGroups drag handling
        private void Treeview_StartDrag(TreeView theSender, MouseEventArgs e)
        {
            // Drags the selected tree item (a group, an ECG within a group, or an unassigned
            // device) with Count 1; tree drags carry one item, never a collection. Nothing happens
            // when no item is selected.
            mIsDragging = true;
            try
            {
                object item = theSender.SelectedItem;
                if (item != null)
                {
                    DataObject data = new DataObject(new DragInfo(item, theSender));
                    if (data != null)
                    {
                        try
                        {
                            // "Move" == default, "Copy" == CTRL, "Link" == SHIFT
                            DragDrop.DoDragDrop(theSender, data, e.RightButton == MouseButtonState.Pressed ? DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.Move);
                        }
                        catch (ArgumentOutOfRangeException)
                        { // DoDragDrop disturbed by context switching of parent frame dispatcher (dev from ETS to DCA)
                            ;
                        }
                    }
                    e.Handled = true;
                }
            }
            finally
            {
                mIsDragging = false;
            }
        }

        private void TreeViewGroups_DragEnter(object sender, DragEventArgs e)
        {
            // On entering the groups tree, a drag from the ECG grid or from this tree itself gets
            // Move, and a drag from the unassigned-device tree gets None. TreeViewGroups_DragOver
            // additionally rules out moving whole groups within the tree.
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                // Source of drag and target determines drag and drop handling
                if ((dragInfo.Src == this.dataGridEcgs) ||
                    (dragInfo.Src == sender))
                {
                    e.Effects = DragDropEffects.Move;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
                e.Handled = true;
            }
        }

        private void TreeViewGroups_DragOver(object sender, DragEventArgs e)
        {
            // DragOver only ever lowers the effect to None: for drags from the device tree, and
            // for groups dragged within this tree. Other drags keep the effect the event arrived
            // with. Exceptions while reading the data are swallowed, so the drag loop continues.
            try
            {
                if (e.Data.GetDataPresent(typeof(DragInfo)))
                {
                    DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                    // Source of drag and target determines drag and drop handling
                    if ((dragInfo.Src == this.treeViewDeviceItems) ||
                        (dragInfo.Src == this.treeViewGroups && dragInfo.DraggedItem is Group))
                    {
                        e.Effects = DragDropEffects.None;
                    }
                    e.Handled = true;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns true when the user declines the warning that group addresses may be unlinked.
        /// The dialog appears only when there is no manager or when the active channel allows
        /// notifications; with notifications off it returns false and the assignment goes ahead
        /// without asking.
        /// </summary>
        private bool abortGroupAssign()
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if ((mgr == null || mgr.ActiveChannel.AllowNotification) && !MsgBox.showDialog(mgr.ActiveChannel, XmlLangDictionary.Get("DIALOG_CAPTION_WARN", "Warning"),
                XmlLangDictionary.Get("MSGBOX_TEXT_DELETEGROUPADDRESS", "This modification may unlink group addresses!\nDo you really want to continue?")))
            {
                return true;
            }

            return false;
        }

        private void TreeViewGroups_Drop(object sender, DragEventArgs e)
        {
            // Dropping on a group, or on an ECG inside a group, adds the dragged ECGs to that
            // group; an ECG target is first replaced by its Group. Any other target, such as empty
            // space, ignores the drop.
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                var dest = sender as TreeView;
                Point p = e.GetPosition(dest);

                // Find visual element at position to set drag target
                HitTestResult res = VisualTreeHelper.HitTest(dest, p);
                TreeViewItem treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(res.VisualHit);
                if (treeViewItem != null)
                {
                    ControllerItem dropTarget = treeViewItem.DataContext as ControllerItem;
                    if (dropTarget != null)
                    {
                        if (dropTarget is ECG)
                        {
                            // When this ECG's Group is null, the target is no longer a Group and
                            // the drop is ignored.
                            dropTarget = (dropTarget as ECG).Group;
                        }
                        if (dropTarget is Group)
                        {
                            Group groupTarget = (dropTarget as Group);
                            if (dragInfo.DraggedItem is IEnumerable)
                            {
                                // Only the first ECG without a group triggers the warning, and its
                                // answer then covers the rest. Example with [A (has group), B (no
                                // group), C (no group)]: A is added without a prompt; at B the
                                // warning appears. Declining returns with A already added and B
                                // and C unchanged; confirming adds B and C without another prompt.
                                bool answerForAll = false;
                                foreach (var item in dragInfo.DraggedItem as IEnumerable)
                                {
                                    ECG ecg = item as ECG;
                                    if (ecg != null)
                                    {
                                        if (!answerForAll && !ecg.HasGroup)
                                        {
                                            if (abortGroupAssign())
                                            {
                                                return;
                                            }
                                            answerForAll = true;
                                        }
                                        groupTarget.AddECG(ecg);
                                    }
                                }
                            }
                            else if (dragInfo.DraggedItem is ECG)
                            {
                                ECG ecg = dragInfo.DraggedItem as ECG;
                                if (ecg != null)
                                {
                                    // A single dragged ECG asks for confirmation only when it had
                                    // no group before; moving it from one group to another needs
                                    // no answer.
                                    if (!ecg.HasGroup)
                                    {
                                        if (abortGroupAssign())
                                        {
                                            return;
                                        }
                                    }
                                    groupTarget.AddECG(ecg);
                                }

                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Unassigned devices drag handling

        private void TreeViewDeviceItems_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // From the unassigned-device tree, the last menu entry is shown and the second-to-last
            // is hidden, the reverse of the grid handler; with no selection the menu is
            // suppressed.
            if (treeViewDeviceItems.SelectedItem != null)
            {
                // Context menu item visibility  - unassigned ECG
                ContextMenu ecgCtxMenu = (ContextMenu)this.Resources["ecgContextMenu"];
                (ecgCtxMenu.Items[ecgCtxMenu.Items.Count - 2] as MenuItem).Visibility = Visibility.Collapsed;
                (ecgCtxMenu.Items[ecgCtxMenu.Items.Count - 1] as MenuItem).Visibility = Visibility.Visible;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void TreeViewDeviceItems_DragEnter(object sender, DragEventArgs e)
        {
            // Only ECGs that are currently assigned get Move here; unassigned ECGs, groups and
            // multi-row lists get None. TreeViewDeviceItems_DragOver narrows this further to drags
            // that start in the grid.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                if (dragInfo.DraggedItem is ECG)
                {
                    var ecg = dragInfo.DraggedItem as ECG;
                    if ((ecg != null) && ecg.IsAssigned)
                    {
                        e.Effects = DragDropEffects.Move;
                    }
                }
                e.Handled = true;
            }
        }

        private void TreeViewDeviceItems_DragOver(object sender, DragEventArgs e)
        {
            // Rejects drags that start in either tree view, and unassigned ECGs from anywhere, so
            // an assigned ECG dragged from the grid is the only remaining case. Exceptions while
            // reading the data are swallowed, as in the groups tree.
            try
            {
                if (e.Data.GetDataPresent(typeof(DragInfo)))
                {
                    DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                    // Source of drag and target determines drag and drop handling
                    if ((dragInfo.Src == this.treeViewDeviceItems) ||
                        (dragInfo.Src == this.treeViewGroups))
                    {
                        e.Effects = DragDropEffects.None;
                    }
                    else if (dragInfo.DraggedItem is ECG)
                    {
                        var ecg = dragInfo.DraggedItem as ECG;
                        if ((ecg != null) && (!ecg.IsAssigned))
                        {
                            e.Effects = DragDropEffects.None;
                        }
                    }
                    e.Handled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void TreeViewDeviceItems_Drop(object sender, DragEventArgs e)
        {
            // Returns a single dragged ECG to the unassigned pool through
            // ActiveChannel.UnassignEcg; a dragged collection is not an ECG and is ignored here.
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                DragInfo dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                if (dragInfo.DraggedItem is ECG)
                {
                    var ecg = dragInfo.DraggedItem as ECG;
                    if (ecg != null)
                    {
                        ChannelManager mgr = this.DataContext as ChannelManager;
                        mgr.ActiveChannel.UnassignEcg(ecg);
                    }
                }
            }
        }
        /// <summary>
        /// With auto blink on (any index above 0), selecting a DevECG in the device tree sends it
        /// mode 2 (blink). This is also how the neighbour picked in DataGrid_Drop starts blinking.
        /// </summary>
        private void TreeViewDeviceItems_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // light switch on after selected
            if (sender == this.treeViewDeviceItems && this.treeViewDeviceItems.SelectedItem != null)
            {
                DevECG light = this.treeViewDeviceItems.SelectedItem as DevECG;
                if (light != null)
                {
                    if (cbAutoBlink.SelectedIndex > 0)
                    {
                        SwitchLight(2, light);
                    }
                }
            }
        }

        private void CbAutoBlink_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the auto-blink setting applies at once to the device currently selected:
            // index 0 sends mode 4 (blink and reset) and any other index sends mode 2. The event
            // is marked handled so the selection change does not bubble further.
            if (this.treeViewDeviceItems.SelectedItem != null)
            {
                DevECG light = this.treeViewDeviceItems.SelectedItem as DevECG;
                if (light != null)
                {
                    if (this.cbAutoBlink.SelectedIndex == 0)
                    {
                        SwitchLight(4, light);
                    }
                    else
                    {
                        SwitchLight(2, light);
                    }
                }
            }
            e.Handled = true;
        }

        #endregion

        #region Import/Export handling

        // Restore
        private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // After an OK confirmation, Restore runs on a ProgressTask whose indicator is the host
            // view's DataContext. The DoWork sender is cast to IProgressIndicator for logging, and
            // this view stays disabled until BackgroundWork_Completed runs.
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_RESTORE_CONFIRM", "All device data will be overwritten! \nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    task.DoWork += delegate (object worker, DoWorkEventArgs param)
                    {
                        (worker as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_RESTORE", "Restoring device data"));
                        mgr.ActiveChannel.Restore(worker as IProgressIndicator);
                    };
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                    // The argument passed to RunWorkerAsync is not read by the delegate, which
                    // uses the captured mgr instead.
                    task.RunWorkerAsync(this.DataContext);
                    this.IsEnabled = false;
                }
            }
        }

        // Replace
        private void ReplaceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Same sequence as restore, with ActiveChannel.EasyReplace running on the worker after
            // the confirmation.
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_REPLACE_CONFIRM", "Easy Replace will search for replaceable DALI devices! \nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    task.DoWork += delegate (object worker, DoWorkEventArgs param)
                    {
                        (worker as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_REPLACE", "Replacing device data"));
                        mgr.ActiveChannel.EasyReplace(worker as IProgressIndicator);
                    };
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                    task.RunWorkerAsync(this.DataContext);
                    this.IsEnabled = false;
                }
            }
        }

        // Import
        private void ImportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Order of steps: confirm the overwrite, pick a file, then load and apply it on the
            // worker. Cancelling either dialog, or ending with an empty file name, starts nothing.
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_TEXT_CONFIRM", "All data will be overridden! \nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    OpenFileDialog openDialog = new OpenFileDialog();
                    openDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
                    openDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
                    openDialog.FilterIndex = 1;
                    var result = openDialog.ShowDialog();
                    // ShowDialog returns a nullable bool; only an explicit true together with a
                    // non-empty file name starts the import.
                    if (result.HasValue && result.Value && !string.IsNullOrEmpty(openDialog.FileName))
                    {

                        var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                        task.DoWork += delegate (object worker, DoWorkEventArgs param)
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            // With XmlResolver set to null, external resources that the file
                            // references, such as DTDs or external entities, are not resolved
                            // while loading.
                            xmlDoc.XmlResolver = null;
                            xmlDoc.Load(openDialog.FileName);
                            // Only the root element is passed on; the channel is initialized from
                            // it, with progress reported through the worker.
                            mgr.ActiveChannel.Initialize(xmlDoc.DocumentElement, worker as IProgressIndicator);
                        };
                        task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                        task.RunWorkerAsync(this.DataContext);
                        this.IsEnabled = false;
                    }
                }
            }
        }

        // Export
        private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Export asks for the same overwrite confirmation as import before the save dialog;
            // serializing the channel and writing the file both happen on the worker thread.
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View), XmlLangDictionary.Get("MSGBOX_TEXT_CONFIRM", "All data will be overridden! \nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    SaveFileDialog saveDialog = new SaveFileDialog();
                    saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
                    saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
                    saveDialog.FilterIndex = 1;
                    var result = saveDialog.ShowDialog();
                    if (result.HasValue && result.Value && !string.IsNullOrEmpty(saveDialog.FileName))
                    {
                        var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                        task.DoWork += delegate (object worker, DoWorkEventArgs param)
                        {
                            mgr.ActiveChannel.Serialize().Save(saveDialog.FileName);
                        };
                        task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                        task.RunWorkerAsync(this.DataContext);
                        this.IsEnabled = false;
                    }
                }
            }
        }
        #endregion

        #region Toolbar button handlers
        private void Commissioning_Click(object sender, RoutedEventArgs e)
        {
            // Starts commissioning on a worker with the ChannelManager as its argument;
            // StartCommissioning opens the connection there, and no confirmation is asked.
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                task.DoWork += new DoWorkEventHandler(StartCommissioning);
                task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                task.RunWorkerAsync(this.DataContext);
                this.IsEnabled = false;
            }
            e.Handled = true;
        }

        private void NewInstallation_Click(object sender, RoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                // defaultGroup stays 0 unless confirmActionEx fills it; it is sent as Param2 of
                // the NewInstallation command and reused for the later Synchronize.
                byte defaultGroup = 0;
                int result;
                // With group pre-assignment support, the extended dialog returns a result and a
                // default group; otherwise a plain Yes/No maps to 0 or -1. Any negative result
                // cancels the action.
                if (mgr.GetFirmware(null).HasGroupPreAssign)
                {

                    result = Confirm.confirmActionEx(this.DataContext, XmlLangDictionary.Get("MSGBOX_TITLE_NEWINSTALLATION", "New Installation"), out defaultGroup, XmlLangDictionary.Get("MSGBOX_TEXT_NEWINSTALLATION", "Do you really want to start a new installation?"),
                        false, false, true, false); // Ask for committed groups only if supported
                }
                else
                {
                    if (MessageBox.Show(XmlLangDictionary.Get("MSGBOX_TEXT_NEWINSTALLATION", "Do you really want to start a New Installation?"), XmlLangDictionary.Get("MSGBOX_TITLE_NEWINSTALLATION", "New Installation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        result = 0;
                    }
                    else
                    {
                        result = -1;
                    }
                }
                if (result >= 0)
                {
                    var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    // The worker reads this array by position, {manager, result, defaultGroup};
                    // StartNewInstall uses indices 0 and 2, so the order must not change.
                    object[] param = new object[] { mgr, result, defaultGroup };
                    task.DoWork += new DoWorkEventHandler(StartNewInstall); ;
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                    task.RunWorkerAsync(param);
                    this.IsEnabled = false;
                }
            }
            e.Handled = true;
        }

        private void CmdNewInstall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                // Like the post-install and sync checks, the command is enabled only while a
                // ChannelManager is bound and not busy; the busy state comes from the manager, not
                // from this view's IsEnabled.
                e.CanExecute = (!mgr.IsBusy);
            }
            else
            {
                e.CanExecute = false;
            }

            e.Handled = true;
        }

        private void PostInstallation_Click(object sender, RoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                byte defaultGroup = 0;
                int result;
                // The dialog depends on the firmware. With scene-to-KNX mapping, the extended
                // dialog is used, and its third flag is set only when group pre-assignment is
                // supported. Older firmware uses ConfirmOld, which yields no default group, so 0
                // is sent.
                if (mgr.GetFirmware(null).HasSceneKnxMap)
                {
                    result = mgr.GetFirmware(null).HasGroupPreAssign
                        ? Confirm.confirmActionEx(this.DataContext, XmlLangDictionary.Get("MSGBOX_TITLE_POSTINSTALLATION", "Post Installation"), out defaultGroup, null,
                            true, true, true, false) // Ask for different settings
                        : Confirm.confirmActionEx(this.DataContext, XmlLangDictionary.Get("MSGBOX_TITLE_POSTINSTALLATION", "Post Installation"), out defaultGroup, null,
                            true, true, false, false); // Ask for different settings
                }
                else
                {
                    result = ConfirmOld.confirmAction(XmlLangDictionary.Get("MSGBOX_TITLE_POSTINSTALLATION", "Post Installation"));
                }
                if (result >= 0)
                {
                    var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    // The same positional array as for new installation; here StartPostInstall
                    // also reads index 1 as command flags, so the dialog result must lie in 0 to
                    // 255 for Convert.ToByte.
                    object[] param = new object[] { mgr, result, defaultGroup };
                    task.DoWork += StartPostInstall;
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                    task.RunWorkerAsync(param);
                    this.IsEnabled = false;
                }
            }
        }

        private void CmdPostInstall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (!mgr.IsBusy);
            }
            else
            {
                e.CanExecute = false;
            }

            e.Handled = true;
        }

        private void Sync_Click(object sender, RoutedEventArgs e)
        {
            // Runs StartSynchronizing on a worker with the manager as its argument; unlike the
            // install actions, no confirmation is shown.
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                task.DoWork += new DoWorkEventHandler(StartSynchronizing);
                task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                task.RunWorkerAsync(this.DataContext);
                this.IsEnabled = false;
            }
        }

        private void CmdSync_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                e.CanExecute = (!mgr.IsBusy);
            }
            else
            {
                e.CanExecute = false;
            }

            e.Handled = true;
        }

        private void StatusMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Passes the ChannelManager itself as the worker argument, which GetDeviceStatus reads
            // back from e.Argument.
            var mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                var task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                task.DoWork += GetDeviceStatus;
                task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                task.RunWorkerAsync(mgr);
                this.IsEnabled = false;
            }
        }
        #endregion

        #region Routed command handlers
        private void GetDeviceStatus(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker and keeps a connection open for the duration of UpdateStatusData;
            // any exception is shown through the progress indicator's message box and does not
            // escape the task.
            var mgr = e.Argument as ChannelManager;
            if (mgr != null)
            {
                try
                {
                    using (var cnx = mgr.GetConnection(true))
                    {
                        mgr.ActiveChannel.UpdateStatusData(cnx, sender as IProgressIndicator);
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        private void CmdSwitchEcg_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The target depends on the command source. An element bound to the ChannelManager
            // uses the grid selection, and only when a connection is available. Any other element
            // uses its own DataContext. A DevECG is switched directly and an assigned ECG through
            // its DeviceEcg; an unassigned ECG ends the command without marking it handled.
            ControllerItem item = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)  // "switch all devices" butten
            {
                var mgr = (e.OriginalSource as FrameworkElement).DataContext as ChannelManager;
                if (mgr.IsConnectionAvailable)
                {
                    item = dataGridEcgs.SelectedItem as ControllerItem;
                }
            }
            else
            {
                item = (e.OriginalSource as FrameworkElement).DataContext as ControllerItem;
            }
            if (item != null)
            {
                var ecg = item as DevECG;
                if (ecg == null)
                {
                    if ((item is ECG) && ((item as ECG).IsAssigned))
                    {
                        ecg = (item as ECG).DeviceEcg;
                    }
                    else
                    {
                        return;
                    }
                }
                // e.Parameter goes through Convert.ToInt32, so both the number 2 and the string
                // "2" give mode 2 (blink).
                SwitchLight(Convert.ToInt32(e.Parameter), ecg);
            }
            e.Handled = true;
        }

        private void CmdSwitchEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            // Besides the idle-manager check, a command from the grid needs its selected ECG to be
            // assigned, and one from the device tree needs a selection and an available
            // connection. Other sources pass on the manager check alone.
            bool isAcceptable = (mgr != null) && (!mgr.IsBusy);
            if (isAcceptable)
            {
                if (e.OriginalSource == this.dataGridEcgs)
                {
                    var ecg = dataGridEcgs.SelectedItem as ECG;
                    isAcceptable = (ecg != null) && (ecg.IsAssigned);
                }
                else if (e.OriginalSource == this.treeViewDeviceItems)
                {
                    isAcceptable = (this.treeViewDeviceItems.SelectedItem != null) && (mgr.IsConnectionAvailable);
                }
            }
            e.CanExecute = isAcceptable;
            e.Handled = true;
        }

        private void CmdSwitchGroup_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The group is the DataContext of the element that raised the command; SwitchGroup
            // does nothing when it is not a Group.
            SwitchGroup(Convert.ToInt32(e.Parameter), (e.OriginalSource as FrameworkElement).DataContext as Group);
            e.Handled = true;
        }

        private void CmdSwitchGroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            // Group switching, like broadcast and converter inhibit, needs an available connection
            // as well as an idle manager.
            e.CanExecute = (mgr != null) && (!mgr.IsBusy) && (mgr.IsConnectionAvailable);
            e.Handled = true;
        }

        private void CmdBroadcast_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SwitchBroadcast(Convert.ToInt32(e.Parameter));
            e.Handled = true;
        }

        private void CmdBroadcast_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            e.CanExecute = (mgr != null) && (!mgr.IsBusy) && (mgr.IsConnectionAvailable);
            e.Handled = true;
        }

        private void CmdUnlinkEcg_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Acts on the grid's selected ECG whatever the command source; CmdUnlinkEcg_CanExecute
            // enables it only for an ECG that has a group.
            ECG ecg = dataGridEcgs.SelectedItem as ECG;
            if ((ecg != null) && (ecg.HasGroup))
            {
                ecg.UnlinkGroup();
            }
            e.Handled = true;
        }

        private void CmdUnlinkEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            bool isAcceptable = (mgr != null) && (!mgr.IsBusy);
            if (isAcceptable)
            {
                var ecg = dataGridEcgs.SelectedItem as ECG;
                isAcceptable = (ecg != null) && (ecg.HasGroup);
            }
            e.CanExecute = isAcceptable;
            e.Handled = true;
        }

        // Delete/Initialize ECG from dali master
        // needs post-install if to be addressed again
        private void CmdDeleteEcg_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // After a Yes, RemoveShortAdr is sent with the ECG's index, and the device entry is
            // deleted from the channel only when SendCommand reports success, so a failed send
            // leaves the list unchanged. Exceptions, including a failing connection, are shown in
            // the host view's message box.
            ChannelManager mgr = this.DataContext as ChannelManager;
            DevECG ecg = this.treeViewDeviceItems.SelectedItem as DevECG;
            if (mgr != null && ecg != null)
            {
                if (MessageBox.Show(XmlLangDictionary.Get("MSGBOX_TEXT_INITIALIZEECG", "Do you really want to delete this ECG?\nAfter initialization the ECG can be found via a new postinstalation only!"),
                    XmlLangDictionary.Get("MSGBOX_TITLE_INITIALIZEECG", "Initialize ECG"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (var cnx = mgr.GetConnection(true))
                        {
                            if (mgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.RemoveShortAdr, Param1 = (byte)ecg.Index, Param2 = 0 }, cnx))
                            {
                                mgr.ActiveChannel.DeleteDeviceECG(ecg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mgr.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            e.Handled = true;
        }

        private void CmdDeleteEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            bool isAcceptable = (mgr != null) && (!mgr.IsBusy);
            if (isAcceptable)
            {
                // Enabled only when the device-tree selection is a DevECG, which is exactly what
                // CmdDeleteEcg_Execute needs.
                isAcceptable = this.treeViewDeviceItems.SelectedItem is DevECG;
            }
            e.CanExecute = isAcceptable;
            e.Handled = true;
        }
        private void CmdConverterInhibit_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens its own connection for a single ConverterInhibit command; the boolean result
            // of SendCommand is not used, and only exceptions are reported.
            ChannelManager mgr = this.DataContext as ChannelManager;
            try
            {
                using (var cnx = mgr.GetConnection(true))
                {
                    mgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.ConverterInhibit, Param1 = 0, Param2 = 0 }, cnx);
                }
            }
            catch (Exception ex)
            {
                mgr.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            e.Handled = true;
        }

        private void CmdConverterInhibit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager mgr = this.DataContext as ChannelManager;
            e.CanExecute = (mgr != null) && (!mgr.IsBusy) && (mgr.IsConnectionAvailable);
            e.Handled = true;
        }

        #endregion

        #region Command action methods
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Shared completion handler for every background task started in this view; it
            // re-enables the view that the starter disabled, whatever the task's outcome.
            this.IsEnabled = true;
        }

        private void StartCommissioning(object sender, DoWorkEventArgs e)
        {
            // Worker body for Commissioning_Click: the connection stays open only for the
            // Commissioning call, which receives the progress indicator and false as its last
            // argument.
            var mgr = e.Argument as ChannelManager;
            if (mgr != null)
            {
                using (var cnx = mgr.GetConnection(true))
                {
                    mgr.ActiveChannel.Commissioning(cnx, sender as IProgressIndicator, false);
                }
            }
        }

        private void StartNewInstall(object sender, DoWorkEventArgs e)
        {
            // Unpacks the array built in NewInstallation_Click; param[2] is the default group from
            // the dialog, or 0.
            object[] param = e.Argument as object[];
            ChannelManager mgr = param[0] as ChannelManager;
            if (mgr != null)
            {
                byte defaultGroup = Convert.ToByte(param[2]);
                try
                {
                    using (var cnx = mgr.GetConnection(true))
                    {
                        (sender as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_NEWINSTALL", "Executing new install action"));
                        // All steps run on one connection: send NewInstallation, call InitSync,
                        // wait for the responses (the progress text shows the number of ECGs
                        // found), and only if waiting succeeds run Synchronize with the default
                        // group. A false from the send or the wait ends the sequence without a
                        // message.
                        if (mgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.NewInstallation, Param1 = 0, Param2 = defaultGroup }, cnx))
                        {
                            mgr.ActiveChannel.InitSync();
                            if (mgr.ActiveChannel.WaitForAnswer(cnx, 300, sender as IProgressIndicator,
                                XmlLangDictionary.Get("PROGRESS_FOUNDECG", "Found ECGs...({0})")))
                            {
                                mgr.ActiveChannel.Synchronize(cnx, sender as IProgressIndicator, defaultGroup, false, false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void StartPostInstall(object sender, DoWorkEventArgs e)
        {
            object[] param = e.Argument as object[];
            ChannelManager mgr = param[0] as ChannelManager;
            if (mgr != null)
            {
                // param[1] is the confirm dialog result, reused unchanged as the flag byte in
                // Param1.
                byte confirmFlags = Convert.ToByte(param[1]);
                byte defaultGroup = Convert.ToByte(param[2]);
                try
                {
                    using (var cnx = mgr.GetConnection(true))
                    {
                        (sender as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_POSTINSTALL", "Executing new post-install action"));
                        // The same send, wait, synchronize chain as new installation, but without
                        // InitSync; the progress text takes two counts, removed ECGs as {0} and
                        // found ECGs as {1}.
                        if (mgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.PostInstallation, Param1 = confirmFlags, Param2 = defaultGroup }, cnx))
                        {
                            if (mgr.ActiveChannel.WaitForAnswer(cnx, 300, sender as IProgressIndicator,
                                XmlLangDictionary.Get("PROGRESS_FOUNDECGPOST", "Found ECGs...({1})/Removed ECGs...({0})")))
                            {
                                mgr.ActiveChannel.Synchronize(cnx, sender as IProgressIndicator, defaultGroup, false, false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        private void StartSynchronizing(object sender, DoWorkEventArgs e)
        {
            // Synchronizes with default group 0. Any failure, including a failure to open the
            // connection, is replaced by a generic sync-error message that omits the exception
            // text.
            var mgr = e.Argument as ChannelManager;
            if (mgr != null)
            {
                try
                {
                    using (var cnx = mgr.GetConnection(true))
                    {
                        (sender as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_SYNC", "Executing device synchronization action"));
                        mgr.ActiveChannel.Synchronize(cnx, sender as IProgressIndicator, 0, false, false);
                    }
                }
                catch
                {
                    (sender as IProgressIndicator).ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_TEXT_SYNCERROR", "Check phy. address")), XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
            }
        }

        private void SwitchLight(int theMode, DevECG theLight)
        {
            // Builds one command for a single device: by default SetEcgValue with the device index
            // in Param1 and 0 in Param2. Mode 1 sets Param2 to 255, and modes 2 and 4 switch to
            // Blink with bit 64 or bit 128 ORed into the index. Example: index 5 gives Param1 69
            // for mode 2 and 133 for mode 4. SendCommand receives null as its connection.
            if (theLight != null)
            {
                ChannelManager mgr = this.DataContext as ChannelManager;
                if (mgr != null)
                {
                    try
                    {
                        ETSParameters.CommandProp cmd = new ETSParameters.CommandProp()
                        {
                            Cmd = ETSParameters.DeviceCommand.SetEcgValue,
                            Param1 = (byte)theLight.Index,
                            Param2 = 0
                        };
                        if (theMode == 1) // Set Max
                        {
                            cmd.Param2 = 255;
                        }
                        else if (theMode == 2) // Blink
                        {
                            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                            cmd.Param1 |= 64;
                        }
                        else if (theMode == 4) // Blink & Reset
                        {
                            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                            cmd.Param1 |= 128;
                        }
                        mgr.ActiveChannel.SendCommand(cmd, null);
                    }
                    catch (Exception ex)
                    {
                        mgr.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void SwitchGroup(int theMode, Group theGroup)
        {
            // The same scheme as SwitchLight, using SetGroupValue and the group index, except that
            // mode 2 blinks with the plain index and only mode 4 ORs in 128. Example: group 3
            // gives Param1 3 for mode 2 and 131 for mode 4.
            if (theGroup != null)
            {
                ChannelManager mgr = this.DataContext as ChannelManager;
                if (mgr != null)
                {
                    try
                    {
                        ETSParameters.CommandProp cmd = new ETSParameters.CommandProp()
                        {
                            Cmd = ETSParameters.DeviceCommand.SetGroupValue,
                            Param1 = (byte)theGroup.Index,
                            Param2 = 0
                        };
                        if (theMode == 1) // Full ON
                        {
                            cmd.Param2 = 255;
                        }
                        else if (theMode == 2) // Blink
                        {
                            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                        }
                        else if (theMode == 4) // Blink & Reset
                        {
                            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                            cmd.Param1 |= 128;
                        }
                        mgr.ActiveChannel.SendCommand(cmd, null);
                    }
                    catch (Exception ex)
                    {
                        mgr.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void SwitchBroadcast(int theMode)
        {
            // For broadcast there is no address, so the value travels in Param1: 0 by default, 255
            // for mode 1. Every mode from 2 upward becomes Blink, with Param1 255 for mode 2 and
            // 128 for modes 3, 4 and higher.
            ChannelManager mgr = this.DataContext as ChannelManager;
            if (mgr != null)
            {
                try
                {
                    ETSParameters.CommandProp cmd = new ETSParameters.CommandProp()
                    {
                        Cmd = ETSParameters.DeviceCommand.SetAllEcg,
                        Param1 = 0,
                        Param2 = 0
                    };
                    if (theMode == 1) // Full ON
                    {
                        cmd.Param1 = 255;
                    }
                    else if (theMode >= 2) // Blink / Blink & Reset
                    {
                        cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                        cmd.Param1 = theMode == 2 ? (byte)255 : (byte)128;
                    }
                    mgr.ActiveChannel.SendCommand(cmd, null);
                }
                catch (Exception ex)
                {
                    mgr.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        #endregion

        #region DataGrid editing
        /// <summary>
        /// True between a started cell edit and its CellEditEnding; Ctrl_PreviewMouseMove does not
        /// start a drag while it is set.
        /// </summary>
        public bool IsEditing
        {
            get;
            set;
        }

        private void DataGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // An edit that begins while a drag is running is cancelled, and IsEditing stays false,
            // so the two flags never block each other.
            e.Cancel = mIsDragging;
            if(!e.Cancel)
            {
                IsEditing = true;
            }
        }

        private void DataGrid_EndEdit(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding is raised for both commit and cancel, so the flag is cleared in
            // either case and dragging works again.
            IsEditing = false;
        }
        #endregion

        /// <summary>
        /// Payload placed in the DataObject by both StartDrag methods and read back with
        /// GetData(typeof(DragInfo)); the handlers compare Src by reference with the named controls
        /// to decide what a drop means.
        /// </summary>
        internal class DragInfo
        {
            /// <summary>
            /// Either a single selected item or, for a multi-row grid drag, the grid's
            /// SelectedItems list.
            /// </summary>
            public object DraggedItem
            {
                get;
            }

            public object Src
            {
                get;
            }

            /// <summary>
            /// Number of dragged items: 1 by default, or the selection count for a multi-row grid
            /// drag; none of the handlers in this class read it.
            /// </summary>
            public int Count
            {
                get;
            }

            public DragInfo(object theItem, object theSource, int theCount = 1)
            {
                DraggedItem = theItem;
                Src = theSource;
                Count = theCount;
            }
        }
    }
}
