/*
 * Hosts one color editor panel at a time and picks it from the value type of a ColorValue. Setting
 * ColorValue copies the incoming value into the dialog's own instance. If the supported or current
 * type changed, it switches panels, then pushes the matching component (HSV, RGBW, temperature or
 * XY) into the active panel. The active panel raises ValueChanged, which enables OK and updates
 * the preview. OK reads the component back from the panel into the stored value and sets
 * DialogResult. SelectPanelByColorType maps a type to a Base.Panel through SelectedPanel, whose
 * setter goes through ColorPanel to rewire the event subscription and the content host.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WpfColorPicker
{
    using WpfColorPicker.Controls;
    using WpfColorPicker.Base;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for SelectColorDialog.xaml
    /// </summary>
    public partial class SelectColorDialog :  Window
    {
        /// <summary>
        /// Starts as Unknown and is compared in the SelectedPanel setter to skip reassigning the
        /// panel that is already shown.
        /// </summary>
        private Base.Panel mSelectedPanel = Base.Panel.Unknown;
        /// <summary>
        /// Dialog-owned value that the ColorValue setter copies into and that OK writes results
        /// into. With CurrentType None, the first typed value passed in always counts as a type
        /// change and selects a panel.
        /// </summary>
        private ColorValue mColorValue = new ColorValue() { CurrentType = ColorValueType.None };
        private FrameworkElement mActivePanel = null;
        /// <summary>
        /// Indexed by the integer value of a Base.Panel, so only panel values 0 to 2 fit.
        /// SelectedPanel creates a new panel whenever a slot is null.
        /// </summary>
        private IColorEditor[] mEditorPanels = new IColorEditor[3];

        #region Konstruktoren

        public SelectColorDialog()
        {
            InitializeComponent();
            this.Loaded += SelectColorDialog_Loaded;
            this.Unloaded += SelectColorDialog_Unloaded;
        }

        /// <summary>
        /// Initialisiert den ColorPicker mit einem Farbpanel
        /// </summary>
        /// <param name="theSupportedColors"></param>
        public SelectColorDialog(ColorValueType theSupportedColors, bool isMultiColor)
            : this()
        {
            // A type that maps to no panel makes SelectPanelByColorType return false, and the
            // dialog closes itself right after construction.
            if (!SelectPanelByColorType(theSupportedColors))
                this.Close();
        }

        #endregion

        #region Event bei geladenen Fenster

        private void SelectColorDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Hiding the selector means the user cannot switch panels by hand; the panel always
            // follows the value type.
            this.panelSelector.Visibility = Visibility.Collapsed;
        }

        private void SelectColorDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches both window handlers and drops the panel references when the window leaves
            // the tree.
            this.Loaded -= SelectColorDialog_Loaded;
            this.Unloaded -= SelectColorDialog_Unloaded;
            mEditorPanels = null;
            mActivePanel = null;
        }

        #endregion

        #region Event bei Auswahl andere Farbe

        private void PanelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        #endregion

        #region Event bei bestätigen

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // With no active panel, editor is null, so OK still succeeds and leaves the stored
            // value unchanged.
            IColorEditor editor = this.mActivePanel as IColorEditor;
            if (editor != null)
            {
                switch (editor.PanelType)
                {
                    case Base.Panel.ColorRGBWPanel:
                        // The RGBW panel serves two models, so CurrentType decides which one is
                        // read back; for example, ColorHSVW copies the panel's HSB into HSV. Any
                        // other type marks the event handled and returns before DialogResult is
                        // set, so the dialog stays open.
                        switch (mColorValue.CurrentType)
                        {
                            case ColorValueType.ColorHSV:
                            case ColorValueType.ColorHSVW:
                                this.mColorValue.HSV = (this.mActivePanel as ColorRGBWPanel).HSB;
                                break;
                            case ColorValueType.ColorRGB:
                            case ColorValueType.ColorRGBW:
                                this.mColorValue.RGBW = (this.mActivePanel as ColorRGBWPanel).RGBW;
                                break;
                            default:
                                e.Handled = true;
                                return;
                        }

                        break;
                    case Base.Panel.ColorTemperaturePanel:
                        this.mColorValue.Temperature = (this.mActivePanel as ColorTemperaturePanel).Temperature;
                        break;
                    case Base.Panel.ColorXYPanel:
                        this.mColorValue.XY = (this.mActivePanel as ColorXYPanel).XY;
                        break;
                }
            }
            // Setting DialogResult to true closes a window shown with ShowDialog and reports
            // acceptance to the caller.
            this.DialogResult = true;
        }

        #endregion

        #region Event wenn der ausgegebene Wert sich geändert hat

        internal void OnValueChanged(object theSender, Color theColor)
        {
            // Only events from the current panel count, so a late event from a panel that was
            // swapped out is ignored.
            if (theSender == this.mActivePanel)
            {
                this.btnOK.IsEnabled = true;
                // A transparent color still enables OK but leaves the previous preview brush in
                // place.
                if (theColor != Colors.Transparent)
                {
                    this.selectedColor.Background = new SolidColorBrush(theColor);
                    // The text color comes from ContrastColor so it stays readable on the
                    // previewed background.
                    this.selectedColor.Foreground = new SolidColorBrush(ColorSpaces.ContrastColor(theColor));
                }
            }
        }

        #endregion
        
#region Eigenschaften

        /// <summary>
        /// Gibt das Panel zur Farbauswahl
        /// </summary>
        internal IColorEditor ColorPanel
        {
            get
            {
                return this.mActivePanel as IColorEditor;
            }
            set
            {
                // The old panel is unsubscribed, hidden and removed from the host before the new
                // one is attached, so only one panel ever drives OnValueChanged.
                if(this.mActivePanel != null)
                {
                    (this.mActivePanel as IColorEditor).ValueChanged -= this.OnValueChanged;
                    this.mActivePanel.Visibility = Visibility.Hidden;
                    this.colorPanel.Content = null;
                }

                // The value must be both an IColorEditor and a FrameworkElement. Setting
                // DataContext to null locally stops the panel from inheriting the window's data
                // context.
                this.mActivePanel = (FrameworkElement)value;
                this.mActivePanel.DataContext = null;
                if (mActivePanel != null)
                {
                    this.colorPanel.Content = this.mActivePanel;
                    // Gives the panel the dialog's minimum height so it fills the content area.
                    this.mActivePanel.MinHeight = this.MinHeight;
                    this.mActivePanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                    this.mActivePanel.VerticalAlignment = VerticalAlignment.Stretch;
                    value.ValueChanged += this.OnValueChanged;
                    this.mActivePanel.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Gibt das gewählte Panel
        /// </summary>
        internal Base.Panel SelectedPanel
        {
            get
            { return this.mSelectedPanel; }
            set
            {
                // Also reassigns when no panel is active yet, so selecting the same panel type
                // still creates a panel the first time.
                if (value != this.mSelectedPanel || this.mActivePanel == null)
                {
                    switch (value)
                    {
                        case Base.Panel.ColorTemperaturePanel:
                            this.ColorPanel = mEditorPanels[(int)Base.Panel.ColorTemperaturePanel] ?? new ColorTemperaturePanel();
                            // The color preview is shown only for the RGBW panel; the temperature
                            // and XY panels hide it.
                            this.selectedColor.Visibility = Visibility.Hidden;
                            break;
                        case Base.Panel.ColorRGBWPanel:
                            this.ColorPanel = mEditorPanels[(int)Base.Panel.ColorRGBWPanel] ?? new ColorRGBWPanel();
                            this.selectedColor.Visibility = Visibility.Visible;
                            break;
                        case Base.Panel.ColorXYPanel:
                            this.ColorPanel = mEditorPanels[(int)Base.Panel.ColorXYPanel] ?? new ColorXYPanel();
                            this.selectedColor.Visibility = Visibility.Hidden;
                            break;
                    }
                    // A value not handled above, such as Unknown, is still recorded here while the
                    // active panel stays as it was.
                    this.mSelectedPanel = value;
                }
            }

        }

        /// <summary>
        /// Gibt den Wert
        /// </summary>
        public ColorValue ColorValue
        {
            get
            {
                return this.mColorValue;
            }
            set
            {
                if (value != null)
                {
                    // Compared before CopyTo, because after copying both sides would hold the same
                    // types.
                    Boolean reinit = (value.SupportedTypes != this.mColorValue.SupportedTypes)
                        || (value.CurrentType != this.mColorValue.CurrentType);
                    value.CopyTo(this.mColorValue);
                    if (reinit)
                        this.SelectPanelByColorType(value.CurrentType);
                    // Each case casts the active panel to the type that SelectPanelByColorType
                    // chose for this CurrentType. For example, ColorRGBW sets RGBW and enables the
                    // white channel, while ColorRGB sets RGBW with white disabled.
                    switch (this.mColorValue.CurrentType)
                    {
                        case ColorValueType.ColorHSV:
                            (this.mActivePanel as ColorRGBWPanel).HSB = this.mColorValue.HSV;
                            (this.mActivePanel as ColorRGBWPanel).IsWhiteEnabled = false;
                            break;
                        case ColorValueType.ColorHSVW:
                            (this.mActivePanel as ColorRGBWPanel).HSB = this.mColorValue.HSV;
                            (this.mActivePanel as ColorRGBWPanel).IsWhiteEnabled = true;
                            break;
                        case ColorValueType.ColorRGB:
                            (this.mActivePanel as ColorRGBWPanel).RGBW = this.mColorValue.RGBW;
                            (this.mActivePanel as ColorRGBWPanel).IsWhiteEnabled = false;
                            break;
                        case ColorValueType.ColorRGBW:
                            (this.mActivePanel as ColorRGBWPanel).RGBW = this.mColorValue.RGBW;
                            (this.mActivePanel as ColorRGBWPanel).IsWhiteEnabled = true;
                            break;
                        case ColorValueType.ColorTemperature:
                            (this.mActivePanel as ColorTemperaturePanel).Temperature = this.mColorValue.Temperature;
                            break;
                        case ColorValueType.ColorXY:
                            (this.mActivePanel as ColorXYPanel).XY = this.mColorValue.XY;
                            break;
                    }
                }
            }
        }

        #endregion

        #region Public Methoden

        /// <summary>
        /// Prüft und waehlt anhand von Unterstuetzung ein Panel aus
        /// </summary>
        /// <param name="theColorType"></param>
        private Boolean SelectPanelByColorType(ColorValueType theColorType)
        {
            // All four RGB and HSV variants share one panel, and whether the white channel is used
            // is set later through IsWhiteEnabled. None and any other unlisted type return false
            // without changing the panel.
            switch (theColorType)
            {
                case ColorValueType.ColorTemperature:
                    this.SelectedPanel = Base.Panel.ColorTemperaturePanel;
                    break;
                case ColorValueType.ColorXY:
                    this.SelectedPanel = Base.Panel.ColorXYPanel;
                    break;
                case ColorValueType.ColorRGB:
                case ColorValueType.ColorHSV:
                    this.SelectedPanel = Base.Panel.ColorRGBWPanel;
                    break;
                case ColorValueType.ColorRGBW:
                case ColorValueType.ColorHSVW:
                    this.SelectedPanel = Base.Panel.ColorRGBWPanel;
                    break;
                default:
                    return false;
            }
            return true;
        }

        #endregion
    }
}
