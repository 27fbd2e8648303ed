/*
 * Static helpers that move values between project parameters, colour picker values, raw bytes and
 * display text. Numeric parameter values are turned into BitConverter bytes and back by type code.
 * The marshalling helpers copy structs to and from byte arrays through unmanaged memory or a
 * pinned buffer. Colour values are packed either into ETSParameters.ColorProp fields or into a
 * fixed four-byte array, and small maps translate between colour type enums and device commands.
 * Enum helpers build display text from Description attributes, type converters and
 * XmlLangDictionary lookups; the rest formats hex, trims names and text, and keeps ControllerItem
 * lists ordered by Index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

using WpfColorPicker.Base;

using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;

using Dali.Localization;

using Dali.DcaApp.Templates;

namespace Dali.DcaApp
{  
  public static class Utils
  {
    /// <summary>
    /// Covers the built-in integral and floating types plus decimal, but not char, bool or enums.
    /// </summary>
    private static HashSet<Type> NumericTypes = new HashSet<Type>
    {   
      typeof(byte), typeof(sbyte),
      typeof(short), typeof(ushort), 
      typeof(int), typeof(uint), 
      typeof(long), typeof(ulong), 
      typeof(float), typeof(double), typeof(decimal)
    };

    public static bool IsNumeric(this object theItem)
    {
      // A null item yields a null type, which the set reports as absent, so null is never numeric.
      return NumericTypes.Contains(theItem?.GetType());
    }

    public static byte[] GetNumericBytes(object theValue)
    {     
      // A null value gives TypeCode.Empty and falls through to null. Decimal passes IsNumeric but
      // has no case here, so it also returns null.
      switch (Type.GetTypeCode(theValue?.GetType()))
      {
        case TypeCode.Byte:
          // Byte and sbyte are widened to short, so they come out as two bytes; SetNumericBytes
          // reads back only the first, which on a little-endian machine is the low byte.
          return BitConverter.GetBytes((short)((byte)theValue));

        case TypeCode.SByte:
          return BitConverter.GetBytes((short)((sbyte)theValue));

        case TypeCode.UInt16:
          return BitConverter.GetBytes((UInt16)theValue);

        case TypeCode.Int16:
          return BitConverter.GetBytes((Int16)theValue);

        case TypeCode.Int32:
          return BitConverter.GetBytes((Int32)theValue);

        case TypeCode.UInt32:
          return BitConverter.GetBytes((UInt32)theValue);

        case TypeCode.Int64:
          return BitConverter.GetBytes((Int64)theValue);

        case TypeCode.UInt64:
          return BitConverter.GetBytes((UInt64)theValue);

        case TypeCode.Double:
          return BitConverter.GetBytes((double)theValue);

        case TypeCode.Single:
          return BitConverter.GetBytes((Single)theValue);
      }

      return null;
    }

    public static object SetNumericBytes(Type theType, byte[] theValue)
    {      
      // The array must hold at least as many bytes as the type needs, for example 8 for long or
      // double, or BitConverter throws; any extra bytes are ignored.
      switch (Type.GetTypeCode(theType))
      {
        case TypeCode.SByte:
          // Reinterprets the raw byte, so 0xFF becomes -1.
          return (sbyte)theValue[0];

        case TypeCode.Byte:
          return theValue[0];

        case TypeCode.UInt16:
          return BitConverter.ToUInt16(theValue, 0);

        case TypeCode.Int16:
          return BitConverter.ToInt16(theValue, 0);

        case TypeCode.Int32:
          return BitConverter.ToInt32(theValue, 0);

        case TypeCode.UInt32:
          return BitConverter.ToUInt32(theValue, 0);

        case TypeCode.Int64:
          return BitConverter.ToInt64(theValue, 0);

        case TypeCode.UInt64:
          return BitConverter.ToUInt64(theValue, 0);

        case TypeCode.Double:
          return BitConverter.ToDouble(theValue, 0);

        case TypeCode.Single:
          return BitConverter.ToSingle(theValue, 0);
      }

      return null;
    }

    public static byte[] GetPropertyBytes(this ParameterInstanceRef theParameter)
    {
      byte[] lBytes = null;

      // A null parameter, a null value and a non-numeric value all give null.
      if (theParameter != null && theParameter.Value != null)
      {
        if (theParameter.Value.IsNumeric())
        {
          return GetNumericBytes(theParameter.Value);
        }
      }

      return lBytes;
    }

    public static void SetPropertyBytes(this ParameterInstanceRef theParameter, byte[] theBytes)
    {
      // IsNumeric is false for a null value, so a parameter without a value is left untouched.
      if (theParameter != null && theParameter.Value.IsNumeric())
      {
        // The new value keeps the runtime type of the old one; when no case matches, as for
        // decimal, the old value stays.
        theParameter.Value = SetNumericBytes(theParameter.Value.GetType(), theBytes) ?? theParameter.Value;
      }
    }

    public static byte[] ToByteArray(this object theObject)
    {
      // The object needs a marshalable layout. It is copied into unmanaged memory and from there
      // into a managed array of the same length.
      int n = Marshal.SizeOf(theObject);

      var arr = new byte[n];

      IntPtr ptr = Marshal.AllocHGlobal(n);

      Marshal.StructureToPtr(theObject, ptr, false);

      Marshal.Copy(ptr, arr, 0, n);

      Marshal.FreeHGlobal(ptr);

      return arr;
    }

    public static void ToStructure(this byte[] theBuffer, ref object theObject)
    {
      // Exactly the marshaled size of the current object is copied, so a shorter buffer makes
      // Marshal.Copy throw.
      int lSize = Marshal.SizeOf(theObject);
      IntPtr intPtr = Marshal.AllocHGlobal(lSize);
      try
      {
        Marshal.Copy(theBuffer, 0, intPtr, lSize);
        // The caller's variable is replaced by a new boxed instance of the same runtime type,
        // which is why it is passed by ref.
        theObject = Marshal.PtrToStructure(intPtr, theObject.GetType());
      }
      finally
      {
        Marshal.FreeHGlobal(intPtr);
      }
    }

    public static T ToStructure<T>(this byte[] theBuffer)
    {
      // Unlike ToObject, a null or short buffer is an error here rather than a default result.
      if ((theBuffer == null) || (theBuffer.Length < Marshal.SizeOf(typeof(T))))
      {
        throw new Exception($"[Utils.ToStructure]: Missing bytes to create struct of type {typeof(T)}");
      }

      // Pinning lets the struct be read straight from the managed buffer, without a copy to
      // unmanaged memory.
      var lHandle = System.Runtime.InteropServices.GCHandle.Alloc(theBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);

      var lResult = (T)System.Runtime.InteropServices.Marshal.PtrToStructure(lHandle.AddrOfPinnedObject(), typeof(T));

      lHandle.Free();

      return lResult;
    }

    public static T ToObject<T>(this byte[] theBuffer)
    {
      object lResult = null;

      // A null or empty buffer skips the conversion and returns default(T).
      if (theBuffer != null && theBuffer.Length > 0)
      {
        IntPtr lMemory = IntPtr.Zero;
        try
        {
          var lType = typeof(T);

          int lSize = Marshal.SizeOf(lType);

          if (lSize > 0)
          {
            // A struct with a marshaled size of 4 needs 4 bytes: a 3-byte buffer throws, and a
            // 6-byte buffer uses only its first 4 bytes.
            if (theBuffer.Length < lSize)
            {
              throw new Exception($"[Utils.ToObject]: Missing bytes to create object of type {lType}");
            }

            lMemory = Marshal.AllocHGlobal(lSize);

            if (lMemory != IntPtr.Zero)
            {
              Marshal.Copy(theBuffer, 0, lMemory, lSize);

              lResult = Marshal.PtrToStructure(lMemory, lType);
            }
            else
            {
              throw new Exception($"[Utils.ToObject]: No memory available to create object of type {lType}");
            }
          }
        }
        finally
        {
          // The memory is freed whenever it was allocated, even when the copy or the conversion
          // throws.
          if (lMemory != IntPtr.Zero)
          {
            Marshal.FreeHGlobal(lMemory);
          }
        }
      }

      return (lResult != null) ? (T)lResult : default(T);
    }

    public static ETSParameters.ColorProp ColorToProperty(ColorValue theValue, bool isNoScale = false)
    {
      ETSParameters.ColorProp lResult = new ETSParameters.ColorProp();

      // Fields that don't belong to the current type keep their defaults in the returned
      // ColorProp.
      switch (theValue.CurrentType)
      {
        case ColorValueType.NoColor:
          //== Scale is between 0 and 100% - need to convert to 0..255
          if( isNoScale )
          {
            // With isNoScale, ScaleVal passes through unchanged. Otherwise 50 percent gives 50 *
            // 255 / 100 = 127.5, which Math.Round sends to the even value 128.
            lResult.Scale = theValue.ScaleVal;
          }
          else
          {
            lResult.Scale = (byte)Math.Round(theValue.ScaleVal * 255D / 100D);
          }           
          break;
        case ColorValueType.ColorTemperature:
          lResult.Temperature = theValue.Temperature;
          break;
        case ColorValueType.ColorXY:
          // Coordinates given as fractions are scaled to the full 16-bit range, so 0.5 becomes
          // 32767.5 and rounds to 32768.
          lResult.XY.X = (UInt16)Math.Round(theValue.XY.X * 0xFFFF);
          lResult.XY.Y = (UInt16)Math.Round(theValue.XY.Y2 * 0xFFFF);
          break;
        case ColorValueType.ColorRGB:
        case ColorValueType.ColorRGBW:
          lResult.RGBW.R = theValue.RGBW.R;
          lResult.RGBW.G = theValue.RGBW.G;
          lResult.RGBW.B = theValue.RGBW.B;
          // Plain RGB has no white channel, so W is forced to zero.
          lResult.RGBW.W = (theValue.CurrentType == ColorValueType.ColorRGB) ? (byte)0 : theValue.RGBW.W;
          break;
        case ColorValueType.ColorHSV:
        case ColorValueType.ColorHSVW:
          // H, S and the brightness component are taken as fractions and scaled to 0..255.
          lResult.HSVW.H = (byte)Math.Round(theValue.HSV.H * 255D);
          lResult.HSVW.S = (byte)Math.Round(theValue.HSV.S * 255D);
          lResult.HSVW.V = (byte)Math.Round(theValue.HSV.B * 255D);          //== NOTE: The converter does not scale corectly and B (= brightness) should be vaule V
          lResult.HSVW.W = (theValue.CurrentType == ColorValueType.ColorHSV) ? (byte)0 : theValue.HSV.W;
          break;
      }
      
      return lResult;
    }

    public static byte[] ColorToBytes(ColorValue theValue)
    {
      // The result is always four bytes; unused positions are zero, and types without a case give
      // all zeros.
      byte[] lProperties = new byte[4];

      switch (theValue.CurrentType)
      {
        case ColorValueType.NoColor:
          //== Scale is between 0 and 100% - need to convert to 0..255
          lProperties[0] = (byte)Math.Round(theValue.ScaleVal * 255D / 100D);
          lProperties[1] = lProperties[2] = lProperties[3] = 0x00;
          break;
        case ColorValueType.ColorTemperature:
          ushort colorTemp = theValue.Temperature;
          // Temperature is written low byte first, so 2700 (0x0A8C) becomes 0x8C, 0x0A, 0, 0.
          lProperties[0] = (byte)(colorTemp & 0xFF);
          lProperties[1] = (byte)((colorTemp >> 8) & 0xFF);
          lProperties[2] = lProperties[3] = 0x00;
          break;
        case ColorValueType.ColorXY:
          // X fills bytes 0 and 1 and Y fills bytes 2 and 3, each low byte first, after the same
          // 0xFFFF scaling as in ColorToProperty.
          ushort x = (ushort)Math.Round(theValue.XYZ.X * 0xFFFF);
          ushort y = (ushort)Math.Round(theValue.XYZ.Y * 0xFFFF);
          lProperties[0] = (byte)(x & 0xFF);
          lProperties[1] = (byte)((x >> 8) & 0xFF);
          lProperties[2] = (byte)(y & 0xFF);
          lProperties[3] = (byte)((y >> 8) & 0xFF);
          break;
        case ColorValueType.ColorRGBW:
          lProperties[0] = theValue.RGBW.R;
          lProperties[1] = theValue.RGBW.G;
          lProperties[2] = theValue.RGBW.B;
          lProperties[3] = theValue.RGBW.W;
          break;
        case ColorValueType.ColorRGB:
          lProperties[0] = theValue.RGBW.R;
          lProperties[1] = theValue.RGBW.G;
          lProperties[2] = theValue.RGBW.B;
          lProperties[3] = 0;
          break;
        case ColorValueType.ColorHSV:
          lProperties[0] = (byte)Math.Round(theValue.HSV.H * 0xFF); 
          lProperties[1] = (byte)Math.Round(theValue.HSV.S * 0xFF); 
          lProperties[2] = (byte)Math.Round(theValue.HSV.B * 0xFF); //== NOTE: The converter does not scale corectly and B (= brightness) should be vaule V
          lProperties[3] = 0x00;
          break;
        case ColorValueType.ColorHSVW:
          lProperties[0] = (byte)Math.Round(theValue.HSV.H * 0xFF); 
          lProperties[1] = (byte)Math.Round(theValue.HSV.S * 0xFF); 
          lProperties[2] = (byte)Math.Round(theValue.HSV.B * 0xFF); //== NOTE: The converter does not scale corectly and B (= brightness) should be vaule V
          lProperties[3] = theValue.HSV.W;
          break;
        default:
          lProperties[3] = lProperties[2] = lProperties[1] = lProperties[0] = 0x00;
          break;

      }

      return lProperties;
    }

    /// <summary>
    /// NoColor, None and any other type without a case map to DeviceExtCommand.None.
    /// </summary>
    public static ETSParameters.DeviceExtCommand ToDeviceExtCommand(ColorValueType theType)
    {
      switch (theType)
      {
        case ColorValueType.ColorXY:          return ETSParameters.DeviceExtCommand.ColorXY;
        case ColorValueType.ColorTemperature: return ETSParameters.DeviceExtCommand.ColorTemp;
        case ColorValueType.ColorRGBW:        return ETSParameters.DeviceExtCommand.ColorRGBW;
        case ColorValueType.ColorRGB:         return ETSParameters.DeviceExtCommand.ColorRGB;
        case ColorValueType.ColorHSV:         return ETSParameters.DeviceExtCommand.ColorHSV;
        case ColorValueType.ColorHSVW:        return ETSParameters.DeviceExtCommand.ColorHSVW;
      }

      return ETSParameters.DeviceExtCommand.None;
    }

    public static ColorValueType ToColorValueType(this TplFunc theTplFunc)
    {
      // Template functions that are not colour functions stay NoColor.
      ColorValueType lType = ColorValueType.NoColor;

      switch (theTplFunc)
      {
        case TplFunc.ColourTemp: lType = ColorValueType.ColorTemperature; break;
        case TplFunc.ColourXY: lType = ColorValueType.ColorXY; break;
        case TplFunc.ColourRGBW: lType = ColorValueType.ColorRGBW; break;
        case TplFunc.ColourRGB: lType = ColorValueType.ColorRGB; break;
        case TplFunc.ColourHSV: lType = ColorValueType.ColorHSV; break;
        case TplFunc.ColourHSVW: lType = ColorValueType.ColorHSVW; break;
      }

      return lType;
    }

    public static bool IsColorType(this ColorValueType theType)
    {
      // Only None and NoColor are excluded; every other value counts as a colour.
      return (theType != ColorValueType.NoColor && theType != ColorValueType.None);
    }

    public static ETSParameters.EtsGroupColorType ToGroupColorType(this ETSParameters.EtsColorType theEtsColorType)
    {
      // HSV folds into the RGB group and HSVW into RGBW, so converting back with ToEtsColorType
      // turns HSV into RGB and HSVW into RGBW.
      switch (theEtsColorType)
      {
        case ETSParameters.EtsColorType.ColorTemperature: return ETSParameters.EtsGroupColorType.ColorTemperature;
        case ETSParameters.EtsColorType.ColorRGB:
        case ETSParameters.EtsColorType.ColorHSV: return ETSParameters.EtsGroupColorType.ColorRGB;
        case ETSParameters.EtsColorType.ColorRGBW:
        case ETSParameters.EtsColorType.ColorHSVW: return ETSParameters.EtsGroupColorType.ColorRGBW;
        case ETSParameters.EtsColorType.ColorXY:   return ETSParameters.EtsGroupColorType.ColorXY;
      }
      return ETSParameters.EtsGroupColorType.NoColor;
    }

    public static ETSParameters.EtsColorType ToEtsColorType(this ETSParameters.EtsGroupColorType theGroupColorType)
    {
      switch (theGroupColorType)
      {
        case ETSParameters.EtsGroupColorType.ColorTemperature:  return ETSParameters.EtsColorType.ColorTemperature;
        case ETSParameters.EtsGroupColorType.ColorRGB:          return ETSParameters.EtsColorType.ColorRGB;
        case ETSParameters.EtsGroupColorType.ColorRGBW:         return ETSParameters.EtsColorType.ColorRGBW;
        case ETSParameters.EtsGroupColorType.ColorXY:           return ETSParameters.EtsColorType.ColorXY;
      }
      return ETSParameters.EtsColorType.NoColor;
    }

    /// <summary>
    /// A flags enum, so the two options can be combined; AddAllPreambel alone already prefixes
    /// every byte.
    /// </summary>
    [Flags]
    public enum ToHexOptions
    {
      AddGlobalPreambel = 0x01,
      AddAllPreambel = 0x02,
    }

    public static string ToHex(this byte[] theBytes)
    {
      // The default gives one leading 0x and no separator, so bytes 0x1A, 0x2B give "0x1a2b".
      return theBytes.ToHex(ToHexOptions.AddGlobalPreambel, '\0');
    }

    public static string ToHex(this byte[] theBytes, ToHexOptions theOptions, char theSeparator)
    {
      // The capacity guesses three characters per byte; the builder grows when preambles make the
      // text longer.
      StringBuilder lBuilder = new StringBuilder(3 * theBytes.Length);

      foreach (byte lByte in theBytes)
      {
        // The global flag is cleared after its first use, so its 0x appears once, while
        // AddAllPreambel stays set and prefixes every byte.
        if ((theOptions & (ToHexOptions.AddGlobalPreambel | ToHexOptions.AddAllPreambel)) != 0)
        {
          lBuilder.Append("0x");
          theOptions = theOptions & ~ToHexOptions.AddGlobalPreambel;
        }

        lBuilder.AppendFormat("{0:x2}", lByte);

        // The separator follows every byte, including the last, so AddAllPreambel with ',' gives
        // "0x1a,0x2b,". A null character means no separator.
        if (theSeparator != '\0')
        {
          lBuilder.Append(theSeparator);
        }
      }

      return lBuilder.ToString();
    }

    public static string ExtractParamName(ParameterInstanceRef theParameter)
    {
      // A null parameter gives null, whereas a null or empty name gives an empty string.
      if (theParameter != null)
      {
        return ExtractParamName(theParameter.ParameterRef.Name);
      }
      return null;
    }

    public static string ExtractParamName(this string theName)
    {
      if (!string.IsNullOrEmpty(theName))
      {
        // Keeps the text after the last '-' in lower case, so "a-b-Level" gives "level". A name
        // without '-' is returned whole, lowercased.
        return theName.Substring(theName.LastIndexOf('-') + 1).ToLower();
      }

      return string.Empty;
    }

    public static string Reverse(this string theText)
    {
      if (string.IsNullOrEmpty(theText))
      {
        return string.Empty;
      }

      // Null and empty input both give an empty string; otherwise the characters are copied in
      // reverse order.
      char[] charArray = theText.ToCharArray();
      Array.Reverse(charArray);
      return new string(charArray);
    }

    public static string TruncateLines(this string theText, int theNumOfLines = 5)
    {
      int lIndex = 0;
      string lResult = theText;

      // Newlines are counted while walking the text. Once the count reaches theNumOfLines, the
      // text is cut just after that newline and a "...." line is appended.
      while (lIndex < lResult.Length)
      {
        if (lResult[lIndex++] == '\n')
        {
          theNumOfLines--;
        }

        // With the default of 5, text with five or more newlines is cut after the fifth, and
        // shorter text comes back unchanged. A start value of 0 cuts after the first character; a
        // negative one never cuts.
        if (theNumOfLines == 0)
        {
          lResult = $"{lResult.Substring(0,lIndex)}\n....\n";
          break;
        }
      }

      return lResult;
    }

    public static string GetEnumDescription(Enum theValue)
    {
      if (theValue == null)
      {
        throw new ArgumentNullException("value");
      }

      Type lType = theValue.GetType();
      // Starts from the member name. A flag combination that is no single member finds no field,
      // so this text is kept.
      string lDescription = theValue.ToString();

      var lField = lType.GetField(lDescription);

      if (lField != null)
      {
        // A DescriptionAttribute wins; without one, the type converter's text is used.
        var lAttributes = (System.ComponentModel.DescriptionAttribute[])lField.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

        if (lAttributes?.Length > 0)
        {
          lDescription = lAttributes[0].Description;
        }
        else
        {
          lDescription = theValue.ToText();
        }
      }
        
      string lValue = Enum.GetName(lType, theValue);

      // The final text is looked up in the dictionary under TYPENAME_ITEM_MEMBER in upper case,
      // with the description passed as the second argument.
      return XmlLangDictionary.Get($"{lType.Name.ToUpper()}_ITEM_{(string.IsNullOrEmpty(lValue) ? string.Empty : lValue.ToUpper())}", lDescription);
    }

    public static IList ToList(Type theType)
    {
      if (theType == null)
      {
        throw new ArgumentNullException("type");
      }

      ArrayList lItems = new ArrayList();

      foreach (Enum lItem in Enum.GetValues(theType))
      {
        // Each entry pairs display text with the enum value, in the order Enum.GetValues returns
        // them.
        lItems.Add(new KeyValuePair<string, Enum>(Utils.GetEnumDescription(lItem), lItem));
      }

      return lItems;
    }

    public static IList ToTranslatedList(Type theType, string thePreambel = "TPL_")
    {
      if (theType == null)
      {
        throw new ArgumentNullException("type");
      }

      ArrayList lItems = new ArrayList();

      foreach (Enum lItem in Enum.GetValues(theType))
      {
        string lOrigValue = Utils.GetEnumDescription(lItem);

        // The description, which may already be translated, is upper-cased, spaces become
        // underscores and the prefix is added, so "Colour Temp" gives the key "TPL_COLOUR_TEMP".
        lItems.Add(new KeyValuePair<string, Enum>(XmlLangDictionary.Get($"{thePreambel}{lOrigValue.ToUpper().Replace(' ','_')}", lOrigValue), lItem));
      }

      return lItems;
    }

    public static TAttribute GetAttribute<TAttribute>(this Enum theValue) where TAttribute : Attribute
    {
      Type lType = theValue.GetType();

      string lName = Enum.GetName(lType, theValue);

      // SingleOrDefault gives null when the member lacks the attribute and throws when the member
      // has more than one. A value that is no named member gives a null name, and GetField throws.
      return lType.GetField(lName)
                    .GetCustomAttributes(false)
                    .OfType<TAttribute>()
                    .SingleOrDefault();
    }

    public static string ToText(this Enum theValue)
    {
      // Uses the converter that TypeDescriptor reports for the enum's type.
      var lConv = System.ComponentModel.TypeDescriptor.GetConverter(theValue.GetType());

      return lConv.ConvertToString(theValue);
    }

    public static string GetAssemblyAttribute<T>(Func<T, string> theValue) where T : Attribute
    {
      // The attribute is read from the executing assembly; if it is absent, the delegate receives
      // null.
      T lAttribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));

      return theValue(lAttribute);
    }

    /// <summary>
    /// Keeps the collection sorted ascending by Index, provided it already is and holds only
    /// ControllerItem entries.
    /// </summary>
    public static void SortedInsert(IList theCollection, ControllerItem theItem)
    {
      if (theCollection != null && theItem != null)
      {
        for (int i=0;i<theCollection.Count;i++)
        {
          var lItem = (ControllerItem)theCollection[i];

          // The first item whose index is not below the new one decides: a larger index means
          // insert before it, and an equal index means the new item is dropped.
          if (lItem.Index >= theItem.Index)
          {
            if (lItem.Index > theItem.Index)
            {
              theCollection.Insert(i, theItem);
            }

            return;
          }
        }

        // Reached only when every existing index is smaller, which includes an empty collection.
        theCollection.Add(theItem);
      }
    }
  }
}
