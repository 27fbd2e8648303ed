/*
 * Defines the value types for template settings: a weekday bit mask, function codes, the template
 * mode, two fade-time scales, and a one-byte union that stores either scale. Most enums carry
 * Description text that EnumDescriptionTypeConverter shows. The byte-backed enums fix their
 * storage at one byte each.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Knx.Ets.Sdk.Project;
using Dali.DcaApp.Converters;
using Dali.DcaApp.Scenes;
using WpfColorPicker.Base;

namespace Dali.DcaApp.Templates
{
    /// <summary>
    /// One bit per day, from Monday (bit 0) to Sunday (bit 6); days combine by OR, e.g. Monday |
    /// Friday = 0x11, and Never is the empty mask.
    /// </summary>
    [Flags]
    public enum Weekdays {
        Never = 0x00,
        Monday = 0x01,
        Tuesday = 0x02,
        Wednesday = 0x04,
        Thursday = 0x08,
        Friday = 0x10,
        Saturday = 0x20,
        Sunday = 0x40
    }
    /// <summary>
    /// These codes are not ColorValueType bits: ColourXY is 0x05 here but ColorXY is 0x01, so
    /// translate explicitly instead of casting; the numbering jumps from 0x09 to 0x10.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum TplFunc : byte 
    { 
        [Description("None")]
		None		 = 0x00,		 
        [Description("Set Value")]		
        SetValue	 = 0x01,
        [Description("Min Value")]	
        SetMinValue	 = 0x02,		
        [Description("Max Value")]	
        SetMaxValue	 = 0x03,		
        [Description("Colour Temperature")]	
        ColourTemp	 = 0x04,		
        [Description("Colour XY")]	
        ColourXY	 = 0x05,		
        [Description("Colour RGBW")]	
        ColourRGBW	 = 0x06,		
        [Description("Colour RGB")]	
        ColourRGB	 = 0x07,		
        [Description("Colour HSV")]	
        ColourHSV	 = 0x08,		
        [Description("Colour HSVW")]	
        ColourHSVW	 = 0x09,		
        [Description("Max On Value")]	
        SetMaxOnValue = 0x10,
        [Description("Call Scene")]	
        CallScene	 = 0x11,		
    };
    // 0 - Disable template
    // 1 - Enable template
    // 2 - Template controlled by effect object
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum TplMode {
        [Description("Disable Template")]	
        Disabled = 0x00,
        [Description("Enable Template")]	
        Enabled = 0x01,
        [Description("Template controlled by effect object")]	
        Controlled = 0x02
    }
    /// <summary>
    /// Each value equals its duration in seconds, e.g. 0x64 is 100s.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ValueFadeIn : byte
    {
        [Description("0s")]
        VFadeIn0 = 0x00,
        [Description("5s")]
        VFadeIn5 = 0x05,
        [Description("6s")]
        VFadeIn6 = 0x06,
        [Description("7s")]
        VFadeIn7 = 0x07,
        [Description("8s")]
        VFadeIn8 = 0x08,
        [Description("9s")]
        VFadeIn9 = 0x09,
        [Description("10s")]
        VFadeIn10 = 0x0a,
        [Description("20s")]
        VFadeIn20 = 0x14,
        [Description("30s")]
        VFadeIn30 = 0x1e,
        [Description("40s")]
        VFadeIn40 = 0x28,
        [Description("50s")]
        VFadeIn50 = 0x32,
        [Description("60s")]
        VFadeIn60 = 0x3c,
        [Description("70s")]
        VFadeIn70 = 0x46,
        [Description("80s")]
        VFadeIn80 = 0x50,
        [Description("90s")]
        VFadeIn90 = 0x5a,
        [Description("100s")]
        VFadeIn100 = 0x64,
        [Description("110s")]
        VFadeIn110 = 0x6e,
        [Description("120s")]
        VFadeIn120 = 0x78,
        [Description("130s")]
        VFadeIn130 = 0x82,
        [Description("140s")]
        VFadeIn140 = 0x8c,
        [Description("150s")]
        VFadeIn150 = 0x96,
        [Description("160s")]
        VFadeIn160 = 0xa0,
        [Description("170s")]
        VFadeIn170 = 0xaa,
        [Description("180s")]
        VFadeIn180 = 0xb4,
        [Description("190s")]
        VFadeIn190 = 0xbe,
        [Description("200s")]
        VFadeIn200 = 0xc8
    }
    /// <summary>
    /// Values are codes, not seconds (5s is 0x07), so they cannot be used as durations directly.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ColourFadeIn : byte
    {
        [Description("1s")]
        CFadeIn1 = 0x00,
        [Description("5s")]
        CFadeIn5 = 0x07,
        [Description("10s")]
        CFadeIn10 = 0x09,
        [Description("20s")]
        CFadeIn20 = 0x0b,
        [Description("30s")]
        CFadeIn30 = 0x0c,
        [Description("60s")]
        CFadeIn60 = 0x0e,
        [Description("90s")]
        CFadeIn90 = 0x0f
    }
    /// <summary>
    /// Both fields share the single byte at offset 0, so writing one overwrites the other; setting
    /// VFadeTime to VFadeIn10 reads back as CFadeTime 0x0a, which matches no named ColourFadeIn
    /// member.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1)]
    public struct TplFadeIn
    {
        [FieldOffset(0)]
        public ColourFadeIn CFadeTime;
        [FieldOffset(0)]
        public ValueFadeIn VFadeTime;
    }
}
