/*
 * Models one DALI control gear (ECG) entry of a controller: its 24-bit long address, a short
 * address from 0 to 63, group index, lamp type, subtype flags, status flags and dimming and colour
 * limits. Property setters mask or range-check incoming values and raise change notifications for
 * the changed value and for derived display properties. Image paths, type texts and visibilities
 * are computed on each read from the stored fields. The same state is packed into ETSParameters
 * structures for transfer to the device, and is written to or restored from XML. Both XML readers
 * call Init first, so any attribute that is absent or fails to parse keeps its unassigned default.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;
using Knx.Ets.Sdk.Project;
using Dali;
using Dali.Localization;

namespace Dali.DcaApp
{
	/// <summary>
	/// Extends ControllerItem with gear-specific state; the Index passed to the base constructor is
	/// kept apart from ShortAddress, and ToString prints both.
	/// </summary>
	public class DevECG : ControllerItem
	{
		/// <summary>
		/// Number of valid short addresses, so 0 to 63 are accepted; DeviceConnection multiplies
		/// per-gear element sizes by it, e.g. EVG_Prop totals 64 * 4 = 256 bytes.
		/// </summary>
		public static readonly ushort MAX_ECG_COUNT = 64;
		/// <summary>
		/// Stored in ShortAddress for any out-of-range value; being above MAX_ECG_COUNT, it fails
		/// IsValid and IsAssigned.
		/// </summary>
		public static readonly int UNASSIGNED_ADDR = 255;

		#region DeviceState Bit Flags
		/// <summary>
		/// Status bits as held in mDeviceState; the low three bits are the failures tested by
		/// HasError, and State reduces any combination to one value.
		/// </summary>
		[Flags]
		public enum DeviceStates : byte
		{
			OK = 0x00,
			ErrorLamp = 0x01,
			ErrorECG = 0x02,
			ErrorConverter = 0x04,
			Lifetime = 0x08,
			NoSoftStartFlag = 0x40,
			ConverterOff = 0x80
		}
		#endregion

		#region Device LampType Enum
		/// <summary>
		/// Type codes compared against Type; displays use only the low nibble, so
		/// NotSwitchableEmergency (0x81) shows as DT-1 and also passes IsEmergencyLight.
		/// </summary>
		public enum LampType : byte
		{
			Fluorescent = 0x00,
			Emergency = 0x01,
			Discharge = 0x02,
			LowVoltage = 0x03,
			Bulb = 0x04,
			Converter = 0x05,
			LED = 0x06,
			RelaisModule = 0x07,
			Coloured = 0x08,
			NotSwitchableEmergency = 0x81
		}
		#endregion

		#region Device SubTypes Flags
		/// <summary>
		/// The meaning of these bits depends on Type: XY, TC, PC and RGBW describe a Coloured gear,
		/// while NonSwitchable marks an emergency gear.
		/// </summary>
		[Flags]
		public enum SubTypeFlags : byte
		{
			NoColor = 0x00,
			XY = 0x01,
			TC = 0x02,
			PC = 0x04,
			RGBW = 0x08,
			NonSwitchable = 0x80
		}
		#endregion

		#region Private Members

		/// <summary>
		/// The LongAddress setter keeps this to 24 bits, and Init sets 0x00ffffff as the unassigned
		/// value.
		/// </summary>
		private int mLongAddress;
		private int mShortAddress;
		private int mGroupIndex;
		/// <summary>
		/// Init sets -1 to mean unknown; the image paths and TypeText check for a negative value.
		/// </summary>
		private int mType;
		private SubTypeFlags mSDT;
		private DeviceStates mDeviceState;
		private bool mLifeTimeExceeded;
		private uint mRunHours;
		private ushort mRunSeconds;

		#endregion

		/// <summary>
		/// Init runs here so a new instance starts with every field at its unassigned default.
		/// </summary>
		public DevECG(int index) : base(index) { Init(); }

		public virtual int CentralBattery { get; set; }

		public override string DisplayName { get { return Name; } }

		/// <summary>
		/// A gear whose GroupIndex is still GROUP_MISSING, as Init leaves it, counts as not
		/// present.
		/// </summary>
		internal bool Exists { get { return GroupIndex != Group.GROUP_MISSING; } }

		public virtual int GroupIndex {
			get { return mGroupIndex; }
			set
			{
				// A value that is neither a valid group nor GROUP_MISSING is ignored without
				// notice and the old index stays; notification fires only on a real change.
				if (Group.IsValid(value) || value == Group.GROUP_MISSING)
				{
					if (mGroupIndex != value)
					{
						mGroupIndex = value;
						NotifyPropertyChanged("GroupIndex");
					}
				}
			}
		}

		public bool IsAssigned
		{
			get
			{
				// Requires a group index not above GROUP_SINGLE together with a short address in 0
				// to 63, so UNASSIGNED_ADDR always reads as unassigned.
				return (mGroupIndex <= Group.GROUP_SINGLE && (mShortAddress >= 0 && mShortAddress < MAX_ECG_COUNT));
			}
			set
			{
				// Writing has no effect on a missing gear. False moves the gear to
				// GROUP_UNASSIGNED; true only lifts an unassigned gear to GROUP_SINGLE and leaves
				// any other group, and the short address, untouched.
				if (mGroupIndex != Group.GROUP_MISSING)
				{
					if (!value) { GroupIndex = Group.GROUP_UNASSIGNED; }
					else if (mGroupIndex == Group.GROUP_UNASSIGNED) { GroupIndex = Group.GROUP_SINGLE; }
				}
			}
		}

		public bool IsColorLed
		{
			get { return Type == (int)LampType.Coloured; }
		}

		internal bool IsEmergencyLight
		{
			get { return (Type & 0xf) == (int)LampType.Emergency; }
		}

		public string ImagePath
		{
			get
			{
				if (Type >= 0)
				{
					// The icon number is the low nibble of Type, e.g. LED 0x06 gives ltyp-6.png; a
					// non-switchable emergency gear uses icon 81 and a colour LED with subtype
					// exactly TC uses icon 28.
					int iconIdx = (Type & 0x0f);
					if (IsEmergencyLight)
					{
						// Exact comparison: icon 81 is chosen only when NonSwitchable is the only
						// subtype bit.
						if (SubType == (int)SubTypeFlags.NonSwitchable)
						{
							iconIdx = 81;
						}
					}
					else if (IsColorLed)
					{
						if (SubType == (int)SubTypeFlags.TC)
						{
							iconIdx = 28; // iconIdx of image of TC supporting color LED
						}
					}
					return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/ltyp-{0}.png", iconIdx);
				}
				// A negative Type (unknown after Init) falls back to the generic gear image.
				return ControllerItem.IMAGE_RESOURCE_PATH + "/evg.png";
			}
		}

		public string BigImagePath
		{
			get
			{
				if (Type >= 0)
				{
					int iconIdx = (Type & 0x0f);
					if (IsEmergencyLight)
					{
						// Unlike ImagePath, this tests only the NonSwitchable bit, so other
						// subtype bits may be set as well.
						if ((SubType & (int)SubTypeFlags.NonSwitchable) != 0x00)
						{
							iconIdx = 81;
						}
					}
					else if (IsColorLed)
					{
						if (SubType == (int)SubTypeFlags.TC)
						{
							iconIdx = 28; // iconIdx of image of TC supporting color LED
						}
					}
					return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/big/ltyp-{0}.png", iconIdx);
				}
				return ControllerItem.IMAGE_RESOURCE_PATH + "/big/evg.png";
			}
		}

		public bool HasError
		{
			get
			{
				// Lifetime, NoSoftStartFlag and ConverterOff set on their own do not count as
				// errors.
				return (mDeviceState & (DeviceStates.ErrorLamp | DeviceStates.ErrorECG | DeviceStates.ErrorConverter)) != 0;
			}
		}

		public DeviceStates State
		{
			get
			{
				// convert mask to single value -> use strongest value
				if (mDeviceState != DeviceStates.OK)
				{
					// Priority is ErrorConverter, then ErrorECG, then ErrorLamp; e.g. state 0x05
					// (lamp and converter failure) returns ErrorConverter.
					if ((mDeviceState & DeviceStates.ErrorConverter) == DeviceStates.ErrorConverter)
					{
						return DeviceStates.ErrorConverter;
					}
					if ((mDeviceState & DeviceStates.ErrorECG) == DeviceStates.ErrorECG)
					{
						return DeviceStates.ErrorECG;
					}
					if ((mDeviceState & DeviceStates.ErrorLamp) == DeviceStates.ErrorLamp)
					{
						return DeviceStates.ErrorLamp;
					}
					// With no failure bit set, the remaining flags are returned with the top two
					// bits cleared, e.g. 0x88 gives Lifetime and 0x80 alone gives OK.
					return mDeviceState & (DeviceStates)0x3f;
				}
				// mask set to 0 == DeviceStates.OK;
				return DeviceStates.OK;
			}
			set
			{
				if (value != mDeviceState)
				{
					mDeviceState = value;
					// LifeTimeExceeded follows the Lifetime bit on every state change, and its own
					// setter raises the lifetime visibility notification.
					LifeTimeExceeded = ((value & DeviceStates.Lifetime) == DeviceStates.Lifetime);

					// These properties are all computed from mDeviceState, so bindings must be
					// told to re-read them.
					NotifyPropertyChanged("State");
					NotifyPropertyChanged("ErrorMarkVisibility");
					NotifyPropertyChanged("ColorPropVisibility");
					NotifyPropertyChanged("HasError");
				}
			}
		}

		public int LongAddress
		{
			get { return mLongAddress; }
			set
			{
				// The upper byte is dropped before the comparison, e.g. 0x12345678 is stored as
				// 0x345678 and LongAddrText then shows "345678".
				value = (value & 0x00ffffff);
				if (value != mLongAddress)
				{
					mLongAddress = value;

					// notify change:
					NotifyPropertyChanged("LongAddress");
					NotifyPropertyChanged("LongAddrText");
				}
			}
		}

		/// <summary>
		/// Six uppercase hex digits with zero padding, e.g. 0xABCD gives "00ABCD".
		/// </summary>
		public string LongAddrText { get { return string.Format("{0:X6}", LongAddress); } }

		public int ShortAddress
		{
			get
			{
				return mShortAddress;
			}
			set
			{
				if (value != mShortAddress)
				{
					// Out-of-range values, negatives included, are not rejected but stored as
					// UNASSIGNED_ADDR; e.g. setting 64 stores 255.
					if (value >= 0x00 && value < MAX_ECG_COUNT)
					{
						mShortAddress = value;
					}
					else
					{
						mShortAddress = UNASSIGNED_ADDR;
					}
					NotifyPropertyChanged("ShortAddress");
				}
			}
		}

		public byte MinValue { get; set; }

		public ushort MinColorTemp { get; set; }
		public ushort MaxColorTemp { get; set; }

		public bool LifeTimeExceeded
		{
			get { return mLifeTimeExceeded; }
			set
			{
				if (value != mLifeTimeExceeded)
				{
					mLifeTimeExceeded = value;
					NotifyPropertyChanged("LifeTimeExceeded");
					NotifyPropertyChanged("LifetimeExceededVisibility");
				}
			}
		}

		public string OperationHours
		{
			get
			{
				// Hours are shown only while below 1200000 with the seconds part below 3600;
				// otherwise the localized N/A text is returned.
				if (mRunHours < 1200000 && mRunSeconds < 3600)
				{
					return string.Format("{0:d}", mRunHours);
				}
				else
				{
					return XmlLangDictionary.Get("TEXT_NA","N/A");
				}
			}
		}

		public virtual int Type
		{
			get { return mType; }
			set
			{
				if (mType != value)
				{
					mType = value;
					NotifyPropertyChanged("Type");
					NotifyPropertyChanged("ImagePath");
					NotifyPropertyChanged("TypeText");
				}
			}
		}

		public virtual byte SubType
		{
			get { return (byte)mSDT; }
			set
			{
				if ((byte)mSDT != value)
				{
					// Enum.TryParse on the decimal string accepts any numeric value, so every byte
					// is stored, combinations included; e.g. 3 becomes XY | TC.
					if (Enum.TryParse(value.ToString(), out mSDT))
					{
						NotifyPropertyChanged("SubType");
						NotifyPropertyChanged("SubTypeText");
					}
				}
			}
		}

		public string TypeText
		{
			get
			{
				int varType = Type;    // cache value to protect against messages from bus while using this property
				if (varType >= 0)
				{
					// Only the low nibble is shown, e.g. Coloured 0x08 gives "DT-8".
					return string.Format("DT-{0:d}", varType & 0x0f);
				}
				else
				{
					return "N/A";
				}
			}
		}

		public string SubTypeText
		{
			get
			{
				string fmt = "";
				int varType = Type;    // cache value to protect against messages from bus while using this property
				byte varStype = SubType;

				// For a Coloured gear the set capability bits are joined, e.g. subtype 0x0A gives
				// "TC,RGBW", while subtype 0 leaves an empty string; other lamp types not handled
				// below also return empty.
				if (varType == (int)LampType.Coloured)
				{
					if (varStype != 0)
					{
						if ((varStype & (int)SubTypeFlags.XY) != 0) { fmt = fmt + ",XY"; }
						if ((varStype & (int)SubTypeFlags.TC) != 0) { fmt = fmt + ",TC"; }
						if ((varStype & (int)SubTypeFlags.PC) != 0) { fmt = fmt + ",PC"; }
						if ((varStype & (int)SubTypeFlags.RGBW) != 0) { fmt = fmt + ",RGBW"; }
						// Each name was appended with a leading comma, so trimming drops only the
						// first one.
						fmt = fmt.TrimStart(',');
					}
				}
				else if (varType == (int)LampType.Emergency)
				{
					// Emergency gear shows the localized non-switchable or switchable text, chosen
					// by the NonSwitchable bit.
					if ((varStype & (int)SubTypeFlags.NonSwitchable) != 0)
					{
						fmt = XmlLangDictionary.Get("SDT_NOSWITCHABLE", "NSW");
					}
					else
					{
						fmt = XmlLangDictionary.Get("SDT_SWITCHABLE", "SW");
					}
				}
				else if (Type == (int)LampType.NotSwitchableEmergency)
				{
					// Type 0x81 is shown as non-switchable whatever its subtype holds.
					fmt = XmlLangDictionary.Get("SDT_NOSWITCHABLE", "NSW");
				}
				return fmt;
			}
		}

		public System.Windows.Visibility ErrorMarkVisibility
		{
			get
			{
				// State returns a single failure value whenever any failure bit is set, so the
				// mark shows for any failure.
				if ((State & (DeviceStates.ErrorLamp | DeviceStates.ErrorECG | DeviceStates.ErrorConverter)) != 0)
				{
					return System.Windows.Visibility.Visible;
				}
				else
				{
					return System.Windows.Visibility.Collapsed;
				}
			}
		}

		public System.Windows.Visibility ColorPropVisibility
		{
			get
			{
				// Colour-temperature controls appear only for a Coloured gear with the TC bit set.
				if ((IsColorLed) && ((mSDT & SubTypeFlags.TC) != 0))
				{
					return System.Windows.Visibility.Visible;
				}
				else
				{
					return System.Windows.Visibility.Collapsed;
				}
			}
		}

		public System.Windows.Visibility LifetimeExceededVisibility
		{
			get
			{
				// The lifetime warning is hidden while the error mark shows, so at most one of the
				// two indicators is visible.
				if (LifeTimeExceeded && (ErrorMarkVisibility == System.Windows.Visibility.Collapsed))
				{
					return System.Windows.Visibility.Visible;
				}
				else
				{
					return System.Windows.Visibility.Collapsed;
				}
			}
		}

		public bool SupportsColorType(WpfColorPicker.Base.ColorValueType theType)
		{
			bool result = true; // default, supports. If not color led all types are supported
			if (IsColorLed)
			{
				switch (theType)
				{
					// For a Coloured gear each picker type needs one capability bit; all RGB and
					// HSV variants need RGBW, and unlisted types stay supported.
					case WpfColorPicker.Base.ColorValueType.ColorTemperature: result = (mSDT & SubTypeFlags.TC) != 0; break;
					case WpfColorPicker.Base.ColorValueType.ColorXY: result = (mSDT & SubTypeFlags.XY) != 0; break;
					case WpfColorPicker.Base.ColorValueType.ColorRGB:
					case WpfColorPicker.Base.ColorValueType.ColorRGBW:
					case WpfColorPicker.Base.ColorValueType.ColorHSV:
					case WpfColorPicker.Base.ColorValueType.ColorHSVW: result = (mSDT & SubTypeFlags.RGBW) != 0; break;
					default: break;
				}
			}
			return result;
		}

		public virtual ETSParameters.EcgProp ToProperty()
		{
			// Each value is cast to a byte, so an unknown Type of -1 becomes 0xFF and
			// UNASSIGNED_ADDR stays 255.
			return new ETSParameters.EcgProp
			{
				EcgType = (byte)Type,
				SubType = SubType,
				GroupIndex = (byte)GroupIndex,
				EtsEcgIndex = (byte)ShortAddress
			};
		}

		/// <summary>
		/// This function returns an object for communication all the static properties of a DALI controller: 
		/// The LongAddress of the device and minimum value of the dimming-curve (minLevel).
		/// </summary>
		/// <returns>Static property</returns>
		public virtual ETSParameters.EcgStaticProp ToStaticProperty()
		{
			return new ETSParameters.EcgStaticProp
			{
				LongAdr = this.LongAddress,
				MinValue = MinValue,
				MinColorTemp = MinColorTemp,
				MaxColorTemp = MaxColorTemp
			};
		}

		public virtual byte[] ToPropertyBytes()
		{
			return Utils.ToByteArray(ToProperty());
		}

		#region Init

		/// <summary>
		/// Writes fields directly, without setter checks, then raises notifications for the bound
		/// properties together; it returns this so calls can be chained.
		/// </summary>
		public DevECG Init()
		{
			mType = -1;
			mLongAddress = 0x00ffffff; // unassigned
			mShortAddress = UNASSIGNED_ADDR; // unassigned
			mGroupIndex = Group.GROUP_MISSING;
			mDeviceState = DeviceStates.OK;
			mSDT = SubTypeFlags.NoColor;
			MinValue = 0x00;
			MinColorTemp = 0x00;
			MaxColorTemp = 0x00;
			mRunHours = 0x00;
			mRunSeconds = 0x00;
			// Goes through the setter so the lifetime notifications fire if the flag was set.
			LifeTimeExceeded = false;

			NotifyPropertyChanged("LongAddress");
			NotifyPropertyChanged("LongAddrText");
			NotifyPropertyChanged("ShortAddress");
			NotifyPropertyChanged("GroupIndex");
			NotifyPropertyChanged("Type");
			NotifyPropertyChanged("SubType");
			NotifyPropertyChanged("TypeText");
			NotifyPropertyChanged("SubTypeText");
			NotifyPropertyChanged("State");
			NotifyPropertyChanged("MinValue");
			NotifyPropertyChanged("ColorPropVisibility");
			NotifyPropertyChanged("ErrorMarkVisibility");
			NotifyPropertyChanged("HasError");
			NotifyPropertyChanged("MinColorTemp");
			NotifyPropertyChanged("MaxColorTemp");

			return this;
		}

		#endregion

		public ETSParameters.CommissionSync ToSyncProperty()
		{
			// Both values are cast to bytes; DeviceConnection sizes one commissioning element at
			// two bytes.
			return new ETSParameters.CommissionSync
			{
				ShortAdr = (byte)ShortAddress,
				GroupIdx = (byte)GroupIndex
			};
		}

		/// <summary>
		/// This function generates a XML represantion of the ECG/EVG.
		/// </summary>
		/// <param name="theDevice">DeviceWrapper instance</param>
		/// <param name="doc">XmlDocument</param>
		/// <returns></returns>
		public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
		{
			// Values are written as decimal strings except long-address, which uses six hex digits
			// and is parsed back as hexadecimal by InitWithXml.
			XmlElement ecgNode = base.ToXml(theDevice, doc);

			XmlAttribute attr = doc.CreateAttribute("type");
			attr.Value = this.Type.ToString();
			ecgNode.Attributes.Append(attr);

			attr = doc.CreateAttribute("subtype");
			attr.Value = this.SubType.ToString();
			ecgNode.Attributes.Append(attr);

			attr = doc.CreateAttribute("groupindex");
			attr.Value = this.GroupIndex.ToString();
			ecgNode.Attributes.Append(attr);

			attr = doc.CreateAttribute("short-address");
			attr.Value = this.ShortAddress.ToString();
			ecgNode.Attributes.Append(attr);

			attr = doc.CreateAttribute("long-address");
			attr.Value = string.Format("{0:X6}", this.LongAddress);
			ecgNode.Attributes.Append(attr);

			attr = doc.CreateAttribute("min-value");
			attr.Value = this.MinValue.ToString();
			ecgNode.Attributes.Append(attr);

			// The temperature limits are written only for a Coloured gear with TC, the same
			// condition under which InitWithXml reads them.
			if (IsColorLed && (mSDT & SubTypeFlags.TC) != 0)
			{
				attr = doc.CreateAttribute("min-ctemp");
				attr.Value = this.MinColorTemp.ToString();
				ecgNode.Attributes.Append(attr);

				attr = doc.CreateAttribute("max-ctemp");
				attr.Value = this.MaxColorTemp.ToString();
				ecgNode.Attributes.Append(attr);
			}

			return ecgNode;
		}

		/// <summary>
		/// This function initiales the ECG/EVG with values from XML represantion.
		/// </summary>
		/// <param name="theDevice">DeviceWrapper instance</param>
		/// <param name="element">XmlElement object</param>
		public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
		{
			// Reset first so attributes missing from this element do not keep values from an
			// earlier load.
			Init();
			base.InitWithXml(theDevice, element);

			XmlAttribute attr = element.Attributes["type"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				int type;
				int.TryParse(attr.Value, out type);
				// Values outside 0 to 16 become -1, and the rest keep only their low nibble, e.g.
				// 8 stays Coloured and 16 becomes 0.
				Type = type < 0x00 || type > 0x10 ? -1 : (type & 0x0f);
			}
			attr = element.Attributes["subtype"];
			byte subtype;
			if (attr != null && !string.IsNullOrEmpty(attr.Value) && byte.TryParse(attr.Value, out subtype))
			{
				// SubType must be set before the colour checks below, which read mSDT.
				SubType = subtype;
			}
			attr = element.Attributes["groupindex"];
			int groupIndex;
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				if (int.TryParse(attr.Value, out groupIndex) && Group.IsValid((byte)groupIndex))
				{
					GroupIndex = groupIndex;
				}
			}
			attr = element.Attributes["long-address"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				// Parsed as hexadecimal to match the six-digit form that ToXml writes.
				int.TryParse(attr.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mLongAddress);
			}
			attr = element.Attributes["short-address"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value))
			{
				int.TryParse(attr.Value, out mShortAddress);
			}
			attr = element.Attributes["min-value"];
			byte minValue;
			if (attr != null && !string.IsNullOrEmpty(attr.Value) && byte.TryParse(attr.Value, out minValue))
			{
				MinValue = minValue;
			}
			// Read after type and subtype so IsColorLed and the TC bit reflect the loaded values.
			if (IsColorLed)
			{
				if ((mSDT & SubTypeFlags.TC) != 0)
				{
					attr = element.Attributes["min-ctemp"];
					ushort minColorTemp;
					if (attr != null && !string.IsNullOrEmpty(attr.Value) && ushort.TryParse(attr.Value, out minColorTemp))
					{
						MinColorTemp = minColorTemp;
					}
					attr = element.Attributes["max-ctemp"];
					ushort maxColorTemp;
					if (attr != null && !string.IsNullOrEmpty(attr.Value) && ushort.TryParse(attr.Value, out maxColorTemp))
					{
						MaxColorTemp = maxColorTemp;
					}
				}
			}
		}

		// Old XML formart used with project reader
		public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
		{
			// The old format's common attributes are read by ReadXmlAttributes instead of
			// base.InitWithXml.
			Init();
			ReadXmlAttributes(theDevice, theElement);

			XmlAttribute attr;
			int n;
			// In the old format the index attribute carries the short address and is accepted only
			// in 0 to 63.
			if ((attr = theElement.Attributes["index"]) != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out n) && IsValid(n)) { ShortAddress = n; }
			if ((attr = theElement.Attributes["type"]) != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out n))
			{
				Type = n < 0x00 || n > 0x10 ? -1 : (n & 0x0f);
			}
			// A convertertype of 1 marks an emergency gear as non-switchable, so this check needs
			// the type already read.
			if (Type == (int)LampType.Emergency)
			{
				if ((attr = theElement.Attributes["convertertype"]) != null && !string.IsNullOrEmpty(attr.Value))
				{
					byte convType;
					if (byte.TryParse(attr.Value, out convType) && convType == 1)
					{
						SubType = (byte)SubTypeFlags.NonSwitchable;
					}
				}
			}
			if ((attr = theElement.Attributes["exttype"]) != null && !string.IsNullOrEmpty(attr.Value))
			{
				byte extType;
				// exttype holds the type in the low nibble and the colour subtype in the high
				// nibble, e.g. 0x28 gives Type Coloured and SubType 0x02 (TC); it overrides any
				// type read earlier.
				if (byte.TryParse(attr.Value, out extType) && (extType & 0x0f) == (int)LampType.Coloured)
				{
					Type = (int)LampType.Coloured;
					SubType = (byte)(extType >> 4);
				}
			}
			if ((attr = theElement.Attributes["groupindex"]) != null && !string.IsNullOrEmpty(attr.Value))
			{
				byte groupIndex;
				if (byte.TryParse(attr.Value, out groupIndex) && Group.IsValid(groupIndex))
				{
					GroupIndex = groupIndex;
				}
			}
			// The old address attribute is decimal, unlike the hex long-address of the newer
			// format, and goes through the setter's 24-bit mask.
			if ((attr = theElement.Attributes["address"]) != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
			{
				LongAddress = n;
			}
			if ((attr = theElement.Attributes["minValue"]) != null && !string.IsNullOrEmpty(attr.Value))
			{
				byte minValue;
				if (byte.TryParse(attr.Value, out minValue))
				{
					MinValue = minValue;
				}
			}
			if (IsColorLed)
			{
				if ((mSDT & SubTypeFlags.TC) != 0)
				{
					if ((attr = theElement.Attributes["minColorTemp"]) != null && !string.IsNullOrEmpty(attr.Value))
					{
						ushort minColorTemp;
						if (ushort.TryParse(attr.Value, out minColorTemp))
						{
							MinColorTemp = minColorTemp;
						}
					}
					if ((attr = theElement.Attributes["maxColorTemp"]) != null && !string.IsNullOrEmpty(attr.Value))
					{
						ushort maxColorTemp;
						if (ushort.TryParse(attr.Value, out maxColorTemp))
						{
							MaxColorTemp = maxColorTemp;
						}
					}
				}
			}
		}

		public override string ToString()
		{
			return GetType().ToString() + " [" + this.Index.ToString() + " / " + this.ShortAddress.ToString() + " / " + this.GroupIndex.ToString() + "]";
		}

		#region Static

		/// <summary>
		/// A byte is never negative, so only the upper bound is checked.
		/// </summary>
		public static bool IsValid(byte theAddress)
		{
			return theAddress < MAX_ECG_COUNT;
		}

		public static bool IsValid(int theAddress)
		{
			return theAddress >= 0x00 && theAddress < MAX_ECG_COUNT;
		}

		#endregion
	}
}
