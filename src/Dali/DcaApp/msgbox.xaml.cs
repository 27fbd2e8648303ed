/*
 * Shows a message with OK and Cancel and a check box to stop further notices; showDialog applies
 * that box to the caller's DeviceWrapper and returns whether OK was pressed.
 */
using System.Windows;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for MsgBox.xaml
    /// </summary>
    public partial class MsgBox : Window
    {
        public MsgBox() : this(string.Empty, string.Empty) {}

        /// <summary>
        /// Message raises no change notice, so it must be set before the window is shown for the
        /// bound text to display it.
        /// </summary>
        public MsgBox(string theCaption, string theMessage)
        {
            InitializeComponent();
            this.Message = theMessage;
            this.Title = theCaption;

            this.Loaded += new RoutedEventHandler(MsgBox_Loaded);
        }

        public string Message { get; private set; }

        private void MsgBox_Loaded(object sender, RoutedEventArgs e)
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

        public bool SkipNotification
        {
            get
            {
                return checkNotify.IsChecked.HasValue && checkNotify.IsChecked.Value;
            }
        }

        /// <summary>
        /// AllowNotification is written whichever way the dialog closes, so ticking the box and
        /// pressing Cancel still silences later notices. The result is true only for OK.
        /// </summary>
        public static bool showDialog(DeviceWrapper theContext, string theCaption, string theMessage)
        {
            MsgBox msgBox = new MsgBox(theCaption, theMessage);
            msgBox.ShowDialog();
            theContext.AllowNotification = !msgBox.SkipNotification;

            return (msgBox.DialogResult.HasValue) && msgBox.DialogResult.Value;
        }
    }
}
