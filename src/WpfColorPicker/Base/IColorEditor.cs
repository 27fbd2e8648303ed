/*
 * Enumerates colour picker panels and drawing styles, and the contract a colour editor exposes:
 * its panel, an RGB colour and a change event.
 */
using System;
using System.Windows.Media;

namespace WpfColorPicker.Base
{
    public enum Panel
    {
        Unknown = -1,
        ColorTemperaturePanel = 0,
        ColorRGBWPanel = 1,
        ColorXYPanel = 2
    }

    public enum eDrawStyle
    {
        Hue = 0,
        Saturation = 1,
        Brightness = 2,
        Red = 3,
        Green = 4,
        Blue = 5,
        Temperature = 6,
        XY = 7
    }

    internal interface IColorEditor
    {
        Panel PanelType { get; }
        Color RGB { get; set; }
        event EventHandler<Color> ValueChanged;
    }
}
