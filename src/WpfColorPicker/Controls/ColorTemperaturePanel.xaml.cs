/*
 * Edits a colour as a temperature held in mTemperature, shown on a slider over a static gradient
 * image and in a numeric text box. Slider moves go through the Temperature setter. Text entered on
 * Return or focus loss is validated and parsed into mTemperature or pushed to its binding. Both
 * paths end in UpdateView, which writes the box and slider and raises ValueChanged with the
 * temperature's RGB estimate. The stored value may exceed the slider Maximum, up to
 * ColorValue.VMAX_TEMPERATURE, while the slider stays at its end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfColorPicker.Base;
using Dali.DcaApp;

namespace WpfColorPicker.Controls
{
    public partial class ColorTemperaturePanel : UserControl, IColorEditor
    {
        #region Initialization
        public ColorTemperaturePanel()
        {
            InitializeComponent();

            Loaded += ColorTemperaturePanel_Loaded;
            Unloaded += ColorTemperaturePanel_Unloaded;

            SizeChanged += ColorTemperaturePanel_SizeChanged;
        }

        /// <summary>
        /// Detaches what Loaded attaches, so each load cycle holds one subscription.
        /// </summary>
        private void ColorTemperaturePanel_Unloaded(object sender, RoutedEventArgs e)
        {
            textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            textBox.LostFocus -= TextBox_LostFocus;
        }

        /// <summary>
        /// The bounds are the slider Minimum and VMAX_TEMPERATURE rather than the slider Maximum,
        /// so typed values may go past the slider's end.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, (int)valueSlider.Minimum, ColorValue.VMAX_TEMPERATURE);
        }

        private void ColorTemperaturePanel_Loaded(object sender, RoutedEventArgs e)
        {
            mIgnoreEvents = true;

            textInfo.Text = Translator.DoTranslate("CPICK_CTEMP_PANELTEXT", "The background colour of temperature value slider\nis an RGB estimation and does not reflect the real lighting.");
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/Dali.DcaApp;component/WpfColorPicker/Resources/ctemp_380x20.png", UriKind.Absolute);
            image.EndInit();
            imgGradient.Source = image;
            imgGradient.Stretch = System.Windows.Media.Stretch.Fill;

            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            textBox.LostFocus += TextBox_LostFocus;

            mIgnoreEvents = false;
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Handle_NumberKey(sender as TextBox, e, (int)valueSlider.Minimum, ColorValue.VMAX_TEMPERATURE);
        }

        /// <summary>
        /// On Return, the text is validated against the bounds and either pushed into an existing
        /// binding or, with no binding, parsed straight into mTemperature. The key is marked
        /// handled. Other keys except Delete, Backspace and the left/right arrows are swallowed
        /// unless they are digits, keypad digits or the period key; this relies on D0..D9 and
        /// NumPad0..NumPad9 being contiguous in Key.
        /// </summary>
        private void Handle_NumberKey(TextBox theBox, KeyEventArgs theEvent, int theMinValue, int theMaxValue)
        {
            if (theBox != null)
            {
                if (theEvent.Key == Key.Return)
                {
                    WpfUtils.ValidateTextBoxInt(theBox, theMinValue, theMaxValue);
                    theBox.CaretBrush = Brushes.Transparent;

                    var bindingExpression = theBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression == null)
                    {
                        if (ushort.TryParse(theBox.Text, out mTemperature))
                            UpdateView();
                    }
                    else
                    {
                        bindingExpression.UpdateSource();
                    }
                    theEvent.Handled = true;
                }
                else if (theEvent.Key != Key.Delete && theEvent.Key != Key.Back && theEvent.Key != Key.Left && theEvent.Key != Key.Right)
                {
                    theEvent.Handled = (theEvent.Key < Key.D0 || theEvent.Key > Key.D9) &&
                                       (theEvent.Key < Key.NumPad0 || theEvent.Key > Key.NumPad9) &&
                                       (theEvent.Key != Key.OemPeriod);
                }
                theBox.CaretBrush = null;
            }
        }

        private void Handle_EditLostFocus(TextBox theBox, RoutedEventArgs theEvent, int theMinValue, int theMaxValue)
        {
            if (theBox != null)
            {
                WpfUtils.ValidateTextBoxInt(theBox, theMinValue, theMaxValue);

                var bindingExpression = theBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression == null)
                {
                    if (ushort.TryParse(theBox.Text, out mTemperature))
                        UpdateView();
                }
                else
                {
                    bindingExpression.UpdateSource();
                }

                theEvent.Handled = true;
                theBox.CaretBrush = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Height is checked only if the width check has not already marked the event handled;
        /// out-of-range sizes only set Handled.
        /// </summary>
        private void ColorTemperaturePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                if (e.NewSize.Width < MinWidth || e.NewSize.Width > MaxWidth)
                    e.Handled = true;
            }
            if (e.HeightChanged && !e.Handled)
            {
                if (e.NewSize.Height < MinHeight || e.NewSize.Height > MaxHeight)
                    e.Handled = true;
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Values above the slider Maximum are kept, capped at VMAX_TEMPERATURE, with the slider
        /// pinned at Maximum. Values below Minimum are raised to it, so with Minimum 1000 an input
        /// of 500 becomes 1000. UpdateView runs even for an unchanged value.
        /// </summary>
        public ushort Temperature
        {
            get { return mTemperature; }
            set
            {
                if (value != mTemperature)
                {
                    if (value > valueSlider.Maximum)
                    {
                        if (value > ColorValue.VMAX_TEMPERATURE)
                            value = ColorValue.VMAX_TEMPERATURE;
                        valueSlider.Value = valueSlider.Maximum;
                    }
                    else if (value < valueSlider.Minimum)
                    {
                        valueSlider.Value = valueSlider.Minimum;
                        value = (ushort)valueSlider.Minimum;
                    }
                    mTemperature = value;
                }
                UpdateView();
            }
        }

        public ushort MinTemperature
        {
            get { return (ushort)valueSlider.Minimum; }
            set { valueSlider.Minimum = value; }
        }

        public ushort MaxTemperature
        {
            get { return (ushort)valueSlider.Maximum; }
            set { valueSlider.Maximum = value; }
        }

        /// <summary>
        /// The setter routes the converted temperature through Temperature, so the same clamping
        /// applies.
        /// </summary>
        public Color RGB
        {
            get
            {
                return ColorSpaces.Temperature_ToColor(mTemperature);
            }
            set
            {
                Temperature = (ushort)ColorSpaces.ColorToTemperature(value);
                UpdateView();
            }
        }

        public Base.Panel PanelType
        {
            get { return Base.Panel.ColorTemperaturePanel; }
        }
        #endregion

        public event EventHandler<Color> ValueChanged;

        #region Private Event Handlers
        /// <summary>
        /// Ignores the slider reading ColorValue.MAX_TEMPERATURE while the stored value is above
        /// it, so a slider pinned at its end does not pull the stored temperature back down.
        /// </summary>
        private void valueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ushort tempValue = (ushort)valueSlider.Value;
            if (tempValue == ColorValue.MAX_TEMPERATURE && mTemperature > ColorValue.MAX_TEMPERATURE)
                return;

            Temperature = tempValue;
        }
        #endregion

        /// <summary>
        /// The slider is assigned only when it differs. That assignment fires
        /// valueSlider_ValueChanged, whose nested UpdateView returns at once because mIgnoreEvents
        /// is set.
        /// </summary>
        private void UpdateView()
        {
            if (!mIgnoreEvents)
            {
                mIgnoreEvents = true;
                textBox.Text = mTemperature.ToString();
                if (mTemperature != (ushort)valueSlider.Value)
                    valueSlider.Value = mTemperature;
                ValueChanged?.Invoke(this, RGB);
                mIgnoreEvents = false;
            }
        }

        #region Private Data
        private bool mIgnoreEvents;
        private ushort mTemperature;
        #endregion
    }
}
