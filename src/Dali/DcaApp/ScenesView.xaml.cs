/*
 * Drives the scene editor panel: a grid bound to the active scene's items, and a tree of the
 * groups and ECGs that are not yet in that scene, plus toolbar and context-menu commands. Dragging
 * a tree node onto the grid wraps it in a new SceneItem and adds it to the scene; dragging a grid
 * row onto the tree removes it, and the scene's OnItemAdded and OnItemRemoved events keep the two
 * selectable lists in step. Those events are subscribed for the scene chosen in comboScenes
 * and unsubscribed from the previous one. Device work (test, download, apply settings) and export
 * run on ProgressTask workers that get the ChannelManager as argument, with the toolbar or the
 * whole control disabled until completion.
 */
using Dali.DcaApp.Scenes;
using Dali.Localization;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using WpfColorPicker.Base;

namespace Dali.DcaApp
{
  /************************************************************************/
  /// <summary>
  /// User control for Scenes Browser.
  /// </summary>
  public partial class ScenesView : UserControl, INotifyPropertyChanged
  {
    #region Fields

    /// <summary>
    /// 
    /// </summary>
    public static readonly Command CmdColor = Command.Create("CmdColor", ModifierKeys.None, Key.None);

    /// <summary>
    /// 
    /// </summary>
    public static readonly Command CmdApplySettings = Command.Create("CmdApplySettings", ModifierKeys.None, Key.None);

    /// <summary>
    /// 
    /// </summary>
    public static readonly Command CmdDeleteItem = Command.Create("CmdDeleteItem", ModifierKeys.None, Key.None);

    /// <summary>
    /// 
    /// </summary>
    public static readonly Command CmdEmpty = Command.Create("CmdEmpty", ModifierKeys.None, Key.None);

    /// <summary>
    /// 
    /// </summary>
    public static readonly Command CmdExport = Command.Create("CmdExport", ModifierKeys.None, Key.None);

    /// <summary>
    /// 
    /// </summary>
    public static readonly Command CmdImport = Command.Create("CmdImport", ModifierKeys.None, Key.None);

    #endregion

    #region Events

    /// <summary>
    /// 
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Members

    /// <summary>
    /// 
    /// </summary>
    private Point mStartPoint;

    /// <summary>
    /// 
    /// </summary>
    private bool mIsDragging;

    /// <summary>
    /// 
    /// </summary>
    private ObservableCollection<FolderItem> mSelectableItems;

    /// <summary>
    /// 
    /// </summary>
    private ObservableCollection<ControllerItem> mSelectableGroups;
    /// <summary>
    /// 
    /// </summary>
    public IEnumerable SelectableGroups { get { return mSelectableGroups; } }

    /// <summary>
    /// 
    /// </summary>
    private ObservableCollection<ControllerItem> mSelectableEcgs;

    /// <summary>
    /// 
    /// </summary>
    public IEnumerable SelectableEcgs { get { return mSelectableEcgs; } }

    /// <summary>
    /// 
    /// </summary>
    private Scene mPreviousSelectedScene = null;

    /// <summary>
    /// 
    /// </summary>
    private int mDraggedRowIndex = -1;
    #endregion

    #region Constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    public ScenesView()
    {
      // Cleared so that the first scene selection has no previous scene to unsubscribe from.
      mPreviousSelectedScene = null;
      // Both lists are created before InitializeComponent, so SelectableGroups and SelectableEcgs
      // are non-null for any binding and for the tree folders built on Loaded.
      mSelectableGroups = new ObservableCollection<ControllerItem>();
      mSelectableEcgs = new ObservableCollection<ControllerItem>();

      InitializeComponent();
      // Wiring that needs the visual parent, the inherited DataContext or the named controls waits
      // until Loaded.
      Loaded += ScenesView_Loaded;
    }
    #endregion

    #region Loading/Initialization

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ScenesView_Loaded(object sender, RoutedEventArgs e)
    {
      // When hosted directly in a ScrollViewer, the control takes the viewport size so it fills
      // the visible area instead of growing with its content.
      if (Parent != null && Parent is ScrollViewer)
      {
        // set maximized size to this control, should be ok...only if ScenesView is not standalone!!!
        Width = ((ScrollViewer)Parent).ViewportWidth;
        Height = ((ScrollViewer)Parent).ViewportHeight;
      }

      // Fallback when no DataContext was inherited: the parent must be a MainDialog whose view
      // model is a DaliDcaVM, and its ActiveDevice becomes the context; the handlers below read
      // DataContext as a ChannelManager.
      if (DataContext == null)
      {
        DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
      }

      // Loaded can run more than once in WPF, so the scene numbers 1 to 64 are added only to an
      // empty combo box.
      if (comboKnxScene.Items.Count == 0)
      {
        for (int scene = 1; scene <= 64; scene++)
        {
          comboKnxScene.Items.Add(scene);
        }
        // The KNX scene binding was read while the list was still empty; read it again now.
        comboKnxScene.GetBindingExpression(ComboBox.SelectedItemProperty)?.UpdateTarget();
      }

      // The same press and move handlers serve grid and tree; the sender decides in
      // Ctrl_PreviewMouseMove which drag routine starts. Each handler is removed before it is
      // added, so a repeated Loaded event leaves exactly one subscription.
      dgScenes.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
      dgScenes.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
      dgScenes.PreviewMouseMove -= Ctrl_PreviewMouseMove;
      dgScenes.PreviewMouseMove += Ctrl_PreviewMouseMove;
      dgScenes.DragOver -= DataGrid_DragOver;
      dgScenes.DragOver += DataGrid_DragOver;
      dgScenes.Drop -= DataGrid_Drop;
      dgScenes.Drop += DataGrid_Drop;
      // Enables or disables the context-menu entries for the clicked row before the menu opens.
      dgScenes.ContextMenuOpening -= DataGrid_ContextMenuOpening;
      dgScenes.ContextMenuOpening += DataGrid_ContextMenuOpening;

      treeViewItems.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
      treeViewItems.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
      treeViewItems.PreviewMouseMove -= Ctrl_PreviewMouseMove;
      treeViewItems.PreviewMouseMove += Ctrl_PreviewMouseMove;
      // The tree accepts only SceneItem payloads, which come from rows dragged out of the grid.
      treeViewItems.DragEnter -= TreeViewItems_DragEnter;
      treeViewItems.DragEnter += TreeViewItems_DragEnter;
      treeViewItems.Drop -= TreeViewItems_Drop;
      treeViewItems.Drop += TreeViewItems_Drop;

      // Called after all routed handlers are attached; the context menu in the XAML refers to the
      // static Cmd fields declared above.
      Command.RegisterBindings(this);

      // The two folder nodes get the same collection instances that the scene event handlers below
      // modify, not copies made here.
      mSelectableItems = new ObservableCollection<FolderItem>()
      {
        new FolderItem(XmlLangDictionary.Get("TEXT_GROUPS", "Groups"), mSelectableGroups),
        new FolderItem(XmlLangDictionary.Get("TEXT_ECGS", "ECGs"), mSelectableEcgs)
      };

      treeViewItems.ItemsSource = mSelectableItems;
    }
    #endregion

    #region Event Handling

    /// <summary>
    /// 
    /// </summary>
    /// <param name="theScene"></param>
    /// <param name="theItem"></param>
    private void OnSceneItemAdded(Scene theScene, SceneItem theItem)
    {
      // An item placed in the scene leaves its selectable list, so the tree offers each group or
      // ECG at most once per scene.
      if (theItem.Item is Group)
      {
        mSelectableGroups.Remove(theItem.Item);
        // Raises change notification for the property itself; the collection's own change
        // notification comes from the ObservableCollection.
        OnPropertyChanged("SelectableGroups");
      }
      else if (theItem.Item is ECG)
      {
        mSelectableEcgs.Remove(theItem.Item);
        OnPropertyChanged("SelectableEcgs");
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="theScene"></param>
    /// <param name="theItem"></param>
    private void OnSceneItemRemoved(Scene theScene, SceneItem theItem)
    {
      // A null item signals that the scene's item list was cleared, so both lists are recomputed
      // instead of re-inserting items one by one.
      if (theItem == null)
      {
        // items have been cleared!
        RebuildSelectableItems(theScene);

        OnPropertyChanged("SelectableGroups");
        OnPropertyChanged("SelectableEcgs");
      }
      else if (theItem.Item is Group)
      {
        // Returned groups go back through Utils.SortedInsert instead of a plain Add.
        Utils.SortedInsert(mSelectableGroups, theItem.Item);
        OnPropertyChanged("SelectableGroups");
      }
      else if (theItem.Item is ECG)
      {
        ECG ecg = theItem.Item as ECG;
        // Same test as RebuildSelectableItems: an ECG returns to the tree only when its GroupIndex
        // is at least Group.MAX_GROUP_COUNT and its Type is not NotSwitchableEmergency; an ECG that
        // fails the test is then in neither the scene nor the tree.
        if ((ecg.GroupIndex >= Group.MAX_GROUP_COUNT) && (ecg.Type != (int)DevECG.LampType.NotSwitchableEmergency))
        {
          Utils.SortedInsert(mSelectableEcgs, theItem.Item);
          OnPropertyChanged("SelectableEcgs");
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Scenes_SelectionChanged(object sender, RoutedEventArgs e)
    {
      // Null when the combo box has no selection or the entry is not a Scene.
      Scene theActiveScene = (sender as ComboBox).SelectedItem as Scene;

      // retrieve selectable groups
      if (mPreviousSelectedScene != null)
      {
        // deregister from scene item events
        mPreviousSelectedScene.OnItemAdded -= OnSceneItemAdded;
        // Detaching first keeps events of a previously shown scene from editing the lists for the
        // new one; removing a handler that is not attached does nothing.
        mPreviousSelectedScene.OnItemRemoved -= OnSceneItemRemoved;
      }

      // With no new scene, mPreviousSelectedScene keeps the old reference and the lists keep their
      // contents; the next selection detaches from it again without harm.
      if (theActiveScene != null)
      {
        // The lists are rebuilt before subscribing, so no add or remove event is applied while
        // they still hold another scene's state.
        RebuildSelectableItems(theActiveScene);

        // register to item events for current scene
        theActiveScene.OnItemAdded += OnSceneItemAdded;
        theActiveScene.OnItemRemoved += OnSceneItemRemoved;
        // Remembered so the next selection change can detach exactly these two handlers.
        mPreviousSelectedScene = theActiveScene;

        // notify view to update command states
        CommandManager.InvalidateRequerySuggested();
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="theScene"></param>
    private void RebuildSelectableItems(Scene theScene)
    {
      // Rebuilds from the active channel: every group not yet in the scene, then every eligible
      // ECG not yet in it. Example: groups G0, G1 and G2 with G1 already in the scene leave G0 and
      // G2 selectable.
      if (theScene != null)
      {
        mSelectableGroups.Clear();
        mSelectableEcgs.Clear();

        // Requires DataContext to be a ChannelManager with an ActiveChannel; the cast result is
        // used without a null check.
        foreach (Group curGroup in (DataContext as ChannelManager).ActiveChannel.Groups)
        {
          // for each group, check if already part of scene, add otherwise
          if (!theScene.ContainsItem(curGroup))
          {
            mSelectableGroups.Add(curGroup);
          }
        }

        // An ECG from FxECGs is offered only when GroupIndex >= Group.MAX_GROUP_COUNT, Type !=
        // NotSwitchableEmergency and it is not already in the scene; OnSceneItemRemoved repeats this test.
        foreach (ECG curEcg in (DataContext as ChannelManager).ActiveChannel.FxECGs)
        {
          // for each group, check if already part of scene, add otherwise
          if ((curEcg.GroupIndex >= Group.MAX_GROUP_COUNT) && (curEcg.Type != (int)DevECG.LampType.NotSwitchableEmergency) && (!theScene.ContainsItem(curEcg)))
          {
            mSelectableEcgs.Add(curEcg);
          }
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="theSender"></param>
    /// <param name="e"></param>
    /// 
    private void TreeViewItems_DragEnter(object theSender, DragEventArgs e)
    {
      // Only rows dragged from the grid may drop here; dragging a group or ECG within the tree
      // shows the no-drop effect.
      if (e.Data.GetDataPresent(typeof(SceneItem)))
      {
        e.Effects = DragDropEffects.Move;
      }
      else
      {
        e.Effects = DragDropEffects.None;
      }
      e.Handled = true;
    }
    #endregion

    #region Dragging

    /// <summary>
    /// React on moving mouse pointer on controllers (KNX instances, EG nodes and bus devices) control.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // mIsDragging is true while DoDragDrop runs; moves during that call must not start a second
      // drag.
      if (!mIsDragging)
      {
        // Either button may start a drag; for the tree, a right-button drag allows all effects
        // instead of only Move.
        if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
        {
          // Presses on scroll bar parts or on the scroll viewer itself mean scrolling, not
          // dragging.
          if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb || e.OriginalSource is ScrollViewer || e.OriginalSource is System.Windows.Controls.Primitives.Track || e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton)
          {
            // leave these controls alone...
            return;
          }

          Point curMousePos = e.GetPosition(null);
          // Drag threshold: with mStartPoint at (100,100) and a minimum distance of 4, a move to
          // (103,100) does nothing while (105,100) starts a drag. Both points come from
          // GetPosition(null), so they share one coordinate space.
          if (Math.Abs(curMousePos.X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(curMousePos.Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
          {
            // hit test to determine which visual got the mouse pointer
            Point curPos = e.GetPosition((IInputElement)sender);
            // Hit testing uses coordinates relative to the sender to find the visual under the
            // pointer inside that control.
            HitTestResult result = VisualTreeHelper.HitTest((Visual)sender, curPos);

            if (result != null && result.VisualHit != null)
            {
              if (sender is TreeView)
              {
                // A tree drag starts only over a tree node, not over empty tree space.
                TreeViewItem item = WpfUtils.FindAncestor<TreeViewItem>(result.VisualHit);
                if (item != null)
                {
                  TreeViewItems_StartDrag((TreeView)sender, e);
                  e.Handled = true;
                }
              }
              else if (sender is DataGrid)
              {
                // The grid routine finds the row from the mouse position itself, so the hit visual
                // is not passed on.
                DataGrid_StartDrag((DataGrid)sender, e);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Ctrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Origin for the drag threshold in Ctrl_PreviewMouseMove, recorded on every left press on
      // grid or tree.
      mStartPoint = e.GetPosition(null);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="theSender"></param>
    /// <param name="e"></param>
    private void TreeViewItems_StartDrag(TreeView theSender, MouseEventArgs e)
    {
      // set mouse state
      mIsDragging = true;

      // The finally block resets mIsDragging even when nothing is selected or DoDragDrop throws.
      try
      {
        // The payload is the selected node's object, so a Group, an ECG or a folder's FolderItem;
        // DataGrid_DragOver accepts only Group and ECG, so a dragged folder node cannot be dropped
        // on the grid.
        object theItemToDrag = theSender.SelectedItem;
        if (theItemToDrag != null)
        {
          DataObject data = new DataObject(theItemToDrag);
          if (data != null)
          {
            // DoDragDrop blocks until the drop ends; right-button drags allow all effects,
            // left-button drags only Move.
            DragDrop.DoDragDrop(theSender, data, (e.RightButton == MouseButtonState.Pressed) ? DragDropEffects.All : DragDropEffects.Move);
          }
          e.Handled = true;
        }
      }
      finally
      {
        // needed for drag'n'drop
        mIsDragging = false;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TreeViewItems_Drop(object sender, DragEventArgs e)
    {
      // The dropped row is removed from the grid's ItemsSource, which the XAML binds to
      // ActiveChannel.ActiveScene.Items; returning its group or ECG to the tree is left to
      // OnSceneItemRemoved.
      if (e.Data.GetDataPresent(typeof(SceneItem)))
      {
        SceneItem theItem = e.Data.GetData(typeof(SceneItem)) as SceneItem;
        ((IList)dgScenes.ItemsSource).Remove(theItem);
      }
    }

    /// <summary>
    /// Implements data grid dragging.
    /// </summary>
    /// <param name="theSender"> Source of the event. (Data grid.)</param>
    /// <param name="e">Mouse event arguments.</param>
    private void DataGrid_StartDrag(Object theSender, MouseEventArgs e)
    {
      // set mouse state
      mIsDragging = true;

      // The flag is set before the try, so the finally clears it on every exit, including the
      // early returns below.
      try
      {
        // get selected row to be dragged FIRST
        mDraggedRowIndex = WpfUtils.GetDataGridRowIndex(dgScenes, e.GetPosition);
        // A negative index means the press was not over a data row, so no drag starts.
        if (mDraggedRowIndex < 0)
          return;

        // select item (row) to be dragged
        dgScenes.SelectedIndex = mDraggedRowIndex;

        // get dragged item
        SceneItem theItem = dgScenes.Items[mDraggedRowIndex] as SceneItem;
        // Rows whose item is not a SceneItem are not draggable.
        if (theItem == null)
          return;

        // allow group/ecg drop
        DragDropEffects allowedEffects = DragDropEffects.Move;

        // The SceneItem itself is the payload; the only target that accepts it is the tree, whose
        // drop handler removes it from the scene.
        if (DragDrop.DoDragDrop(dgScenes, theItem, allowedEffects) != DragDropEffects.None)
        {
          // project item was moved - to be deleted by source
          dgScenes.SelectedItem = theItem;
          // A result other than None means a target accepted the drop; the dragged item is
          // selected again.
          e.Handled = true;
        }
      }
      finally
      {
        // mouse state
        mIsDragging = false;
      }
    }

    /// <summary>
    /// Implements data grid's drag over function to test drop position using mouse position.
    /// </summary>
    /// <param name="sender"> Source of the call.</param>
    /// <param name="e">Drag event arguments.</param>
    private void DataGrid_DragOver(Object sender, DragEventArgs e)
    {
      // Only Group or ECG payloads from the tree may drop on the grid; a row dragged within the
      // grid gets None, so rows cannot be reordered by dragging.
      if (e.Data.GetDataPresent(typeof(Group)) || e.Data.GetDataPresent(typeof(ECG)))
      {
        e.Effects = DragDropEffects.Move;
      }
      else
      {
        e.Effects = DragDropEffects.None;
      }

      e.Handled = true;
    }

    /// <summary>
    /// Implements data grid's drop function - test position using mouse position.
    /// </summary>
    /// <param name="sender"> Source of the event.</param>
    /// <param name="e"> Drag event arguments. </param>
    private void DataGrid_Drop(Object sender, DragEventArgs e)
    {
      // Row under the drop point; the new item is appended at the end regardless.
      int rowDropIndex = WpfUtils.GetDataGridRowIndex(dgScenes, e.GetPosition);

      // mIsDragging is set only by this view's own drag routines, so drops that started elsewhere
      // are swallowed without adding anything.
      if (mIsDragging == false)
      {
        e.Handled = true;
        return;
      }

      // When both formats are present, the Group payload is used.
      bool isGroup = e.Data.GetDataPresent(typeof(Group));
      if (isGroup || e.Data.GetDataPresent(typeof(ECG)))
      {
        // A new SceneItem wraps the dropped group or ECG and is added to the bound scene list;
        // removing the item from the tree is left to OnSceneItemAdded.
        SceneItem newItem = new SceneItem();
        newItem.Item = isGroup ? e.Data.GetData(typeof(Group)) as ControllerItem : e.Data.GetData(typeof(ECG)) as ControllerItem;
        ((IList)dgScenes.ItemsSource).Add(newItem);

        // scroll down to last added item
        ScrollViewer dgScrollViewer = WpfUtils.GetFirstVisualChild<ScrollViewer>(dgScenes);
        // Scrolls only when the grid shows a vertical scroll bar, so the appended row becomes
        // visible.
        if (dgScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
        {
          dgScrollViewer.ScrollToEnd();
        }
      }
      // The drop is marked handled whether or not anything was added.
      e.Handled = true;
    }
    #endregion

    #region Context Menus

    /// <summary>
    /// Data grid's context menu selector.
    /// </summary>
    /// <param name="theSender"></param>
    /// <param name="e"></param>
    private void DataGrid_ContextMenuOpening(Object theSender, ContextMenuEventArgs e)
    {
      // Entries are addressed by position in the XAML menu: 0 is Color, 1 and 3 are separators, 2
      // is Apply settings, 4 is Delete.
      ContextMenu ctxMenu = dgScenes.ContextMenu;

      // do not display context menu, if missing or empty
      e.Handled = ctxMenu == null || !ctxMenu.HasItems;
      // Handled is true when the menu is missing or has no items, which keeps it from opening;
      // otherwise the entries are configured below.
      if (!e.Handled)
      {
        // The menu's commands go to the element with keyboard focus: give it to the grid when
        // nothing inside it has it (an empty grid), so that they reach this view's bindings.
        if (!dgScenes.IsKeyboardFocusWithin)
        {
          dgScenes.Focus();
        }
        int rowIndex = WpfUtils.GetDataGridRowIndex(dgScenes);
        SceneItem item = dgScenes.SelectedItem as SceneItem;
        // Needs a non-negative row index and a selected SceneItem. Apply settings is enabled for
        // groups, and for ECGs only when IsAssigned; Color and Delete are enabled for any such
        // row, and their CanExecute handlers can still disable them.
        if (rowIndex >= 0 && item != null)
        {
          (ctxMenu.Items[0] as MenuItem).IsEnabled = true;
          (ctxMenu.Items[2] as MenuItem).IsEnabled = (item.Item is Group) || ((item.Item as ECG).IsAssigned);
          (ctxMenu.Items[4] as MenuItem).IsEnabled = true;
        }
        else
        {
          (ctxMenu.Items[0] as MenuItem).IsEnabled = false;
          (ctxMenu.Items[2] as MenuItem).IsEnabled = false;
          (ctxMenu.Items[4] as MenuItem).IsEnabled = false;
        }
      }
    }
    #endregion

    #region Editing Actions

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      DataGridCell cell = sender as DataGridCell;
      if (cell != null)
      {
        // Every left press on a grid cell is passed, with the grid and the event, to
        // WpfUtils.DataCell1ClickEdit.
        WpfUtils.DataCell1ClickEdit(dgScenes, cell, e);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdColor_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      SceneItem item;

      // The target depends on where the command was raised: the grid's selected row, or else the
      // DataContext of the raising element, which is a SceneItem inside a row.
      FrameworkElement fe = e.OriginalSource as FrameworkElement;
      if (fe is DataGrid)
      {
        item = (fe as DataGrid).SelectedItem as SceneItem;
      }
      else
      {
        item = fe.DataContext as SceneItem;
      }

      if (item != null)
      {
        // Opens the colour dialog, with this control as owner, for the resolved item.
        WpfUtils.ExecuteColorDialog(this, item);
      }

      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdColor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      SceneItem item;

      FrameworkElement fe = e.OriginalSource as FrameworkElement;
      if (fe is DataGrid)
      {
        item = (fe as DataGrid).SelectedItem as SceneItem;
      }
      else
      {
        item = fe.DataContext as SceneItem;
      }

      // Colour editing needs a SceneItem whose SettingFlag is not KeepColor and whose
      // ColorValue.CurrentType is not None and is at least ColorXY.
      e.CanExecute = item != null && item.SettingFlag != SettingFlags.KeepColor && item.ColorValue.CurrentType != ColorValueType.None && item.ColorValue.CurrentType >= ColorValueType.ColorXY;
      e.Handled = true;
    }
    #endregion

    #region Toolbar commands

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SceneExec_Click(object sender, RoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      if (manager != null)
      {
        // Progress goes to the view model of manager.Context.View, which must implement
        // IProgressIndicator.
        ProgressTask task = new ProgressTask((IProgressIndicator)manager.Context.View.DataContext);
        task.DoWork += ExecuteSceneTest;
        task.RunWorkerCompleted += DeviceWork_Completed;
        // ExecuteSceneTest receives the ChannelManager through DoWorkEventArgs.Argument.
        task.RunWorkerAsync(DataContext);
        // The toolbar stays disabled until DeviceWork_Completed runs, so the toolbar cannot
        // start a second device task meanwhile.
        toolBar.IsEnabled = false;
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Download_Click(object sender, RoutedEventArgs e)
    {
      ExecuteDownload();
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdDownload_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ExecuteDownload();
      e.Handled = true;
    }

    /// <summary>
    /// Shared by the Download button and CmdDownload: runs TransmitSceneData on a worker with the
    /// ChannelManager as argument and the toolbar disabled until completion.
    /// </summary>
    private void ExecuteDownload()
    {
      ChannelManager manager = DataContext as ChannelManager;
      if (manager != null)
      {
        ProgressTask task = new ProgressTask((IProgressIndicator)manager.Context.View.DataContext);
        task.DoWork += TransmitSceneData;
        task.RunWorkerCompleted += DeviceWork_Completed;
        task.RunWorkerAsync(DataContext);
        toolBar.IsEnabled = false;
      }
    }

    /// <summary>
    /// Worker body: writes all scenes of the active channel over one connection, then sends
    /// SceneSync on a second connection and waits for the device. HasDirtyScene is cleared only
    /// when every step succeeds, so after a failure the channel stays marked dirty and CmdDownload
    /// stays enabled.
    /// </summary>
    private void TransmitSceneData(object sender, DoWorkEventArgs e)
    {
      ChannelManager theManager = e.Argument as ChannelManager;
      if (theManager != null)
      {
        bool res = false;

        // GetConnection(false) is used for writing and GetConnection(true) for the sync below;
        // each connection is disposed before the next step.
        using (DeviceConnection con = theManager.GetConnection(false))
        {
          // collect all scene actions and associate with device items...
          res = theManager.ActiveChannel.WriteScenes(con, sender as IProgressIndicator, true);
        }

        // Nothing more is sent when WriteScenes reports failure.
        if (res)
        {
          // Waits 500 ms between closing the write connection and opening the sync connection.
          System.Threading.Thread.Sleep(500);

          // start scene result compilation
          using (DeviceConnection con = theManager.GetConnection(true))
          {
            ETSParameters.CommandProp cmd = new ETSParameters.CommandProp();
            cmd.Cmd = ETSParameters.DeviceCommand.SceneSync;
            // SceneSync is sent with both parameters zero.
            cmd.Param1 = cmd.Param2 = 0;

            if (theManager.ActiveChannel.SendCommand(cmd, con))
            {
              // WaitForAnswer receives 180, the progress indicator and the localized progress text
              // with a {0} placeholder; a false result leaves the scene marked dirty.
              if (theManager.ActiveChannel.WaitForAnswer(con, 180, sender as IProgressIndicator, XmlLangDictionary.Get("PROGRESS_PROGSCENE", "Programming scene...{0}")))
              {
                theManager.ActiveChannel.HasDirtyScene = false;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeviceWork_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      // Shared completion handler for the test, download and apply-settings workers; it re-enables
      // the toolbar whether the work succeeded or threw.
      toolBar.IsEnabled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdDownload_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      // Download is available while the active channel has scene changes not yet sent.
      e.CanExecute = manager != null && manager.ActiveChannel.HasDirtyScene;
      e.Handled = true;
    }
    #endregion

    #region Context Menu Commands

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdDeleteItem_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      if (dgScenes.SelectedItem != null)
      {
        ChannelManager manager = DataContext as ChannelManager;
        if (manager != null)
        {
          // Removes the row's item from the model list bound to the grid; the tree side is handled
          // by OnSceneItemRemoved.
          manager.ActiveChannel.ActiveScene.Items.Remove((SceneItem)dgScenes.SelectedItem);
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdDeleteItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = false;

      if (dgScenes.SelectedItem != null)
      {
        ChannelManager manager = DataContext as ChannelManager;
        if (manager != null)
        {
          // IndexOf checks that the selected row belongs to the active scene's items; otherwise
          // the command stays disabled.
          int itemIndex = manager.ActiveChannel.ActiveScene.Items.IndexOf((SceneItem)dgScenes.SelectedItem);
          e.CanExecute = itemIndex >= 0;
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdApplySettings_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ChannelManager theManager = DataContext as ChannelManager;
      // Runs only when a device connection is available; otherwise nothing happens and the event
      // stays unhandled.
      if (theManager != null && theManager.IsConnectionAvailable)
      {
        ProgressTask backgroundWork = new ProgressTask((IProgressIndicator)theManager.Context.View.DataContext);
        backgroundWork.DoWork += ApplySceneSettings;
        backgroundWork.RunWorkerCompleted += DeviceWork_Completed;

        // Two-element argument read by ApplySceneSettings: index 0 is the ChannelManager, index 1
        // the selected SceneItem.
        backgroundWork.RunWorkerAsync(new object[] { DataContext, dgScenes.SelectedItem });
        toolBar.IsEnabled = false;
        e.Handled = true;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdApplySettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Enabled for any selection; the connection is checked only when the command runs.
      e.CanExecute = dgScenes.SelectedItem != null;
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdExecuteScene_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ChannelManager theManager = DataContext as ChannelManager;
      if (theManager != null)
      {
        // Same path as SceneExec_Click: a ProgressTask runs ExecuteSceneTest with the
        // ChannelManager as argument.
        ProgressTask task = new ProgressTask((IProgressIndicator)theManager.Context.View.DataContext);
        task.DoWork += ExecuteSceneTest;
        task.RunWorkerCompleted += DeviceWork_Completed;
        task.RunWorkerAsync(DataContext);
        toolBar.IsEnabled = false;
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdExecuteScene_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      // Availability follows the active scene's CanExecute property.
      e.CanExecute = manager != null && manager.ActiveChannel.ActiveScene.CanExecute;
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdImport_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      if (manager != null)
      {
        // Import replaces the active scene's data, so the user must confirm with OK before the
        // file dialog opens.
        string message = XmlLangDictionary.Get("MSGBOX_SCENEIMPORT_CONFIRM", "Existing scene data will be overwritten!\nAre you sure?");
        MessageBoxResult result = MessageBox.Show(Window.GetWindow(manager.Context.View), message, XmlLangDictionary.Get("MSGBOX_IMPORT_TITLE", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning);

        if (result == MessageBoxResult.OK)
        {
          OpenFileDialog openDialog = new OpenFileDialog();

          // The dialog starts in the Templates folder beside the executing assembly when that
          // folder exists.
          string templateDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Templates");

          openDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
          openDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
          if (Directory.Exists(templateDir))
          {
            openDialog.InitialDirectory = templateDir;
          }
          openDialog.FilterIndex = 1;

          if (openDialog.ShowDialog() == true)
          {
            // just to be sure, check results...
            string sFilename = openDialog.FileName;
            // The file name is checked for null or empty before loading.
            if ((sFilename != null) && (sFilename != string.Empty))
            {
              try
              {
                // The control is disabled during the synchronous load and re-enabled in finally;
                // a file that cannot be read or parsed is reported by the catch below.
                IsEnabled = false;

                XmlDocument docImport = new XmlDocument();
                // With no resolver, external resources referenced by the file are not resolved.
                docImport.XmlResolver = null;
                docImport.Load(openDialog.FileName);

                if (docImport != null)
                {
                  // The root element name must equal the active scene's runtime type name; a file
                  // with any other root is ignored without a message.
                  if (docImport.DocumentElement.Name == manager.ActiveChannel.ActiveScene.GetType().Name)
                  {
                    manager.ActiveChannel.ActiveScene.InitWithXml(manager.ActiveChannel, docImport.DocumentElement, true);
                    // The imported scene is marked dirty so it can be downloaded.
                    manager.ActiveChannel.ActiveScene.IsDirty = true;
                  }
                }
              }
              catch (Exception ex)
              {
                manager.Context.View.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
              }
              finally
              {
                IsEnabled = true;
              }
            }
          }
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdImport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      // Import is enabled when a ChannelManager exists and its channel has an active scene.
      e.CanExecute = manager != null && manager.ActiveChannel.ActiveScene != null;
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdExport_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      if (manager != null)
      {
        SaveFileDialog saveDialog = new SaveFileDialog();

        saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
        saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
        saveDialog.FilterIndex = 1;

        if (saveDialog.ShowDialog() == true)
        {
          // just to be sure, check results...
          if (!string.IsNullOrEmpty(saveDialog.FileName))
          {
            // The export runs on a worker; the lambda writes to the path chosen in saveDialog.
            ProgressTask exportWork = new ProgressTask((IProgressIndicator)manager.Context.View.DataContext);
            exportWork.DoWork += (object worker, DoWorkEventArgs param) =>
            {
              ChannelManager theManager = param.Argument as ChannelManager;

              // create export document with root node
              XmlDocument xmlDoc = new XmlDocument();
              // ToXml builds the root element from the active scene and channel inside the new
              // document, and the root is appended before saving.
              XmlElement rootNode = theManager.ActiveChannel.ActiveScene.ToXml(theManager.ActiveChannel, xmlDoc);
              xmlDoc.AppendChild(rootNode);

              // save to file
              xmlDoc.Save(saveDialog.FileName);
            };
            // Completion re-enables the control, which is disabled while the export runs.
            exportWork.RunWorkerCompleted += BackgroundWork_Completed;
            exportWork.RunWorkerAsync(DataContext);
            IsEnabled = false;
          }
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      // Runs after the export whether or not the worker threw.
      IsEnabled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ChannelManager theManager = DataContext as ChannelManager;
      if (theManager != null)
      {
        // Export needs at least one item; without a ChannelManager CanExecute keeps its default of
        // false.
        e.CanExecute = theManager.ActiveChannel.ActiveScene.Items.Count > 0;
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdEmpty_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      // With no items, nothing happens and no prompt is shown.
      if (manager != null && manager.ActiveChannel.ActiveScene.Items.Count > 0)
      {
        string message = XmlLangDictionary.Get("MSGBOX_SCENECMD_EMPTY", "All scene actions will be deleted.\nAre you sure?");
        MessageBoxResult result = MessageBox.Show(Window.GetWindow(manager.Context.View), message, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
          // OnSceneItemRemoved treats a null item as a cleared list and rebuilds both selectable
          // lists.
          manager.ActiveChannel.ActiveScene.Items.Clear();
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdEmpty_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ChannelManager manager = DataContext as ChannelManager;
      if (manager != null)
      {
        e.CanExecute = manager.ActiveChannel.ActiveScene.Items.Count > 0;
      }
      e.Handled = true;
    }
    #endregion

    #region Transmission & Integration

    /// <summary>
    /// Apply scene settings of one item.
    /// </summary>
    /// <param name="sender"> Progress dialog.</param>
    /// <param name="e"> Background task arguments: ChannelManager => connection; SceneItem => Scene item to execute.</param>
    private void ApplySceneSettings(object sender, DoWorkEventArgs e)
    {
      // Unpacks the array built in CmdApplySettings_Execute; with no manager or no selected
      // SceneItem the work ends without sending anything.
      object[] args = e.Argument as object[];
      ChannelManager theManager = args[0] as ChannelManager;
      SceneItem theItem = args[1] as SceneItem;

      if ((theManager != null) && (theItem != null))
      {
        try
        {
          // open connection
          using (DeviceConnection con = theManager.GetConnection(true))
          {
            // The value part is sent unless the item is set to KeepValue; colour is decided
            // separately below.
            if (theItem.SettingFlag != SettingFlags.KeepValue)
            {
              // Groups use the scene item's ItemIndex; an ECG uses the index of its DeviceEcg, or
              // -1 when it has none, which skips the value command.
              int itemIndex = theItem.ItemIndex;

              // check group or ECG
              ECG itemEcg = theItem.Item as ECG;
              if (itemEcg != null)
              {
                itemIndex = (itemEcg.DeviceEcg == null) ? -1 : itemEcg.DeviceEcg.Index;
              }

              if (itemIndex >= 0)
              {
                // execute scene settings
                ETSParameters.CommandProp cmd = new ETSParameters.CommandProp();
                // SetGroupValue for groups and SetEcgValue for other items, with the index
                // truncated to a byte and the item's Value.
                cmd.Cmd = theItem.Item is Group ? ETSParameters.DeviceCommand.SetGroupValue : ETSParameters.DeviceCommand.SetEcgValue;
                cmd.Param1 = (byte)itemIndex;
                cmd.Param2 = theItem.Value;
                theManager.ActiveChannel.SendCommand(cmd, con);
              }
            }

            // Colour is sent only for colour items not set to KeepColor whose colour type is not
            // None and is above NoColor.
            if (theItem.SettingFlag != SettingFlags.KeepColor && theItem.IsColorItem && theItem.ColorValue.CurrentType != ColorValueType.None && theItem.ColorValue.CurrentType > ColorValueType.NoColor)
            {
              ETSParameters.CommandExtProp cmdColor = new ETSParameters.CommandExtProp();
              // The extended command's function comes from the colour type; Target is 0x02 for a
              // group and 0x01 otherwise, and the colour is converted by Utils.ColorToProperty
              // with false.
              cmdColor.CmdFunc = Utils.ToDeviceExtCommand(theItem.ColorValue.CurrentType);
              cmdColor.Target = (byte)((theItem.Item is Group) ? 0x02 : 0x01);
              cmdColor.ColorVal = Utils.ColorToProperty(theItem.ColorValue, false);
              cmdColor.Index = (byte)theItem.Item.Index;
              cmdColor.MembersHi = 0;
              theManager.ActiveChannel.SendCommand(cmdColor, con);
            }
          }
        }
        catch (Exception ex)
        {
          // Errors are shown through the progress indicator, cast to IMessageDisplay, instead of
          // surfacing as a worker error.
          if (sender is IProgressIndicator)
          {
            ((IMessageDisplay)sender).ShowMessageBox(ex.Message, XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="worker"></param>
    /// <param name="param"></param>
    private void ExecuteSceneTest(object worker, DoWorkEventArgs param)
    {
      ChannelManager theManager = param.Argument as ChannelManager;
      if (theManager != null)
      {
        try
        {
          // open connection
          using (DeviceConnection con = theManager.GetConnection(true))
          {
            ETSParameters.CommandProp cmd = new ETSParameters.CommandProp();
            // TestScene carries the active scene's Index as a byte, so Index 5 gives Param1 5;
            // Param2 is 0.
            cmd.Cmd = ETSParameters.DeviceCommand.TestScene;
            cmd.Param1 = (byte)theManager.ActiveChannel.ActiveScene.Index;
            cmd.Param2 = 0;
            theManager.ActiveChannel.SendCommand(cmd, con);
          }
        }
        catch (Exception ex)
        {
          // Same error reporting as ApplySceneSettings.
          if (worker is IProgressIndicator)
          {
            ((IMessageDisplay)worker).ShowMessageBox(ex.Message, XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }
    #endregion

    #region KeyEvent Handling

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Description_KeyUp(object sender, KeyEventArgs e)
    {
      // Return commits the text to its binding source immediately instead of waiting for the focus
      // to leave.
      if (e.Key == Key.Return)
      {
        (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        e.Handled = true;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    private void Description_LostFocus(object sender, RoutedEventArgs e)
    {
      (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
      // Leaving the box also commits the text to its binding source.
      e.Handled = true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CBValue_Loaded(object sender, RoutedEventArgs e)
    {
      ComboBox theCombo = sender as ComboBox;

      if (theCombo != null)
      {
        // Each value combo box gets open and close handlers when it loads, so drop-down clicks can
        // be kept from starting row drags; removed first, so a box loaded again keeps one of each.
        theCombo.DropDownOpened -= OnDropDownOpened;
        theCombo.DropDownOpened += OnDropDownOpened;
        theCombo.DropDownClosed -= OnDropDownClosed;
        theCombo.DropDownClosed += OnDropDownClosed;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDropDownOpened(object sender, EventArgs e)
    {
      // combo box pop-up opened: prevent data-grid functionality
      if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen)
      {
        // While a drop-down is open, the grid's press and move handlers are detached, so picking
        // an entry cannot start a drag.
        dgScenes.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
        dgScenes.PreviewMouseMove -= Ctrl_PreviewMouseMove;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDropDownClosed(object sender, EventArgs e)
    {
      // combo box pop-up closed: re-enable data-grid functionality
      if (sender is ComboBox && !(sender as ComboBox).IsDropDownOpen)
      {
        // Attached again when the drop-down closes; the IsDropDownOpen checks keep detach and
        // attach paired.
        dgScenes.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
        dgScenes.PreviewMouseMove += Ctrl_PreviewMouseMove;
      }
    }
    #endregion

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ColorValue_GotFocus(object sender, EventArgs e)
    {
      // hack to prevent AltGr handling for focusable !!! check ColorTextBox for algorithms!!!
      TextBox tbSender = sender as TextBox;
      if (tbSender != null)
      {
        // Once a colour text box receives focus it is made non-focusable, so it cannot take
        // keyboard focus again.
        tbSender.Focusable = false;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    public void RebuildEcgTree()
    {
      ChannelManager theManager = DataContext as ChannelManager;
      // Public rebuild of both selectable lists for the active scene; nothing happens without a
      // manager, active channel or active scene.
      if (theManager != null && theManager.ActiveChannel != null && theManager.ActiveChannel.ActiveScene != null)
      {
        Scene theScene = theManager.ActiveChannel.ActiveScene;

        // Handlers are detached first and attached again at the end, so repeated calls leave
        // exactly one subscription and no scene event reaches the half-built lists.
        theScene.OnItemAdded -= OnSceneItemAdded;
        theScene.OnItemRemoved -= OnSceneItemRemoved;

        mSelectableGroups.Clear();
        mSelectableEcgs.Clear();

        foreach (Group curGroup in theManager.ActiveChannel.Groups)
        {
          // for each group, check if already part of scene, add otherwise
          if (!theScene.ContainsItem(curGroup))
          {
            mSelectableGroups.Add(curGroup);
          }
        }

        // ECGs are filtered with Group.GROUP_SINGLE as the GroupIndex threshold, together with
        // Type != NotSwitchableEmergency and not already being in the scene.
        foreach (ECG curEcg in theManager.ActiveChannel.FxECGs)
        {
          // for each group, check if already part of scene, add otherwise
          if ((curEcg.GroupIndex >= Group.GROUP_SINGLE) && (curEcg.Type != (int)DevECG.LampType.NotSwitchableEmergency) && (!theScene.ContainsItem(curEcg)))
          {
            mSelectableEcgs.Add(curEcg);
          }
        }

        theScene.OnItemAdded += OnSceneItemAdded;
        theScene.OnItemRemoved += OnSceneItemRemoved;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="thePropertyName"></param>
    protected void OnPropertyChanged([CallerMemberName]string thePropertyName = null)
    {
      // Copying the delegate to a local before the null check means a handler removed between the
      // check and the call cannot cause a null invocation.
      PropertyChangedEventHandler propChanged = PropertyChanged;
      if (propChanged != null)
      {
        PropertyChangedEventArgs args = new PropertyChangedEventArgs(thePropertyName);
        propChanged(this, args);
      }
    }
  }
  /************************************************************************/
}
