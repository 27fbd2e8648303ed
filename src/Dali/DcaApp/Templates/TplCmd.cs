/*
 * TplCmd holds one timed template command: a function, a ColorValue, a fade time, a time of day
 * and a set of weekdays. Changing CmdFunc switches the value type and converts the fade time
 * between the value scale and the colour scale through TplUtils. The chainable set methods fill
 * the command from raw device bytes and do not raise notifications; callers use notifyChanges for
 * that. ToProperty, ToXml, InitWithXml and InitWithCsv convert the command to and from device
 * properties, XML and CSV. Every property notification also marks the owning template dirty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using WpfColorPicker.Base;
using static WpfColorPicker.Base.ColorSpaces;

namespace Dali.DcaApp.Templates
{
	public class TplCmd : ViewModelBase
	{
		private readonly Tpl mTemplate;

		public TplCmd(Tpl theTemplate, TplFunc TheFunc)
		{
			mTemplate = theTemplate;
			mValue = new ColorValue();
			// mFunc starts as None so that the CmdFunc setter sees a change and sets the value
			// type for the given function. Passing None is ignored by the setter. The fade time is
			// then reset to VFadeIn0, which replaces any conversion the setter made.
			mFunc = TplFunc.None;
			CmdFunc = TheFunc;

			mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
			mHour = 0;
			mMinute = 0;
			mDaysOfWeek = Weekdays.Never;
		}

		public int TplIndex => mTemplate.Index;

		#region Elements
		private TplFunc mFunc;

		public TplFunc CmdFunc
		{
			get => mFunc;
			set
			{
				// None is never accepted. The old function is checked before mFunc is replaced,
				// because the fade conversion depends on which scale it used.
				if (mFunc != value && value != TplFunc.None)
				{
					bool OldFuncUsedColourFade = (mFunc >= TplFunc.ColourTemp && mFunc < TplFunc.SetMaxOnValue);
					mFunc = value;
					switch (value)
					{
						case TplFunc.SetValue:
						case TplFunc.SetMinValue:
						case TplFunc.SetMaxValue:
						case TplFunc.SetMaxOnValue:
							mValue.CurrentType = ColorValueType.NoColor;
							// This converts from the colour fade scale to the value fade scale
							// through a shared index. For example, CFadeIn20 gives index 20, which
							// Index2VEnum turns into the ValueFadeIn whose number is 20.
							if (OldFuncUsedColourFade)
								mFadeIn.VFadeTime = TplUtils.Index2VEnum(TplUtils.CEnum2Index(mFadeIn.CFadeTime));

							if (value == TplFunc.SetMaxOnValue)
								mValue.ScaleVal = 100;
							break;

						case TplFunc.ColourTemp:
							mValue.CurrentType = ColorValueType.ColorTemperature;
							// This converts from the value fade scale to the colour fade scale. An
							// index that has no colour equivalent, such as 7, becomes CFadeIn1.
							if (!OldFuncUsedColourFade)
								mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
							break;
						case TplFunc.ColourXY:
							mValue.CurrentType = ColorValueType.ColorXY;
							if (!OldFuncUsedColourFade)
								mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
							break;

						case TplFunc.ColourRGBW:
							mValue.CurrentType = ColorValueType.ColorRGBW;
							if (!OldFuncUsedColourFade)
								mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
							break;
						case TplFunc.ColourRGB:
							mValue.CurrentType = ColorValueType.ColorRGB;
							if (!OldFuncUsedColourFade)
								mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
							break;

						case TplFunc.ColourHSV:
							mValue.CurrentType = ColorValueType.ColorHSV;
							if (!OldFuncUsedColourFade)
								mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
							break;

						case TplFunc.ColourHSVW:
							mValue.CurrentType = ColorValueType.ColorHSVW;
							if (!OldFuncUsedColourFade)
								mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
							break;
						// A scene call starts at the first scene with no fade.
						case TplFunc.CallScene:
							mValue.CurrentType = ColorValueType.NoColor;
							mValue.ScaleVal = 0;
							mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
							break;
						default:
							mValue.CurrentType = ColorValueType.None;
							break;
					}
					NotifyPropertyChanged();
					notifyChanges();
				}
			}
		}

		public bool IsColorFunc => (mFunc >= TplFunc.ColourTemp && mFunc <= TplFunc.ColourHSVW);

		private ColorValue mValue;

		public ColorValue CmdValue
		{
			get => mValue;
			set
			{
				// A null value, or one of a different colour type, is ignored. The contents are
				// copied into the existing mValue, so the command keeps its own instance.
				if (value != null
						&& mValue.CurrentType == value.CurrentType
				   )
				{
					value.CopyTo(mValue);
					NotifyPropertyChanged();
					NotifyPropertyChanged("ValueString");
				}
			}
		}

		public string ValueString => mValue.ToString();

		public Byte MappedScaleValue
		{
			get
			{
				// For a scene call the stored value is the 0-based scene, while this property
				// shows it 1-based. For example, a stored 2 shows as 3.
				if (mFunc == TplFunc.CallScene)
				{
					return (byte)(mValue.ScaleVal + 1);
				}
				else
				{
					return mValue.ScaleVal;
				}
			}
			set
			{
				if (mFunc == TplFunc.CallScene)
				{
					if (value != mValue.ScaleVal + 1)
					{
						// The scene number is limited to 1..MAX_SCENES before being stored
						// 0-based. For example, 0 becomes 1 and is stored as 0.
						if (value > DeviceWrapper.MAX_SCENES) value = (byte)DeviceWrapper.MAX_SCENES;
						else if (value < 1) value = 1;
						mValue.ScaleVal = (byte)(value - 1);
						NotifyPropertyChanged();
					}
				}
				else
				{
					if (value != mValue.ScaleVal)
					{
						if (value > 100) value = 100;
						else if (value < 1 && mFunc == TplFunc.SetMaxOnValue) value = (byte)(mValue.ScaleVal <= 10 ? 1 : 100);
						mValue.ScaleVal = value;
						NotifyPropertyChanged();
						NotifyPropertyChanged("ValueString");
					}
				}
			}
		}

		public bool HasFadeValue
		{
			get
			{
				// Setting a minimum or maximum value, and calling a scene, carry no fade time.
				if (mFunc == TplFunc.SetMinValue || mFunc == TplFunc.SetMaxValue || mFunc == TplFunc.CallScene)
					return false;
				return true;
			}
		}

		private TplFadeIn mFadeIn;

		public TplFadeIn CmdFadeTime => mFadeIn;

		private Weekdays mDaysOfWeek;

		public Weekdays CmdWeekdays
		{
			get => mDaysOfWeek;
			set
			{
				if (value != mDaysOfWeek)
				{
					mDaysOfWeek = value;
					NotifyPropertyChanged();
				}
			}
		}

		private byte mHour;

		public byte CmdHour
		{
			get => mHour;
			set
			{
				if (value != mHour)
				{
					if (value > 23) value = 23;
					mHour = value;
					NotifyPropertyChanged();
				}
			}
		}

		private byte mMinute;

		public byte CmdMinute
		{
			get => mMinute;
			set
			{
				if (value != mMinute)
				{
					if (value > 59) value = 59;
					mMinute = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string FadeValue
		{
			get
			{
				// Colour functions show the colour fade. Other functions show the value fade, or
				// "N/A" when they have no fade.
				if (!(mFunc.IsColourFunc()))
				{
					if (!HasFadeValue)
						return "N/A";
					return Utils.GetEnumDescription(mFadeIn.VFadeTime);
				}
				return Utils.GetEnumDescription(mFadeIn.CFadeTime);
			}
		}

		#endregion Elements

		#region public Methods

		public byte[] getValueBytes()
		{
			return Utils.ColorToBytes(mValue);
		}

		public string getWeekdaysString()
		{
			// Only the low 7 bits are used, written as binary with the highest bit first. For
			// example, 0x05 gives "0000101".
			return Convert.ToString((byte)mDaysOfWeek & 0x7F, 2).PadLeft(7, '0');
		}

		/// <summary>
		/// Raises change notifications for all values that derive from the function and value, and
		/// returns this for chaining.
		/// </summary>
		public TplCmd notifyChanges()
		{
			NotifyPropertyChanged("CmdValue");
			NotifyPropertyChanged("IsColorFunc");
			NotifyPropertyChanged("ValueString");
			NotifyPropertyChanged("MappedScaleValue");
			NotifyPropertyChanged("FadeValue");
			NotifyPropertyChanged("HasFadeValue");
			return this;
		}

		/// <summary>
		/// TheValues are raw device bytes, and the array must hold as many bytes as the function
		/// reads (up to 4). A function that matches no branch, such as None, leaves the value
		/// unchanged.
		/// </summary>
		public TplCmd setValue(params byte[] TheValues)
		{
			if (mFunc < TplFunc.ColourTemp)
			{
				// Scales a 0..255 byte to a percentage. For example, 128 gives round(50.2) = 50.
				mValue.ScaleVal = (Byte)Math.Round(TheValues[0] * 100.0f / 0xFF);
				mValue.CurrentType = ColorValueType.NoColor;
			}
			else if (mFunc == TplFunc.SetMaxOnValue)
			{
				// Values that round to 10% or less are raised to 1%, the same rule that
				// MappedScaleValue uses.
				mValue.ScaleVal = (Byte)Math.Round(TheValues[0] * 100.0f / 0xFF);
				if (mValue.ScaleVal <= 10)
					mValue.ScaleVal = 1;
				mValue.CurrentType = ColorValueType.NoColor;
			}
			else if (mFunc == TplFunc.CallScene)
			{
				// Scene numbers at or above MAX_SCENES fall back to scene 0.
				if (TheValues[0] >= 0 && TheValues[0] < DeviceWrapper.MAX_SCENES)
					mValue.ScaleVal = TheValues[0];
				else
					mValue.ScaleVal = 0;
				mValue.CurrentType = ColorValueType.NoColor;
			}
			else if (mFunc == TplFunc.ColourXY)
			{
				// The two bytes are read little-endian and scaled to 0..1. For example, bytes
				// 0x00, 0x80 give 0x8000 = 32768, and 32768 / 65535 is about 0.5.
				UInt16 x = (UInt16)(TheValues[1] << 8 | TheValues[0]);
				UInt16 y = (UInt16)(TheValues[3] << 8 | TheValues[2]);
				mValue.CurrentValue = new YXY()
				{
					X = x / 65535.0f,
					Y2 = y / 65535.0f,
					Y1 = 1,
				};
				mValue.CurrentType = ColorValueType.ColorXY;
			}
			else if (mFunc == TplFunc.ColourTemp)
			{
				// The temperature is also read little-endian and clamped to
				// MIN_TEMPERATURE..VMAX_TEMPERATURE.
				UInt16 temp = (UInt16)(TheValues[1] << 8 | TheValues[0]);
				if (temp < ColorValue.MIN_TEMPERATURE) temp = ColorValue.MIN_TEMPERATURE;
				else if (temp > ColorValue.VMAX_TEMPERATURE) temp = ColorValue.VMAX_TEMPERATURE;
				mValue.Temperature = temp;
				mValue.CurrentType = ColorValueType.ColorTemperature;
			}
			else if (mFunc == TplFunc.ColourRGBW)
			{
				mValue.CurrentValue = new RGBW()
				{
					R = TheValues[0],
					G = TheValues[1],
					B = TheValues[2],
					W = TheValues[3],
				};
				mValue.CurrentType = ColorValueType.ColorRGBW;
			}
			else if (mFunc == TplFunc.ColourRGB)
			{
				mValue.CurrentValue = new RGBW()
				{
					R = TheValues[0],
					G = TheValues[1],
					B = TheValues[2],
					W = 0,
				};
				mValue.CurrentType = ColorValueType.ColorRGB;
			}
			else if (mFunc == TplFunc.ColourHSV)
			{
				mValue.CurrentValue = new HSB()
				{
					H = TheValues[0] / 255.0f,
					S = TheValues[1] / 255.0f,
					B = TheValues[2] / 255.0f,
					W = 0,
				};
				mValue.CurrentType = ColorValueType.ColorHSV;
			}
			else if (mFunc == TplFunc.ColourHSVW)
			{
				mValue.CurrentValue = new HSB()
				{
					H = TheValues[0] / 255.0f,
					S = TheValues[1] / 255.0f,
					B = TheValues[2] / 255.0f,
					W = TheValues[3]
				};
				mValue.CurrentType = ColorValueType.ColorHSVW;
			}
			return this;
		}

		public TplCmd setFadeTime(byte TheValue)
		{
			// The byte goes to the value fade unless the function is a colour function. Functions
			// without a fade always get 0.
			if (mFunc < TplFunc.ColourTemp || mFunc >= TplFunc.SetMaxOnValue)
			{
				try
				{
					mFadeIn.VFadeTime = (ValueFadeIn)(HasFadeValue ? TheValue : 0);
				}
				catch
				{
					mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
				}
			}
			else
			{
				try
				{
					mFadeIn.CFadeTime = (ColourFadeIn)TheValue;
				}
				catch
				{
					mFadeIn.CFadeTime = ColourFadeIn.CFadeIn1;
				}
			}
			NotifyPropertyChanged("FadeValue"); return this;
		}

		public TplCmd setFadeTime(ColourFadeIn TheValue)
		{
			// The value is ignored unless the function is a colour function, but the notification
			// is raised anyway.
			if (mFunc >= TplFunc.ColourTemp && mFunc < TplFunc.SetMaxOnValue)
				mFadeIn.CFadeTime = TheValue;
			NotifyPropertyChanged("FadeValue");
			return this;
		}

		public TplCmd setFadeTime(ValueFadeIn TheValue)
		{
			// The value fade is set for any function, but is forced to VFadeIn0 when the function
			// has no fade.
			mFadeIn.VFadeTime = (HasFadeValue ? TheValue : ValueFadeIn.VFadeIn0);
			NotifyPropertyChanged("FadeValue");
			return this;
		}

		public TplCmd setWeekdays(byte TheValue)
		{
			// Only the low 7 bits are kept as weekday flags.
			mDaysOfWeek = (Weekdays)(TheValue & 0x7F);
			return this;
		}

		public TplCmd setWeekday(Weekdays TheDay, bool Enabled)
		{
			if (Enabled)
				mDaysOfWeek |= TheDay;
			else
				mDaysOfWeek = (Weekdays)((byte)mDaysOfWeek & ~(byte)TheDay);
			return this;
		}

		/// <summary>
		/// Unlike CmdHour and CmdMinute, setHour and setMinute neither clamp the value nor raise
		/// notifications.
		/// </summary>
		public TplCmd setHour(byte TheValue)
		{
			mHour = TheValue;
			return this;
		}

		public TplCmd setMinute(byte TheValue)
		{
			mMinute = TheValue;
			return this;
		}

		/// <summary>
		/// This decodes a packed time. The hour is the low 5 bits of theHour. The minute joins the
		/// low 3 bits of theMinute with the top 3 bits of theHour, which land in bits 3..5. For
		/// example, 0x4C and 0x05 give hour 12 and minute 0x10 | 0x05 = 21. If either byte is 0xFF,
		/// nothing changes.
		/// </summary>
		public TplCmd setDayTime(byte theHour, byte theMinute)
		{
			if (theHour < 0xFF && theMinute < 0xFF)
			{
				mHour = (byte)(theHour & 0x1F);
				mMinute = (byte)((theMinute & 0x07) | ((theHour & 0xE0) >> 2));
				if (mHour >= 24) mHour = 23;
				if (mMinute >= 60) mMinute = 59;
			}
			return this;
		}
		#endregion public Methods

		#region Copy Methods

		/// <summary>
		/// The clone shares the template but gets its own value, filled by CopyTo. It is built
		/// through the constructor, so the type matches the function before the fields are
		/// overwritten.
		/// </summary>
		public TplCmd Clone()
		{
			TplCmd newCmd = new TplCmd(mTemplate, mFunc);
			newCmd.mFadeIn = mFadeIn;
			mValue.CopyTo(newCmd.mValue);
			newCmd.mHour = mHour;
			newCmd.mMinute = mMinute;
			newCmd.mDaysOfWeek = mDaysOfWeek;
			return newCmd;
		}

		public virtual ETSParameters.TemplateProp ToProperty(TplMode theMode, bool isOverwritable)
		{
			return new ETSParameters.TemplateProp()

			{
				ID = (byte)TplIndex,
				FuncNumber = (byte)CmdFunc,
				Value = Utils.ColorToProperty(mValue, CmdFunc == TplFunc.CallScene),
				FadeTime = (HasFadeValue ? (byte)CmdFadeTime.VFadeTime : (byte)0),
				WeekDays = (byte)CmdWeekdays,
				Hour = CmdHour,
				Minute = CmdMinute,
				Mode = (byte)theMode,
				Overwritable = isOverwritable
			};
		}

		public virtual Byte[] ToPropertyBytes(TplMode theMode, bool isOverwritable)
		{
			return Utils.ToByteArray(ToProperty(theMode, isOverwritable));
		}

		public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
		{
			XmlElement element = doc.CreateElement(GetType().Name);
			XmlAttribute attr = null;

			attr = doc.CreateAttribute("func");
			attr.Value = mFunc.ToString();
			element.Attributes.Append(attr);

			attr = doc.CreateAttribute("value");
			attr.Value = mValue.ToCsvString();
			element.Attributes.Append(attr);

			attr = doc.CreateAttribute("fadeIn");
			// The fade is saved under its enum name, on the scale the function uses. InitWithXml
			// tells the scales apart by the first letter, 'C' or 'V'.
			attr.Value = ((mFunc < TplFunc.ColourTemp || (mFunc >= TplFunc.SetMaxOnValue && mFunc <= TplFunc.CallScene))
				? mFadeIn.VFadeTime.ToString() : mFadeIn.CFadeTime.ToString());
			element.Attributes.Append(attr);

			attr = doc.CreateAttribute("time");
			// Time is written as two-digit hours and minutes. For example, 7 and 5 give "07:05".
			attr.Value = string.Format("{0:d02}:{1:d02}", mHour, mMinute);
			element.Attributes.Append(attr);

			attr = doc.CreateAttribute("weekdays");
			attr.Value = getWeekdaysString();
			element.Attributes.Append(attr);

			return element;
		}

		/// <summary>
		/// This works only on an element named after the runtime type. The func attribute is not
		/// read here; the function already set decides how the value and fade are read.
		/// </summary>
		public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
		{
			if (element == null || element.Name != GetType().Name)
				return;

			XmlAttribute attr = element.Attributes["fadeIn"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				try
				{
					ColourFadeIn CItem = ColourFadeIn.CFadeIn1;
					ValueFadeIn VItem = ValueFadeIn.VFadeIn0;
					bool isColorFade = false;
					if (attr.Value[0] == 'C')
					{
						CItem = (ColourFadeIn)Enum.Parse(typeof(ColourFadeIn), attr.Value, true);
						isColorFade = true;
					}
					else if (attr.Value[0] == 'V')
					{
						VItem = (ValueFadeIn)Enum.Parse(typeof(ValueFadeIn), attr.Value, true);
					}
					// A fade saved on the other scale is converted through the shared index. A
					// fade that fails to parse is ignored, so the current fade is kept.
					if (mFunc.IsColourFunc())
					{
						if (isColorFade)
							mFadeIn.CFadeTime = CItem;
						else
							mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(VItem));
					}
					else
					{
						if (!isColorFade)
							mFadeIn.VFadeTime = VItem;
						else
							mFadeIn.VFadeTime = TplUtils.Index2VEnum(TplUtils.CEnum2Index(CItem));
					}
				}
				catch { }
			}

			attr = element.Attributes["value"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				bool bValOK = true;
				switch (mFunc)
				{
					case TplFunc.None:
					case TplFunc.SetValue:
					case TplFunc.SetMinValue:
					case TplFunc.SetMaxValue:
					case TplFunc.SetMaxOnValue:
						mValue.CurrentType = ColorValueType.NoColor;
						break;
					case TplFunc.ColourXY:
						mValue.CurrentType = ColorValueType.ColorXY;
						break;
					case TplFunc.ColourTemp:
						mValue.CurrentType = ColorValueType.ColorTemperature;
						break;
					case TplFunc.ColourRGBW:
						mValue.CurrentType = ColorValueType.ColorRGBW;
						break;
					case TplFunc.ColourRGB:
						mValue.CurrentType = ColorValueType.ColorRGB;
						break;
					case TplFunc.ColourHSV:
						mValue.CurrentType = ColorValueType.ColorHSV;
						break;
					case TplFunc.ColourHSVW:
						mValue.CurrentType = ColorValueType.ColorHSVW;
						break;
					case TplFunc.CallScene:
						mValue.CurrentType = ColorValueType.NoColor;
						break;
					default:
						bValOK = false;
						break;
				}
				if (bValOK)
				{
					// The value is stored as ';'-separated fields, read after the colour type has
					// been set from the function.
					mValue.FromStrings(attr.Value.Split(';'));

					if (mFunc == TplFunc.SetMaxOnValue)
					{
						// A stored SetMaxOnValue outside 1..100 becomes 100. A scene number above
						// 15 becomes 0.
						if (mValue.ScaleVal < 1 || mValue.ScaleVal > 100)
							mValue.ScaleVal = 100;
					}
					else if (mFunc == TplFunc.CallScene)
					{
						if (mValue.ScaleVal < 0 || mValue.ScaleVal > 15)
							mValue.ScaleVal = 0;
					}
				}
			}

			attr = element.Attributes["time"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				String[] sTimes = attr.Value.Split(':');
				if (sTimes.Length == 2)
				{
					// A part that fails to parse sets that field to 0, and these values are not
					// clamped.
					Byte.TryParse(sTimes[0], out mHour);
					Byte.TryParse(sTimes[1], out mMinute);
				}
			}

			attr = element.Attributes["weekdays"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				// The weekdays text must be binary digits, or Convert.ToByte throws. Only the low
				// 7 bits are kept.
				Byte btDays = Convert.ToByte(attr.Value, 2);
				mDaysOfWeek = (Weekdays)(btDays & 0x7F);
			}
		}

		/// <summary>
		/// The row must have at least 10 columns: columns 2..5 hold the value, 6 the fade index, 7
		/// and 8 the hour and minute, and 9 the weekdays in binary. Unlike the XML path, the
		/// weekdays are not masked here.
		/// </summary>
		internal void InitWithCsv(String[] TheCsvColumns)
		{
			mValue.FromStrings(new[] { TheCsvColumns[2], TheCsvColumns[3], TheCsvColumns[4], TheCsvColumns[5] });
			try
			{
				Byte FadeInTime;
				if (Byte.TryParse(TheCsvColumns[6], out FadeInTime))
				{
					// Value functions map the fade index through Index2VEnum, while colour
					// functions cast it straight to ColourFadeIn.
					if (mFunc < TplFunc.ColourTemp || mFunc == TplFunc.SetMaxOnValue)
						mFadeIn.VFadeTime = TplUtils.Index2VEnum(FadeInTime);
					else if ((mFunc >= TplFunc.ColourTemp && mFunc < TplFunc.SetMaxOnValue))
						mFadeIn.CFadeTime = (ColourFadeIn)FadeInTime;
					else
						mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
				}
			}
			catch
			{
				mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
			}
			byte.TryParse(TheCsvColumns[7], out mHour);
			byte.TryParse(TheCsvColumns[8], out mMinute);
			mDaysOfWeek = (Weekdays)(Convert.ToByte(TheCsvColumns[9], 2));
		}
		internal void InitWithProperty(ETSParameters.TemplateProp theProperty)
		{
			// Only the function number is taken from the property; the other fields are not read.
			CmdFunc = (TplFunc)theProperty.FuncNumber;
		}

		#endregion Copy Methods

		protected override void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			try
			{
				// Every notification marks the owning template dirty on the UI thread. Any
				// exception from that step is swallowed, so the base notification still runs.
				UIAction.DoInvoke(() =>
				{
					if (mTemplate != null)
					{
						mTemplate.IsDirty = true;
					}
				});
			}
			catch { }

			base.NotifyPropertyChanged(thePropertyName);
		}
	}
}
