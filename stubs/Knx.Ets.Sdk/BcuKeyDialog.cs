// Stand-in for the ETS SDK's BCU key prompt (Knx.Ets.Sdk.Dialogs.BcuKeyDialog): a plain window that asks
// for the device's access key.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Knx.Ets.Sdk.Dialogs
{
    public class BcuKeyDialog : Window
    {
        private readonly TextBox mKeyBox = new TextBox { Margin = new Thickness(8) };

        public BcuKeyDialog()
        {
            Title = "BCU key";
            SizeToContent = SizeToContent.WidthAndHeight;
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(8) };
            ok.Click += (sender, e) => DialogResult = uint.TryParse(mKeyBox.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
            var panel = new StackPanel { MinWidth = 200 };
            panel.Children.Add(new Label { Content = "Key (hex):" });
            panel.Children.Add(mKeyBox);
            panel.Children.Add(ok);
            Content = panel;
        }

        public uint BcuKey
        {
            get { return uint.Parse(mKeyBox.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
        }
    }
}
