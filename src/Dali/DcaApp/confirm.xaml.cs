/*
 * Shows a modal confirmation dialog for a bus action and turns the user's choices into return
 * values. All the static confirmAction overloads lead to confirmActionEx. It builds a Confirm
 * window, hides the options the caller does not want, shows it modally, then reads the check boxes
 * through the public properties. The Loaded handler resets the boxes and fills the group selector
 * from the ChannelManager in the data context. When take-over and group assignment are both shown,
 * it also wires them so that checking one clears the other, and confirmActionEx unhooks that
 * wiring after the dialog closes. ConfirmOld is a bare OK/Cancel variant that returns 0 or -1.
 */
using System.Windows;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for Confirm.xaml
    /// </summary>
    public partial class Confirm : Window
    {
        /// <summary>
        /// Keeps a data context that is already set when theContext is null; a non-null theContext
        /// always replaces it. The group selector is only filled when the context is a
        /// ChannelManager.
        /// </summary>
        public Confirm(object theContext)
        {
            InitializeComponent();
            if ((this.DataContext == null) || (theContext != null))
            {
                this.DataContext = theContext;
            }
            this.Loaded += new RoutedEventHandler(Confirm_Loaded);
        }

        /// <summary>
        /// Runs on every load, so all three option boxes start unchecked whatever their earlier
        /// state.
        /// </summary>
        private void Confirm_Loaded(object sender, RoutedEventArgs e)
        {
            checkKeepUnknown.IsChecked = false;
            checkDeleteShortAdr.IsChecked = false;
            checkTakeOver.IsChecked = false;

            // Fills the selector only once, and only with a ChannelManager context. The items are
            // the channel's groups in order, then singles, then unassigned, so GroupAssignNumber
            // can map index i to i+1 for every entry but the last. Selecting the last entry makes
            // unassigned the default.
            if ((comboGroupSelector.Items.Count == 0) && (DataContext is ChannelManager))
            {
                foreach (Group grp in (DataContext as ChannelManager).ActiveChannel.Groups)
                {
                    comboGroupSelector.Items.Add(grp.DisplayName);
                }
                comboGroupSelector.Items.Add(Group.SINGLES.DisplayName);
                comboGroupSelector.Items.Add(Group.UNASSIGNED.DisplayName);
                comboGroupSelector.SelectedIndex = comboGroupSelector.Items.Count - 1;
            }

            // Mutual exclusion is wired only when both boxes are visible. confirmActionEx sets
            // their visibility before ShowDialog, so this check sees the caller's choice.
            if ((checkTakeOver.Visibility == Visibility.Visible) && (checkGroupAssign.Visibility == Visibility.Visible))
            {
                checkTakeOver.Checked += new RoutedEventHandler(Validate_Checked);
                checkGroupAssign.Checked += new RoutedEventHandler(Validate_Checked);
            }
        }

        /// <summary>
        /// Keeps take-over and group assignment exclusive: checking either one unchecks the other.
        /// Only Checked is subscribed, so unchecking one never changes the other.
        /// </summary>
        private void Validate_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == checkTakeOver)
            {
                if (TakeOver)
                {
                    if (checkGroupAssign.IsChecked.HasValue && checkGroupAssign.IsChecked.Value)
                    {
                        checkGroupAssign.IsChecked = false;
                    }
                }
            }
            else
            if (sender == checkGroupAssign)
            {
                if (checkGroupAssign.IsChecked.Value)
                {
                    if (checkTakeOver.IsChecked.HasValue && checkTakeOver.IsChecked.Value)
                    {
                        checkTakeOver.IsChecked = false;
                    }
                }
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public bool KeepUnknown
        {
            get
            {
                return checkKeepUnknown.IsChecked.HasValue && checkKeepUnknown.IsChecked.Value;
            }
        }

        public bool DeleteShortAdr
        {
            get
            {
                return checkDeleteShortAdr.IsChecked.HasValue && checkDeleteShortAdr.IsChecked.Value;
            }
        }

        /// <summary>
        /// True only when group assignment is checked and the selector has a selection; otherwise
        /// GroupAssignNumber yields 0.
        /// </summary>
        public bool HasGroupAssignNumber
        {
            get
            {
                return checkGroupAssign.IsChecked.HasValue && (comboGroupSelector.SelectedItem != null) && checkGroupAssign.IsChecked.Value;
            }
        }

        /// <summary>
        /// Maps the selector index to a group number, where 0 means none. With three channel groups
        /// there are five items: indices 0 to 2 give 1 to 3, index 3 (singles) gives 4, and index 4
        /// (unassigned) gives 0.
        /// </summary>
        public int GroupAssignNumber
        {
            get
            {
                int retval = 0; // no assignment or no box selected
                if (HasGroupAssignNumber)
                {
                    if (comboGroupSelector.SelectedIndex != comboGroupSelector.Items.Count - 1)  // != Unassigned
                    {
                        retval = comboGroupSelector.SelectedIndex + 1;
                    }
                }
                return retval;
            }
        }

        public bool TakeOver
        {
            get
            {
                return this.checkTakeOver.IsChecked.HasValue && this.checkTakeOver.IsChecked.Value;
            }
        }

        /// <summary>
        /// Short form without group assignment; the group output is discarded.
        /// </summary>
        public static int confirmAction(string theCaption, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true)
        {
            byte tmpGroupNumber = 0;
            return Confirm.confirmAction(theCaption, out tmpGroupNumber, theText, showKeepUnknown, showDelShortAdr, false);
        }

        public static int confirmAction(string theCaption, out byte theGroupNumber, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true, bool showGroupAssign = true)
        {
            return Confirm.confirmActionEx(null, theCaption, out theGroupNumber, theText, showKeepUnknown, showDelShortAdr, showGroupAssign);
        }

        /// <summary>
        /// Returns -1 when the dialog is cancelled or closed. On OK it returns the take-over flag
        /// (1 or 0) when take-over is shown. Otherwise it returns a bit set, 1 for keep unknown and
        /// 2 for delete short addresses, so both checked gives 3.
        /// </summary>
        public static int confirmActionEx(object theContext, string theCaption, out byte theGroupNumber, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true, bool showGroupAssign = true, bool showTakeOver = false)
        {
            Confirm dialog = new Confirm(theContext);
            if (!string.IsNullOrEmpty(theCaption))
            {
                dialog.Title = theCaption;
            }
            if (!string.IsNullOrEmpty(theText))
            {
                dialog.textMessage.Text = theText;
            }
            if (!showKeepUnknown)
            {
                dialog.checkKeepUnknown.Visibility = Visibility.Collapsed;
            }
            if (!showDelShortAdr)
            {
                dialog.checkDeleteShortAdr.Visibility = Visibility.Collapsed;
            }

            dialog.checkTakeOver.Visibility = (showTakeOver) ? Visibility.Visible : Visibility.Collapsed;

            // Hides the whole row, check box and selector together; unchecking first keeps
            // HasGroupAssignNumber false.
            if (!showGroupAssign)
            {
                dialog.checkGroupAssign.IsChecked = false;
                (dialog.checkGroupAssign.Parent as System.Windows.Controls.DockPanel).Visibility = Visibility.Collapsed;
            }
            dialog.ShowDialog();

            // Set before the result check so the out value is 0 on cancel and whenever no group is
            // chosen.
            theGroupNumber = 0x00;
            // Removes the handlers added in Confirm_Loaded once the dialog has closed.
            if (dialog.checkTakeOver.Visibility == Visibility.Visible)
            {
                dialog.checkTakeOver.Checked -= new RoutedEventHandler(dialog.Validate_Checked);
                dialog.checkGroupAssign.Checked -= new RoutedEventHandler(dialog.Validate_Checked);
            }

            if (dialog.DialogResult.HasValue && dialog.DialogResult.Value)
            {
                int retVal = 0;
                // When take-over is shown it replaces the other two flags in the result, and keep
                // unknown and delete short addresses are ignored.
                if (dialog.checkTakeOver.Visibility == Visibility.Visible)
                {
                    retVal = (dialog.TakeOver) ? 1 : 0;
                }
                else
                {
                    retVal = (dialog.KeepUnknown) ? 1 : 0;
                    retVal |= (dialog.DeleteShortAdr) ? 2 : 0;
                }
                // Only callers that asked for group assignment get a group number back.
                if (showGroupAssign)
                {
                    theGroupNumber = (byte)dialog.GroupAssignNumber;
                }
                return retVal;
            }
            return -1;
        }
    }


    /// <summary>
    /// Interaction logic for ConfirmOld.xaml
    /// </summary>
    public partial class ConfirmOld : Window
    {
        public ConfirmOld()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(ConfirmOld_Loaded);
        }

        private void ConfirmOld_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns 0 for OK and -1 for Cancel or closing, the same cancel value as
        /// Confirm.confirmAction.
        /// </summary>
        public static int confirmAction(string theCaption)
        {
            ConfirmOld dialog = new ConfirmOld();
            if (!string.IsNullOrEmpty(theCaption))
            {
                dialog.Title = theCaption;
            }

            dialog.ShowDialog();
            if (dialog.DialogResult.HasValue && dialog.DialogResult.Value)
            {
                return 0;
            }
            return -1;
        }
    }
}
