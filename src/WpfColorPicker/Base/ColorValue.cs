/*
 * Holds one color in several representations (xyY, XYZ, RGB with white, HSB with white,
 * temperature and a 0–100 scale value), and mCurrentType says which backing field is
 * authoritative. Reading a different representation converts from the current one through the
 * ColorSpaces converters and caches the result in that representation's field. Plain setters only
 * store into their field. The CurrentType setter pulls the new representation from the old one
 * before switching, so the color carries over. ToString renders translated display text,
 * ToCsvString and FromStrings exchange semicolon-separated parts, and FromRaw loads byte payloads.
 * FloatExtension adds tolerance comparison and two-digit rounding for floats.
 */
using System;
using System.Globalization;
using System.Windows.Media;
// ReSharper disable InconsistentNaming

namespace WpfColorPicker.Base
{
  public class ColorValue : ICloneable
  {
    /// <summary>
    /// The flags are OR-combined, so ColorValueType is used as a bit mask; this constant combines
    /// six of its color flags.
    /// </summary>
    public const ColorValueType ALL_COLOR_TYPES = ColorValueType.ColorXY | ColorValueType.ColorTemperature |
                                                  ColorValueType.ColorRGB | ColorValueType.ColorRGBW |
                                                  ColorValueType.ColorHSV | ColorValueType.ColorHSVW;

    /// <summary>
    /// The Temperature setter and FromRaw clamp into MIN_TEMPERATURE..VMAX_TEMPERATURE, so any
    /// stored temperature lies between 1000 and 60000.
    /// </summary>
    public const ushort MIN_TEMPERATURE = 1000;
    public const ushort MAX_TEMPERATURE = 10000;
    public const ushort VMAX_TEMPERATURE = 60000;
    /// <summary>
    /// The initial RGBW (255,0,0) and HSB (H 0, S 1, B 1) values both describe full red, so a fresh
    /// instance shows the same color in either representation.
    /// </summary>
    private ColorSpaces.YXY mYXY = new ColorSpaces.YXY {Y1 = 1f, X = 0f, Y2 = 0f};
    private ColorSpaces.RGBW mRGBW = new ColorSpaces.RGBW {R = 0xff, G = 0x00, B = 0x00, W = 0x00};
    private ColorSpaces.HSB mHSV = new ColorSpaces.HSB {H = 0, S = 1, B = 1, W = 0};
    /// <summary>
    /// Starts at the struct default and is filled only by a setter, by the XYZ getter, or by
    /// conversions that write into it by ref.
    /// </summary>
    private ColorSpaces.XYZ mXYZ;

    /// <summary>
    /// Bit mask of representations this value may take; the constructor and the CurrentType setter
    /// keep the current type inside it.
    /// </summary>
    private ColorValueType mSupportedTypes;
    /// <summary>
    /// Selects which backing field holds the real value; every getter switches on it to decide
    /// whether to convert or to return the stored field.
    /// </summary>
    private ColorValueType mCurrentType;
    private ushort mTemperature = MIN_TEMPERATURE;
    /// <summary>
    /// Only written through ScaleVal (clamped to 100) or raw by FromRaw; it is the value used when
    /// no color type is active.
    /// </summary>
    private byte mScaleValue;

    public ColorValue() : this(ColorValueType.None)
    {
    }

    public ColorValue(ColorValueType theSupportedTypes) : this(theSupportedTypes, ColorValueType.None)
    {
    }

    /// <summary>
    /// The default type is ORed into the mask so the starting type always counts as supported. For
    /// example, supported RGB with default HSV yields a mask of RGB|HSV.
    /// </summary>
    public ColorValue(ColorValueType theSupportedTypes, ColorValueType theDefaultType)
    {
      mSupportedTypes = theSupportedTypes;
      mCurrentType = theDefaultType;
      mSupportedTypes |= theDefaultType;
      mTemperature = MIN_TEMPERATURE;
    }

    public byte ScaleVal
    {
      get { return mScaleValue; }
      set
      {
        // The equality check runs before clamping, so 250 is stored as 100 and any input above 100
        // ends up as 100.
        if (mScaleValue == value) return;
        if (value > 100) value = 100;
        mScaleValue = value;
      }
    }

    public ushort Temperature
    {
      set
      {
        // For example, 500 becomes 1000 and 65000 becomes 60000.
        if (value < MIN_TEMPERATURE)
          value = MIN_TEMPERATURE;
        else if (value > VMAX_TEMPERATURE)
          value = VMAX_TEMPERATURE;
        mTemperature = value;
      }
      get
      {
        Color _color;
        // Derives the temperature from whichever representation is current and caches it in
        // mTemperature. For ColorTemperature, or any type without a case, the stored value is
        // returned unchanged. The derived path casts to ushort without the setter's clamp.
        switch (mCurrentType)
        {
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
              
              mTemperature = (ushort) (ColorSpaces.ColorToTemperature(Color.FromArgb(0xff, mRGBW.R, mRGBW.G, mRGBW.B)));
              break;
          case ColorValueType.ColorXY:
            _color = ColorSpaces.XyzConverter.ToColor(mYXY);
            mTemperature = (ushort) (ColorSpaces.ColorToTemperature(_color));
            break;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            _color = ColorSpaces.HsvConverter.ToColor(mHSV);
            mTemperature = (ushort) (ColorSpaces.ColorToTemperature(_color));
            break;
          case ColorValueType.ColorXYZ:
            _color = ColorSpaces.XyzConverter.ToColor(mXYZ);
            mTemperature = (ushort) (ColorSpaces.ColorToTemperature(_color));
            break;
        }

        return mTemperature;
      }
    }

    public ColorSpaces.XYZ XYZ
    {
      get
      {
        // The RGB paths build an opaque Color (alpha 0xff) and convert it, and xy converts through
        // ToXYZ. When XYZ is current, or no case matches, the stored mXYZ is returned as is.
        switch (mCurrentType)
        {
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
            ColorSpaces.XyzConverter.ToColorSpace(Color.FromArgb(0xff, mRGBW.R, mRGBW.G, mRGBW.B), ref mXYZ);
            break;
          case ColorValueType.ColorTemperature:
            ColorSpaces.XyzConverter.ToColorSpace(ColorSpaces.Temperature_ToColor(Temperature), ref mXYZ);
            break;
          case ColorValueType.ColorXY:
            mYXY.ToXYZ(ref mXYZ);
            break;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            ColorSpaces.XyzConverter.ToColorSpace(ColorSpaces.HSB_ToColor(mHSV), ref mXYZ);
            break;
        }

        return mXYZ;
      }
      // Stores without changing mCurrentType. Unless XYZ is current, the next read for a listed
      // type recomputes and overwrites this field.
      set { mXYZ = value; }
    }

    public ColorSpaces.YXY XY
    {
      get
      {
        // Mirrors the XYZ getter. When xy is current, mYXY is returned without conversion, and XYZ
        // goes through ToYXY.
        switch (mCurrentType)
        {
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
              ColorSpaces.YxyConverter.ToColorSpace(System.Windows.Media.Color.FromArgb(0xff, mRGBW.R, mRGBW.G, mRGBW.B), ref mYXY);
            break;
          case ColorValueType.ColorTemperature:
              ColorSpaces.YxyConverter.ToColorSpace(ColorSpaces.Temperature_ToColor(Temperature), ref mYXY);
            break;
          case ColorValueType.ColorXYZ:
            mXYZ.ToYXY(ref mYXY);
            break;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            ColorSpaces.YxyConverter.ToColorSpace(ColorSpaces.HSB_ToColor(mHSV), ref mYXY);
            break;
        }

        return mYXY;
      }
      set { mYXY = value; }
    }

    public ColorSpaces.RGBW RGBW
    {
      // Stores directly. This takes effect as the color only while RGB or RGBW is current, because
      // other current types rebuild mRGBW on the next read.
      set { mRGBW = value; }
      get
      {
        Color _rgb;
        // The default branch covers RGB, RGBW and the non-color types, and returns the stored RGBW
        // untouched. Every other branch first produces a Color.
        switch (mCurrentType)
        {
          case ColorValueType.ColorXY:
            _rgb = ColorSpaces.YxyConverter.ToColor(mYXY);
            break;
          case ColorValueType.ColorXYZ:
            _rgb = ColorSpaces.XyzConverter.ToColor(mXYZ);
            break;
          case ColorValueType.ColorTemperature:
            _rgb = ColorSpaces.Temperature_ToColor(Temperature);
            break;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            _rgb = ColorSpaces.HSB_ToColor(mHSV);
            break;
          default:
            return mRGBW;
        }

        mRGBW.R = _rgb.R;
        mRGBW.G = _rgb.G;
        mRGBW.B = _rgb.B;
        // White survives the conversion only from HSVW, where it is copied from mHSV.W. All other
        // sources give W = 0.
        mRGBW.W = (byte) (mCurrentType == ColorValueType.ColorHSVW ? mHSV.W : 0);
        return mRGBW;
      }
    }

    public ColorSpaces.HSB HSV
    {
      set { mHSV = value; }
      get
      {
        Color _rgb;
        // When HSV or HSVW is current, no case matches and the stored mHSV is returned. From RGBW
        // the white byte is carried into mHSV.W after ColorToHSB.
        switch (mCurrentType)
        {
          case ColorValueType.ColorXY:
            _rgb = ColorSpaces.YxyConverter.ToColor(mYXY);
            mHSV = ColorSpaces.ColorToHSB(_rgb);
            break;
          case ColorValueType.ColorXYZ:
            _rgb = ColorSpaces.XyzConverter.ToColor(mXYZ);
            mHSV = ColorSpaces.ColorToHSB(_rgb);
            break;
          case ColorValueType.ColorTemperature:
            _rgb = ColorSpaces.Temperature_ToColor(Temperature);
            mHSV = ColorSpaces.ColorToHSB(_rgb);
            break;
          case ColorValueType.ColorRGB:
            mHSV = ColorSpaces.ColorToHSB(Color.FromArgb(0xff, mRGBW.R, mRGBW.G, mRGBW.B));
            break;
          case ColorValueType.ColorRGBW:
            mHSV = ColorSpaces.ColorToHSB(Color.FromArgb(0xff, mRGBW.R, mRGBW.G, mRGBW.B));
            mHSV.W = mRGBW.W;
            break;
        }

        return mHSV;
      }
    }

    public object CurrentValue
    {
      set
      {
        // Accepts only the struct type that fits the current representation and silently ignores
        // others. In xy mode an XYZ is converted to xyY, and in XYZ mode an xyY is converted to
        // XYZ.
        switch (mCurrentType)
        {
          case ColorValueType.ColorXY:
            if (value.GetType() == typeof (ColorSpaces.YXY))
              mYXY = (ColorSpaces.YXY) value;
            else if (value.GetType() == typeof (ColorSpaces.XYZ))
            {
              ((ColorSpaces.XYZ) value).ToYXY(ref mYXY);
            }

            break;
          case ColorValueType.ColorTemperature:
            // Convert.ToUInt16 accepts any convertible numeric or string, and the Temperature
            // setter then clamps the result.
            Temperature = Convert.ToUInt16(value);
            break;
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
            if (value.GetType() == typeof (ColorSpaces.RGBW))
              mRGBW = (ColorSpaces.RGBW) value;
            break;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            if (value.GetType() == typeof (ColorSpaces.HSB))
              mHSV = (ColorSpaces.HSB) value;
            break;
          case ColorValueType.ColorXYZ:
            if (value.GetType() == typeof (ColorSpaces.XYZ))
            {
              mXYZ = (ColorSpaces.XYZ) value;
            }
            else if (value.GetType() == typeof (ColorSpaces.YXY))
            {
              ((ColorSpaces.YXY) value).ToXYZ(ref mXYZ);
            }

            break;
          default:
            // With no color type current, the value is treated as the scale percentage and goes
            // through ScaleVal's clamp.
            ScaleVal = Convert.ToByte(value);
            break;
        }
      }

      get
      {
        switch (mCurrentType)
        {
          case ColorValueType.ColorXY:
            return XY;
          case ColorValueType.ColorTemperature:
            return Temperature;
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
            return RGBW;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            return HSV;
          case ColorValueType.ColorXYZ:
            return XYZ;
          default:
            return ScaleVal;
        }
      }
    }

    public Color Color
    {
      set
      {
        // The RGB branch replaces only R, G and B, so an existing white byte is kept and the alpha
        // of the input is dropped. Temperature is estimated from the color and then clamped by the
        // setter.
        switch (mCurrentType)
        {
          case ColorValueType.ColorXY:
              ColorSpaces.YxyConverter.ToColorSpace(value, ref mYXY);
            break;
          case ColorValueType.ColorTemperature:
            Temperature = (ushort) (ColorSpaces.ColorToTemperature(value));
            break;
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
            mRGBW.R = value.R;
            mRGBW.G = value.G;
            mRGBW.B = value.B;
            break;
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
              ColorSpaces.HsvConverter.ToColorSpace(value, ref mHSV);
            break;
          case ColorValueType.ColorXYZ:
            ColorSpaces.XyzConverter.ToColorSpace(value, ref mXYZ);
            break;
        }
      }
      get
      {
        // Returns Transparent when no color type is current, for example None or NoColor.
        switch (mCurrentType)
        {
          case ColorValueType.ColorXY:
            return ColorSpaces.XyzConverter.ToColor(mYXY);
          case ColorValueType.ColorTemperature:
            return ColorSpaces.Temperature_ToColor(Temperature);
          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
            return Color.FromArgb(0xff, RGBW.R, RGBW.G, RGBW.B);
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            return ColorSpaces.HSB_ToColor(mHSV);
          case ColorValueType.ColorXYZ:
            return ColorSpaces.XyzConverter.ToColor(mXYZ);
          default:
            return Colors.Transparent;
        }
      }
    }

    public ColorValueType SupportedTypes
    {
      set
      {
        if (value == mSupportedTypes) return;
        // If the current type is not in the new mask, the current type is reset to None. For
        // example, current HSV with a new mask of RGB|XY becomes None.
        if (mCurrentType > ColorValueType.None && (mCurrentType & value) == ColorValueType.None)
        {
          mCurrentType = ColorValueType.None;
        }
        mSupportedTypes = value;
      }
      get { return mSupportedTypes; }
    }

    public ColorValueType CurrentType
    {
      set
      {
        if (mCurrentType == value) return;

        // Setting a type adds it to the mask, so CurrentType can widen SupportedTypes but never
        // narrows it.
        if (value != ColorValueType.None && (mSupportedTypes & value) == ColorValueType.None)
        {
          mSupportedTypes |= value;
        }

        // Reads the target representation's getter while mCurrentType still names the old type, so
        // the getter converts from the old value. Assigning mCurrentType first would make the
        // getter return the stale field. Switching from None or NoColor skips this, and the target
        // field keeps whatever it last held.
        if (!(mCurrentType == ColorValueType.None || mCurrentType == ColorValueType.NoColor))
        {
          switch (value)
          {
            case ColorValueType.ColorRGB:
            case ColorValueType.ColorRGBW:
              mRGBW = RGBW;
              break;
            case ColorValueType.ColorTemperature:
              mTemperature = Temperature;
              break;
            case ColorValueType.ColorXY:
              mYXY = XY;
              break;
            case ColorValueType.ColorXYZ:
              mXYZ = XYZ;
              break;
            case ColorValueType.ColorHSV:
            case ColorValueType.ColorHSVW:
              mHSV = HSV;
              break;
          }
        }

        mCurrentType = value;
      }
      get { return mCurrentType; }
    }

    public virtual void CopyValueTo(ColorValue theOther)
    {
      // Copies the fields raw, bypassing the CurrentType setter, so no conversion runs and the
      // target's mask is not widened. Temperature is read through its getter, so the copied value
      // is this instance's temperature derived from its current representation, then clamped by
      // the target's setter.
      theOther.mCurrentType = mCurrentType;
      theOther.mRGBW = mRGBW;
      theOther.mYXY = mYXY;
      theOther.mXYZ = mXYZ;
      theOther.mHSV = mHSV;
      theOther.ScaleVal = ScaleVal;
      theOther.Temperature = Temperature;
    }

    public virtual void CopyTo(ColorValue theOther)
    {
      // Copies the mask as well, so the target ends up with the same mask and current type.
      theOther.mSupportedTypes = mSupportedTypes;
      this.CopyValueTo(theOther);
    }

    public virtual object Clone()
    {
      // A new ColorValue() starts with the mask None, and CopyTo then replaces every field.
      var _result = new ColorValue();
      this.CopyTo(_result);
      return _result;
    }

    public override bool Equals(object theOther)
    {
      if (theOther == null) return false;
      return theOther is ColorValue && Equals((ColorValue) theOther);
    }

    public bool Equals(ColorValue theOther)
    {
      if (theOther == null) return false;
      // Compares every stored field, not only the current representation, so two values showing
      // the same color can differ through stale cached fields. Temperature goes through its getter
      // and may recompute. The white channel is checked separately from mHSV.Equals.
      return mCurrentType == theOther.mCurrentType && mSupportedTypes == theOther.mSupportedTypes
             && mRGBW == theOther.mRGBW && mYXY == theOther.mYXY && mXYZ == theOther.mXYZ && mHSV.Equals(theOther.mHSV) && mHSV.W == theOther.mHSV.W
             && ScaleVal == theOther.ScaleVal && Temperature == theOther.Temperature;
    }

    public override int GetHashCode()
    {
      // Uses only the type and mask, which Equals also requires to match, so equal instances hash
      // alike.
      return (int)mCurrentType ^ ((int)mSupportedTypes << 8);
    }

    public override String ToString()
    {
      // Formats the stored fields directly rather than through the converting getters, so it shows
      // the current representation as last stored. For example, HSV with H 0.5 and S 0.25 prints
      // 180° and 25%.
      switch (CurrentType)
      {
        case ColorValueType.NoColor:
          return string.Format(Translator.DoTranslate("DISP_FMT_NOCOLOR", "{0:d}%"), ScaleVal);
        case ColorValueType.ColorTemperature:
          return string.Format(Translator.DoTranslate("DISP_FMT_TEMP", "CT: {0:d}°K"), Temperature);
        case ColorValueType.ColorXY:
          return string.Format(Translator.DoTranslate("DISP_FMT_XY", "X: {0:F4} ; Y: {1:F4}"), mYXY.X, mYXY.Y2);
        case ColorValueType.ColorXYZ:
          // Divides X and Y by mXYZ.Sum(), and prints 0 when IsNull() holds, so the division is
          // skipped in that case.
          return string.Format(Translator.DoTranslate("DISP_FMT_XY", "X: {0:F4} ; Y: {1:F4}"),
            mXYZ.IsNull() ? 0 : mXYZ.X / mXYZ.Sum(),
            mXYZ.IsNull() ? 0 : mXYZ.Y / mXYZ.Sum());
        case ColorValueType.ColorRGB:
          return string.Format(Translator.DoTranslate("DISP_FMT_RGB", "R: {0} ; G: {1} ; B: {2}"), mRGBW.R, mRGBW.G, mRGBW.B);
        case ColorValueType.ColorRGBW:
          return string.Format(Translator.DoTranslate("DISP_FMT_RGBW", "R: {0} ; G: {1} ; B: {2} ; W: {3}"), mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
        case ColorValueType.ColorHSV:
          return string.Format(Translator.DoTranslate("DISP_FMT_HSV", "H: {0}° ; S: {1}% ; V: {2}%"), Math.Round(mHSV.H * 360),
            Math.Round(mHSV.S * 100),
            Math.Round(mHSV.B * 100));
        case ColorValueType.ColorHSVW:
          return string.Format(Translator.DoTranslate("DISP_FMT_HSVW", "H: {0}° ; S: {1}% ; V: {2}% ; W: {3}"), Math.Round(mHSV.H * 360),
            Math.Round(mHSV.S * 100),
            Math.Round(mHSV.B * 100),
            mHSV.W);
        default: return Translator.DoTranslate("DISP_FMT_NOTAPPLICABLE", "N/A");
      }
    }

    public string ToCsvString()
    {
      // The part order matches what FromStrings reads back. xy writes x;y;Y1, and RGB appends a 0
      // white part so it has the same four-part shape as RGBW. The F4 values follow the current
      // culture, which is why FromStrings replaces ',' with '.' before parsing.
      switch (CurrentType)
      {
        case ColorValueType.NoColor:
          return String.Format(@"{0:d}", ScaleVal);
        case ColorValueType.ColorTemperature:
          return String.Format(@"{0:d}", Temperature);
        case ColorValueType.ColorXY:
          return String.Format(@"{0:F4};{1:F4};{2:F4}", mYXY.X, mYXY.Y2, mYXY.Y1);
        case ColorValueType.ColorXYZ:
          return String.Format(@"{0:F4};{1:F4};{2:F4}", mXYZ.X, mXYZ.Y, mXYZ.Z);
        case ColorValueType.ColorRGB:
          return String.Format(@"{0};{1};{2};0", mRGBW.R, mRGBW.G, mRGBW.B);
        case ColorValueType.ColorRGBW:
          return String.Format(@"{0};{1};{2};{3}", mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
        case ColorValueType.ColorHSV:
          return String.Format(@"{0:F4};{1:F4};{2:F4}", mHSV.H, mHSV.S, mHSV.B);
        case ColorValueType.ColorHSVW:
          return String.Format(@"{0:F4};{1:F4};{2:F4};{3}", mHSV.H, mHSV.S, mHSV.B, mHSV.W);
        default: return "0";
      }
    }

    public void FromStrings(params String[] theParts)
    {
      // An empty array changes nothing, and a part that fails to parse leaves the matching fields
      // as they were.
      if (theParts.Length == 0) return;
      if (CurrentType == ColorValueType.NoColor)
      {
        byte _scaleValue;
        if (byte.TryParse(theParts[0], out _scaleValue))
        {
          if (_scaleValue > 100) _scaleValue = 100;
          ScaleVal = _scaleValue;
        }
      }
      else if (CurrentType == ColorValueType.ColorTemperature)
      {
        ushort _temperature;
        if (ushort.TryParse(theParts[0], out _temperature))
          Temperature = _temperature;

      }
      else if (CurrentType == ColorValueType.ColorXY || CurrentType == ColorValueType.ColorXYZ)
      {
        float _x, _y, _z;
        // Needs at least two parts. With a third, all three go straight into the current type's
        // fields; with only two, xyY is filled with Y1 = 1 and, in XYZ mode, converted into mXYZ.
        if (theParts.Length > 1 && float.TryParse(theParts[0].Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out _x) &&
            float.TryParse(theParts[1].Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out _y))
        {
          if (theParts.Length > 2 &&
              float.TryParse(theParts[2].Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out _z))
          {
            if (CurrentType == ColorValueType.ColorXY)
            {
              mYXY.X = _x;
              mYXY.Y2 = _y;
              mYXY.Y1 = _z;
            }
            else
            {
              mXYZ.X = _x;
              mXYZ.Y = _y;
              mXYZ.Z = _z;
            }

          }
          else
          {
            mYXY.X = _x;
            mYXY.Y2 = _y;
            mYXY.Y1 = 1;
            if (CurrentType == ColorValueType.ColorXYZ)
              mYXY.ToXYZ(ref mXYZ);
          }

        }
      }
      else if (theParts.Length >= 3 && CurrentType >= ColorValueType.ColorRGB)
      {
        if (mCurrentType == ColorValueType.ColorHSV || mCurrentType == ColorValueType.ColorHSVW)
        {
          float _h, _s, _b;
          byte _w = 0;

          if (float.TryParse(theParts[0].Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out _h) &&
              float.TryParse(theParts[1].Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out _s) &&
              float.TryParse(theParts[2].Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out _b))
          {
            // StdApplicationController is reporting percent values for H, S and B. Need to convert them to float.
            if (!(_h <= 1) || !(_s <= 1) || !(_b <= 1))
            {
              _h /= 360;
              _s /= 100;
              _b /= 100;
            }

            mHSV.H = _h;
            mHSV.S = _s;
            mHSV.B = _b;

            if (theParts.Length > 3)
            {
              // A failed parse still sets _w to 0, so an unreadable white part clears W.
              byte.TryParse(theParts[3], out _w);
            }

            mHSV.W = _w;
          }
        }
        else
        {
          byte _r = 0, _g = 0, _b = 0, _w = 0;
          // The fields are assigned only after all three channels parse, so one bad channel leaves
          // the whole color unchanged.
          if (byte.TryParse(theParts[0], out _r) && byte.TryParse(theParts[1], out _g) && byte.TryParse(theParts[2], out _b))
          {
            if (theParts.Length > 3)
            {
              byte.TryParse(theParts[3], out _w);
            }

            mRGBW.R = _r;
            mRGBW.G = _g;
            mRGBW.B = _b;
            mRGBW.W = _w;
          }
        }
      }
    }

    public void FromRaw(ColorValueType theType, params byte[] theValues)
    {
      // Sets mCurrentType directly, bypassing the mask update and the conversion in the
      // CurrentType setter. For a type without a case, only the type changes.
      mCurrentType = theType;
      switch (theType)
      {
        case ColorValueType.NoColor:
          mScaleValue = theValues[0];
          break;
        case ColorValueType.ColorTemperature:
          // The low byte comes first. For example, bytes 0x88, 0x13 give 0x1388 = 5000, which is
          // then clamped to 1000..60000.
          var _temperature = (ushort) (theValues[1] << 8 | theValues[0]);
          if (_temperature < MIN_TEMPERATURE)
            _temperature = MIN_TEMPERATURE;
          else if (_temperature > VMAX_TEMPERATURE)
            _temperature = VMAX_TEMPERATURE;
          mTemperature = _temperature;
          break;
        case ColorValueType.ColorRGB:
          mRGBW.R = theValues[0];
          mRGBW.G = theValues[1];
          mRGBW.B = theValues[2];
          mRGBW.W = 0x00;
          break;
        case ColorValueType.ColorRGBW:
          mRGBW.R = theValues[0];
          mRGBW.G = theValues[1];
          mRGBW.B = theValues[2];
          mRGBW.W = theValues[3];
          break;
        case ColorValueType.ColorHSV:
          // Maps each byte to 0..1, so 255 becomes 1.0 and 128 becomes about 0.502.
          mHSV.H = theValues[0]/255f;
          
          mHSV.S = theValues[1]/255f;
          mHSV.B = theValues[2]/255f;
          mHSV.W = 0;
          break;
        case ColorValueType.ColorHSVW:
          mHSV.H = theValues[0]/255f;

          mHSV.S = theValues[1]/255f;
          mHSV.B = theValues[2]/255f;
          mHSV.W = theValues[3];
          break;
        case ColorValueType.ColorXY:
          // Each coordinate is a little-endian 16-bit value scaled by 65535, so 0xFFFF gives 1.0.
          // Y1 is fixed at 1.
          mYXY.X = (theValues[1] << 8 | theValues[0])/65535f;
          mYXY.Y1 = 1;
          mYXY.Y2 = (theValues[3] << 8 | theValues[2])/65535f;
          break;
      }
    }
  }

  static class FloatExtension
  {
    /// <summary>
    /// The tolerance NearBy uses when no precision is passed.
    /// </summary>
    const Single DefaultPrecision = 0.0001f;
    internal static Boolean NearBy(this Single a, Single b) { return NearBy(a, b, DefaultPrecision); }
    /// <summary>
    /// The comparison is inclusive, so values exactly one precision apart count as near.
    /// </summary>
    internal static Boolean NearBy(this Single a, Single b, Single precision) { return (Math.Abs(a - b) <= precision); }

    internal static Int32 Round(this Single val)
    {
      // Truncates, then adds one when the first two fractional digits read 50 or more. For
      // example, 3.75 gives 375 % 100 = 75 and rounds to 4, while 3.25 gives 3.
      Int32 _i = (Int32)val;
      if ((int)(val * 100) % 100 >= 50) _i++;
      return _i;
    }
  }
}
