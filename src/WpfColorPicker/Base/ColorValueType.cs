/*
 * Lists the colour models as bit flags, with NoColor as zero and None as 0xFF, so checks for a
 * real colour test both >= ColorXY and != None.
 */
using System;
using System.ComponentModel;

namespace WpfColorPicker.Base
{
    [Flags]
    public enum ColorValueType
    {
        [Description("None")]
        None = 0xFF,
        [Description("No Colour")]
        NoColor = 0x00,
        [Description("Colour XY")]
        ColorXY = 0x01,
        [Description("Colour Temperature")]
        ColorTemperature = 0x02,
        [Description("Colour RGB")]
        ColorRGB = 0x04,
        [Description("Colour RGBW")]
        ColorRGBW = 0x08,
        [Description("Colour HSV")]
        ColorHSV = 0x10,
        [Description("Colour HSVW")]
        ColorHSVW = 0x20,
        ColorXYZ = 0x40
    }
}
