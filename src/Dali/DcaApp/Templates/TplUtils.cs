/*
 * TplUtils converts between template function kinds and the two fade-time scales. ValueFadeIn and
 * ColourFadeIn meet through a plain integer index, so a fade can move between scales when a
 * command's function changes. It also builds the list of colour functions a device offers from its
 * subtype flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Dali.DcaApp.Templates
{
	public static class TplUtils
	{
		public const TplFunc MaxTplFunc = TplFunc.CallScene;

		public static bool IsColourFunc(this TplFunc theFunction)
		{
			// Colour functions are those from ColourTemp up to, but not including, SetMaxOnValue.
			if (theFunction >= TplFunc.ColourTemp && theFunction < TplFunc.SetMaxOnValue)
				return true;
			return false;
		}

		public static ValueFadeIn Index2VEnum(Int32 TheIndex)
		{
			if (TheIndex < 0)
				TheIndex = 0;
			// Indexes above 10 are rounded down to a multiple of ten, and negative ones become 0.
			// For example, 37 gives 30, and the result is cast straight to the enum.
			if (TheIndex > 10)
				TheIndex = (TheIndex / 10) * 10;
			return (ValueFadeIn)TheIndex;
		}

		public static ColourFadeIn Index2CEnum(Int32 TheIndex)
		{
			// Only 5, 10, 20, 30, 60 and 90 have colour fades; anything else, including 0 and 37,
			// gives CFadeIn1. Values above 90 map to CFadeIn90.
			if (TheIndex > 90)
				TheIndex = 90;
			switch (TheIndex)
			{
				case 5:
					return ColourFadeIn.CFadeIn5;
				case 10:
					return ColourFadeIn.CFadeIn10;
				case 20:
					return ColourFadeIn.CFadeIn20;
				case 30:
					return ColourFadeIn.CFadeIn30;
				case 60:
					return ColourFadeIn.CFadeIn60;
				case 90:
					return ColourFadeIn.CFadeIn90;
				default:
					return ColourFadeIn.CFadeIn1;
			}
		}

		public static Int32 VEnum2Index(ValueFadeIn TheEnum)
		{
			return (Byte)TheEnum;
		}

		public static Int32 CEnum2Index(ColourFadeIn TheEnum)
		{
			// This is the reverse of Index2CEnum, except that CFadeIn1 and any other value give 0.
			switch (TheEnum)
			{
				case ColourFadeIn.CFadeIn5:
					return 5;
				case ColourFadeIn.CFadeIn10:
					return 10;
				case ColourFadeIn.CFadeIn20:
					return 20;
				case ColourFadeIn.CFadeIn30:
					return 30;
				case ColourFadeIn.CFadeIn60:
					return 60;
				case ColourFadeIn.CFadeIn90:
					return 90;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Adds a function and its description for each supported flag, in the order TC, XY, RGBW.
		/// If no flag is set, the list is empty.
		/// </summary>
		public static IList ToColorFuncList(DevECG.SubTypeFlags TheFlags)
		{
			ArrayList list = new ArrayList();
			if ((TheFlags & DevECG.SubTypeFlags.TC) == (DevECG.SubTypeFlags.TC))
				list.Add(new KeyValuePair<TplFunc, String>(TplFunc.ColourTemp, Utils.GetEnumDescription(TplFunc.ColourTemp)));
			if ((TheFlags & DevECG.SubTypeFlags.XY) == (DevECG.SubTypeFlags.XY))
				list.Add(new KeyValuePair<TplFunc, String>(TplFunc.ColourXY, Utils.GetEnumDescription(TplFunc.ColourXY)));
			if ((TheFlags & DevECG.SubTypeFlags.RGBW) == (DevECG.SubTypeFlags.RGBW))
				list.Add(new KeyValuePair<TplFunc, String>(TplFunc.ColourRGBW, Utils.GetEnumDescription(TplFunc.ColourRGBW)));
			return list;
		}
	}
}
