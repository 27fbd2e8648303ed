/*
 * Implements a WPF colour editor that works in chromaticity x,y with the luminance Y1 kept at 1.0
 * for edits made in the panel. Slider moves and confirmed text-box entries all go through
 * UpdateView, which rebuilds mYXY from the slider values and raises ValueChanged with the RGB
 * colour. The RGB and XY setters load a colour from outside. They set mIgnoreEvents while moving
 * the sliders so the slider handlers' UpdateView calls do nothing, then raise ValueChanged once
 * without overwriting mYXY. The text-box handlers are attached in Loaded and all subscriptions are
 * removed in Unloaded.
 */
#region Using directives.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using WpfColorPicker.Base;
using static WpfColorPicker.Base.ColorSpaces;
#endregion

namespace WpfColorPicker.Controls
{
  /// <summary>
  /// Interaction logic for ColorXYPanel.xaml
  /// </summary>
  public partial class ColorXYPanel : UserControl, IColorEditor
  {
    /// <summary>
    /// Re-entrancy guard: while true, UpdateView returns without rebuilding mYXY or raising
    /// ValueChanged.
    /// </summary>
    private bool mIgnoreEvents = false;
    private YXY mYXY;

    #region Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="ColorXYPanel"/> class.
    /// </summary>
    public ColorXYPanel()
    {
      // Starting colour is x = y = 0.33 with Y1 = 1.0, before any setter runs.
      mYXY.Y1 = 1.0f;
      mYXY.X = 0.33f;
      mYXY.Y2 = 0.33f;

      this.InitializeComponent();
      this.Loaded += ColorXYPanel_Loaded;
      this.Unloaded += ColorXYPanel_Unloaded;
      this.SizeChanged += ColorXYPanel_SizeChanged;
    }

    private void ColorXYPanel_Loaded(object sender, RoutedEventArgs e)
    {
      // Guarded so any change raised while the panel is being wired up does not fire ValueChanged.
      mIgnoreEvents = true;
      textInfo.Text = Translator.DoTranslate("CPICK_XY_PANELTEXT", "The RGB colour calculated by X,Y values is an estimation and does not reflect the real lighting.");
      valX.PreviewKeyDown += val_PreviewKeyDown;
      valY.PreviewKeyDown += val_PreviewKeyDown;

      valX.LostFocus += Val_LostFocus;
      valY.LostFocus += Val_LostFocus;
      mIgnoreEvents = false;
    }
    private void ColorXYPanel_Unloaded(object sender, RoutedEventArgs e)
    {
      // Removes the Loaded wiring and also the constructor's SizeChanged, Unloaded and Loaded
      // subscriptions.
      valX.PreviewKeyDown -= val_PreviewKeyDown;
      valY.PreviewKeyDown -= val_PreviewKeyDown;
      valX.LostFocus -= Val_LostFocus;
      valY.LostFocus -= Val_LostFocus;
      this.SizeChanged -= ColorXYPanel_SizeChanged;
      this.Unloaded -= ColorXYPanel_Unloaded;
      this.Loaded -= ColorXYPanel_Loaded;
    }
    #endregion

    private void val_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Both boxes are clamped to sliderX's range, including the Y box.
      Handle_NumberKey(sender as TextBox, e, sliderX.Minimum, sliderX.Maximum);
    }

    private void Val_LostFocus(object sender, RoutedEventArgs e)
    {
      Handle_EditLostFocus(sender as TextBox, e, sliderX.Minimum, sliderX.Maximum);
    }

    /// <summary>
    /// On Return, parses and clamps the text, then refreshes. Other keys are filtered so only
    /// digits, the period and basic editing keys reach the box. Unparsable text on Return is left
    /// as typed and the key is not marked handled.
    /// </summary>
    private void Handle_NumberKey(TextBox theBox, KeyEventArgs theEvent, double theMinValue, double theMaxValue)
    {
      if (theBox != null)
      {
        if (theEvent.Key == Key.Return)
        {
          if (double.TryParse(theBox.Text, out double newValue))
          {
            theBox.CaretBrush = Brushes.Transparent;
            if (newValue < theMinValue)
            {
              newValue = theMinValue;
              // Out-of-range input is written back as the bound. With a maximum of 0.8, typing
              // 0.95 leaves "0.8" in the box.
              theBox.Text = newValue.ToString();
            }
            else if (newValue > theMaxValue)
            {
              newValue = theMaxValue;
              theBox.Text = newValue.ToString();
            }
            UpdateView();
            theEvent.Handled = true;
          }
        }
        // Allow: backspace, delete, Left, Right
        else if (theEvent.Key != Key.Delete && theEvent.Key != Key.Back &&
          theEvent.Key != Key.Left && theEvent.Key != Key.Right)
        {
          // Block every other key except numbers 0-9, numpad 0-9 and the period
          theEvent.Handled = (theEvent.Key < Key.D0 || theEvent.Key > Key.D9) &&
                             (theEvent.Key < Key.NumPad0 || theEvent.Key > Key.NumPad9) && theEvent.Key != Key.OemPeriod;
        }
        // Restores the caret brush that was hidden during the rewrite; this runs for every key.
        theBox.CaretBrush = null;
      }
    }

    /// <summary>
    /// Same parse-and-clamp as Return in Handle_NumberKey, applied when the box loses focus;
    /// unparsable text is ignored.
    /// </summary>
    private void Handle_EditLostFocus(TextBox theBox, RoutedEventArgs theEvent, double theMinValue, double theMaxValue)
    {
      if (theBox != null && double.TryParse(theBox.Text, out double newValue))
      {
        theBox.CaretBrush = Brushes.Transparent;
        if (newValue < theMinValue)
        {
          newValue = theMinValue;
          theBox.Text = newValue.ToString();
        }
        else if (newValue > theMaxValue)
        {
          newValue = theMaxValue;
          theBox.Text = newValue.ToString();
        }
        UpdateView();
        theEvent.Handled = true;
      }
    }

    #region Events
    private void sliderX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      // Rounded to four decimals: 0.312345 becomes Round(3123.45) = 3123, so 0.3123.
      mYXY.X = (float)(Math.Round(e.NewValue * 10000.0) / 10000.0);
      UpdateView();
    }

    private void sliderY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      mYXY.Y2 = (float)(Math.Round(e.NewValue * 10000.0) / 10000.0);
      UpdateView();
    }

    private void ColorXYPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (e.WidthChanged)
      {
        // Once width is out of range the event is marked handled, which skips the height check
        // below.
        if ((e.NewSize.Width < this.MinWidth) || (e.NewSize.Width > this.MaxWidth))
        {
          e.Handled = true;
        }
      }
      if (e.HeightChanged && !e.Handled)
      {
        if ((e.NewSize.Height < this.MinHeight) || (e.NewSize.Height > this.MaxHeight))
        {
          e.Handled = true;
        }
      }
    }
    #endregion

    #region IColorEditor Member
    /// <summary>
    /// Gets/Sets the RGB color
    /// </summary>
    /// <value>The RGB color value.</value>
    public Color RGB
    {
      get { return XyzConverter.ToColor(mYXY); }
      set
      {
        // Converts the colour into mYXY in place, so Y1 comes from the colour rather than being
        // forced to 1.0.
        YxyConverter.ToColorSpace(value, ref mYXY);
        mIgnoreEvents = true;
        sliderX.Value = Math.Round(mYXY.X * 10000.0) / 10000.0;
        sliderY.Value = Math.Round(mYXY.Y2 * 10000.0) / 10000.0;
        mIgnoreEvents = false;
        // false keeps the converted mYXY instead of rebuilding it from the sliders; only
        // ValueChanged is raised.
        UpdateView(false);
      }
    }

    /// <summary>
    /// Gets/Sets the YXY color
    /// </summary>
    /// <value>The YXY color value.</value>
    public YXY XY
    {
      get { return mYXY; }
      set
      {
        mYXY = value;
        mIgnoreEvents = true;
        sliderX.Value = Math.Round(mYXY.X * 10000.0) / 10000.0;
        sliderY.Value = Math.Round(mYXY.Y2 * 10000.0) / 10000.0;
        mIgnoreEvents = false;
        UpdateView(false);
      }
    }

    /// <summary>
    /// Gets the type of IColorEditor.
    /// </summary>
    public WpfColorPicker.Base.Panel PanelType
    {
      get { return WpfColorPicker.Base.Panel.ColorXYPanel; }
    }

    /// <summary>
    /// Provide the value change of the control.
    /// </summary>
    public event EventHandler<Color> ValueChanged;
    #endregion

    /// <summary>
    /// With doAssign true, rebuilds mYXY from the current slider positions with Y1 reset to 1.0. In
    /// either case it publishes the resulting RGB through ValueChanged, which reads the RGB getter.
    /// Setting mIgnoreEvents around the work stops changes made by subscribers from re-entering.
    /// </summary>
    private void UpdateView(bool doAssign = true)
    {
      if (!mIgnoreEvents)
      {
        mIgnoreEvents = true;
        if (doAssign)
        {
          mYXY.Y1 = 1.0f;
          mYXY.X = (float)(Math.Round(sliderX.Value * 10000.0) / 10000.0);
          mYXY.Y2 = (float)(Math.Round(sliderY.Value * 10000.0) / 10000.0);
        }
        ValueChanged?.Invoke(this, this.RGB);
        mIgnoreEvents = false;
      }
    }
  }
}
