/*
 * Tests the colour-space conversions and ColorValue: saturation stays zero for black and white, an
 * xy chromaticity becomes XYZ at luminance 1, and ColorValue reads coordinates from strings,
 * prints them as CSV and hashes by value.
 */
using WpfColorPicker.Base;
using Xunit;

namespace Dali.DcaApp.Tests
{
    public class ColorTests
    {
        [Fact]
        public void ColourSpacesConvertBlackWhiteAndChromaticity()
        {
            Assert.Equal(0f, ColorSpaces.HSB_ToHSL(new ColorSpaces.HSB { H = 0, S = 0, B = 0 }).S);
            Assert.Equal(0f, ColorSpaces.HSB_ToHSL(new ColorSpaces.HSB { H = 0, S = 0, B = 1 }).S);
            Assert.Equal(0f, ColorSpaces.HSL_ToHSB(new ColorSpaces.HSL { H = 0, S = 0, L = 0 }).S);

            var lXY = new ColorSpaces.XY { X = 0.2f, Y = 0.6f };
            var lXYZ = new ColorSpaces.XYZ();
            lXY.ToXYZ(ref lXYZ);
            // At Y = 1, Z = (1 − x − y) / y = (1 − 0.2 − 0.6) / 0.6 = 0.3333, the usual CIE xyY
            // rule, and the ref overload must give the same Z.
            Assert.Equal(0.3333f, lXY.ToXYZ().Z, 3);
            Assert.Equal(lXYZ.Z, lXY.ToXYZ().Z, 5);
        }

        [Fact]
        public void ColorValueReadsShortXYStringsAndHashesByValue()
        {
            var lValue = new ColorValue(ColorValueType.ColorXY, ColorValueType.ColorXY);
            lValue.FromStrings("0.3");
            Assert.Equal("0.0000;0.0000;1.0000", lValue.ToCsvString());

            lValue = new ColorValue(ColorValueType.ColorXYZ, ColorValueType.ColorXYZ);
            lValue.FromStrings("0.2", "0.6");
            Assert.Equal("0.3333;1.0000;0.3333", lValue.ToCsvString());

            // Two separately built values with equal contents must hash alike, so the hash comes
            // from the fields, not the instance.
            Assert.Equal(new ColorValue(ColorValueType.ColorHSV, ColorValueType.ColorHSV).GetHashCode(),
                new ColorValue(ColorValueType.ColorHSV, ColorValueType.ColorHSV).GetHashCode());
        }
    }
}
