/*
 * Keeps a lookup of ETS parameter references under lowercase names and turns their PropertyChanged
 * notifications into a single OnPropertyChanged event that carries the changed parameter. Add and
 * the indexer setter fill the map and subscribe to each parameter, and Clear unsubscribes before
 * emptying it, so only mapped parameters raise the event. GetAffectedProperties is a static lookup
 * from a normalized parameter name to the property names it affects. The nested structs fix byte
 * layouts with StructLayout, so field order, Pack and Size decide the binary image. The enums and
 * flag sets give byte or int codes for commands, dimming curves, status bits and colour types.
 */
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace Dali.DcaApp
{
    public class ETSParameters
    {
        #region Defintions
        public static readonly string ETS_DEV_PREFIX = "DEV";
        public static readonly string ETS_DCA_PREFIX = "DCA";
        public static readonly string ETS_DCE_PREFIX = "DCE";
        public static readonly string ETS_ECG_PREFIX = "ECG";
        public static readonly string ETS_GROUP_PREFIX = "GRP";
        public static readonly string ETS_PROP_PREFIX = "PROP-";
        public static readonly string ETS_PARAM_NUMDALI = "Number_of_DaliChannels";
        public static readonly string ETS_PARAM_CCT = "CC-ColourControlType";
        public static readonly string ETS_PARAM_RGBINTYP = "CC-RGBInputTypeU";
        public static readonly string ETS_PARAM_RGBWINTYP = "CC-RGBWInputTypeU";
        public static readonly string ETS_PARAM_GROUPASSIGN = "GroupAssign";
        public static readonly string ETS_PARAM_ECGTYPE = "ECGType";
        public static readonly string ETS_PARAM_EMCBAT = "EMwithCBat";

        /// <summary>
        /// These lowercase names are what GetAffectedProperties compares against, case-sensitively;
        /// an ETS_PARAM_ spelling such as "CC-ColourControlType", even lowercased, matches none of
        /// them.
        /// </summary>
        public static readonly string NORM_PARAM_NAME = "name";
        public static readonly string NORM_PARAM_DESCRIPTION = "description";
        public static readonly string NORM_PARAM_CCT = "colourcontroltype";
        public static readonly string NORM_PARAM_COLORX = "colourx_input";
        public static readonly string NORM_PARAM_COLORY = "coloury_input";
        public static readonly string NORM_PARAM_COLORRGB = "colourrgb";
        public static readonly string NORM_PARAM_COLORWHITE = "colourwhite";
        public static readonly string NORM_PARAM_COLORT = "tempvalueon";
        public static readonly string NORM_PARAM_COLORHUE = "colourhue";
        public static readonly string NORM_PARAM_RGBINTYP = "rgbinputtypeu";
        public static readonly string NORM_PARAM_RGBWINTYP = "rgbwinputtypeu";
        public static readonly string NORM_PARAM_GROUPASSIGN = "groupassign";
        public static readonly string NORM_PARAM_ECGTYPE = "ecgtype";
        public static readonly string NORM_PARAM_EMCBAT = "emwithcbat";

        /// <summary>
        /// GetAffectedProperties returns these static arrays themselves, not copies, so writing to
        /// an element changes the result for every later caller.
        /// </summary>
        public static readonly string[] PARAM_NAME_DEPENDENCY = new string[]
            {
            "Name",
            "DisplayName",
            };

        public static readonly string[] PARAM_DESCRIPTION_DEPENDENCY = new string[]
            {
            "Description",
            "DisplayName",
            };

        public static readonly string[] PARAM_CCT_DEPENDENCY = new string[]
            {
            "DefaultColorType",
            "InitColor",
            "ImagePath",
            };

        public static readonly string[] PARAM_RGBINTYP_DEPENDENCY = new string[]
            {
            "DefaultColorType",
            "InitColor",
            };

        public static readonly string[] PARAM_RGBWINTYP_DEPENDENCY = new string[]
            {
            "DefaultColorType",
            "InitColor",
            };

        public static readonly string[] PARAM_COLORX_DEPENDENCY = new string[]
            {
            "InitColor",
            };

        public static readonly string[] PARAM_COLORY_DEPENDENCY = new string[]
            {
            "InitColor",
            };

        public static readonly string[] PARAM_COLORRGB_DEPENDENCY = new string[]
            {
            "InitColor",
            };

        public static readonly string[] PARAM_COLORWHITE_DEPENDENCY = new string[]
            {
            "InitColor",
            };

        public static readonly string[] PARAM_COLORT_DEPENDENCY = new string[]
            {
            "InitColor",
            };

        public static readonly string[] PARAM_COLORHUE_DEPENDENCY = new string[]
            {
            "InitColor",
            };

        public static readonly string[] PARAM_ECGTYPE_DEPENDENCY = new string[]
            {
            "Type",
            "ImagePath",
            "HasCentralBattery",
            };

        public static readonly string[] PARAM_EMCBAT_DEPENDENCY = new string[]
            {
            "HasCentralBattery",
            };

        /// <summary>
        /// Returned for any unmatched name, so GetAffectedProperties never returns null and callers
        /// can enumerate its result without checking.
        /// </summary>
        public static readonly string[] PARAM_NO_DEPENDENCY = new string[]
            {
            };
        #endregion

        #region Structur definitions that must matc to the ETS
        /// <summary>
        /// Every view starts at offset 0 in one 4-byte block, so writing one view overwrites the
        /// others: Temperature shares bytes 0-1 with R and G, and Scale is the same byte as R, H
        /// and the low byte of X.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct ColorProp
        {
            [FieldOffset(0)]
            public ColorRGBW RGBW;

            [FieldOffset(0)]
            public ColorXY XY;

            [FieldOffset(0)]
            public ColorHSVW HSVW;

            [FieldOffset(0)]
            public ushort Temperature;

            [FieldOffset(0)]
            public byte Scale;
        }

        /// <summary>
        /// Sequential layout puts R, G, B and W at bytes 0 to 3 in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct ColorRGBW
        {
            /// <summary>
            /// 0..255 component
            /// </summary>
            public byte R;

            /// <summary>
            /// 0..255 component
            /// </summary>
            public byte G;
            /// <summary>
            /// 0..255 component
            /// </summary>
            public byte B;
            /// <summary>
            /// 0..255 component
            /// </summary>
            public byte W;
        }

        /// <summary>
        /// X fills bytes 0-1 and Y bytes 2-3, each stored in the machine's byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct ColorXY
        {
            public UInt16 X;

            public UInt16 Y;
        }

        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct ColorHSVW
        {
            /// <summary>
            /// 0..360/0..255 * 360
            /// </summary>
            public byte H;
            /// <summary>
            /// 0..255
            /// </summary>
            public byte S;
            /// <summary>
            /// 0..255
            /// </summary>
            public byte V;
            /// <summary>
            /// 0..255
            /// </summary>
            public byte W;

            /// <summary>
            /// Maps the 0..255 byte H to 0..360 degrees and back, with truncation each way. The
            /// getter gives H=128 as 128/255*360 = 180.7, so 180. The setter clamps values above
            /// 360 to 360, then 180 becomes 180/360*255 = 127.5, so H=127, which reads back as 179.
            /// </summary>
            public UInt16 Hue
            {
                get
                {
                    return (ushort)((H / 255.0f) * 360);
                }
                set
                {
                    if (value > 360)
                    {
                        value = 360;
                    }

                    H = ((byte)((value / 360.0f) * 255.0f));
                }
            }
        }

        /// <summary>
        /// With Pack=1 the offsets are Index 0, ItemIndex 1, InitialVal 2, ColorVal 3-6 and Flags
        /// 7, which fills the 8 bytes exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct SceneItemValue
        {
            /// <summary>
            /// The index of the scene in the scene-table
            /// </summary>
            public byte Index;

            /// <summary>
            /// The index of the item in the scene-item-table
            /// </summary>
            public byte ItemIndex;

            public byte InitialVal;
            public ColorProp ColorVal;
            public byte Flags;
        }

        [StructLayout(LayoutKind.Sequential, Size = 1)]
        public struct SceneAssign
        {
            public byte FadeTime;
        }

        /// <summary>
        /// Cmd is a byte-sized enum, so the three fields take bytes 0, 1 and 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 3)]
        public struct CommandProp
        {
            public DeviceCommand Cmd;
            public byte Param1;
            public byte Param2;
        }

        /// <summary>
        /// Pack=1 gives CmdFunc 0, ColorVal 1-4, Target 5, Index 6 and MembersHi 7, which fills 8
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct CommandExtProp
        {
            public DeviceExtCommand CmdFunc;
            public ColorProp ColorVal;
            public byte Target;
            public byte Index;
            public byte MembersHi;
        }

        /// <summary>
        /// Four single bytes followed by two 16-bit colour temperatures at bytes 4-5 and 6-7.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct GroupStatus
        {
            public byte Mode;
            public byte DimmCurve;
            public byte DaliVal;
            public byte KnxVal;
            public UInt16 MinColorTemp;
            public UInt16 MaxColorTemp;
        }

        /// <summary>
        /// Pack=1 gives ID 0, FuncNumber 1, Value 2-5, FadeTime 6, WeekDays 7, HM 8 and MM 9. Hour,
        /// Minute, Mode and Overwritable are bit fields packed into HM and MM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
        public struct TemplateProp
        {
            public byte ID;
            public byte FuncNumber;
            public ColorProp Value;
            public byte FadeTime;
            public byte WeekDays;
            public byte HM;
            public byte MM;

            /// <summary>
            /// The hour is held in the low 5 bits of HM (0..31); the setter keeps HM's top 3 bits,
            /// which belong to Minute.
            /// </summary>
            public byte Hour
            {
                get
                {
                    return (byte)(HM & 0x1F);
                }
                set
                {
                    HM = (byte)((HM & 0xE0) + (value & 0x1F));
                }
            }

            /// <summary>
            /// A 6-bit minute is split across both bytes: bits 0-2 go to MM bits 0-2, and bits 3-5
            /// go to HM bits 5-7. For 45 (0b101101), MM gets 5 and HM's top bits become 0xA0;
            /// reading back gives 5 + (0xA0 &gt;&gt; 2) = 5 + 40 = 45.
            /// </summary>
            public byte Minute
            {
                get
                {
                    return (byte)((MM & 0x07) + ((HM & 0xE0) >> 2));

                }
                set
                {
                    HM = (byte)((HM & 0x1F) + ((value << 2) & 0xE0));
                    MM = (byte)((MM & 0xE0) + (value & 0x07));
                }
            }

            /// <summary>
            /// Mode is held in MM bits 6-7, so only 0..3 fit, and the setter masks away higher bits
            /// of value.
            /// </summary>
            public byte Mode
            {
                get
                {
                    return (byte)((MM >> 6) & 0x03);
                }
                set
                {
                    MM = (byte)((MM & 0x3F) | ((value & 0x03) << 6));
                }
            }

            /// <summary>
            /// Stored in MM bit 5 (0x20); clearing it with 0xDF leaves Mode and the minute bits
            /// untouched.
            /// </summary>
            public bool Overwritable
            {
                get
                {
                    return (MM & 0x20) != 0;
                }
                set
                {
                    if (value)
                    {
                        MM |= 0x20;
                    }
                    else
                    {
                        MM &= 0xDF;
                    }
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 2)]
        public struct TemplateMembers
        {
            public ushort Members;
        }

        /// <summary>
        /// Pack=1 gives the three address bytes at 0-2, MinValue at 3 and the colour temperatures
        /// at 4-5 and 6-7.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct EcgStaticProp
        {
            /// <summary>
            /// Dali address high byte
            /// </summary>
            public byte LongAdr2;

            /// <summary>
            /// Dali address Mid byte
            /// </summary>
            public byte LongAdr1;

            /// <summary>
            /// Dali address Low byte
            /// </summary>
            public byte LongAdr0;

            /// <summary>
            /// Min Value
            /// </summary>
            public byte MinValue;
            public ushort MinColorTemp;

            public ushort MaxColorTemp;

            /// <summary>
            /// Combines the three address bytes into a 24-bit number, high byte first. Setting
            /// 0x123456 stores LongAdr2=0x12, LongAdr1=0x34 and LongAdr0=0x56, and any bits above
            /// 24 are dropped.
            /// </summary>
            public Int32 LongAdr
            {
                get
                {
                    return LongAdr2 << 16 | LongAdr1 << 8 | LongAdr0 << 0;
                }
                set
                {
                    LongAdr2 = (byte)((value >> 16) & 0xFF);
                    LongAdr1 = (byte)((value >> 8) & 0xFF);
                    LongAdr0 = (byte)(value & 0xFF);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct EcgProp
        {
            public byte EcgType;
            public byte SubType;
            public byte GroupIndex;
            public byte EtsEcgIndex;
        }

        /// <summary>
        /// All five fields are byte-sized (three of them byte enums), so they take bytes 0 to 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 5)]
        public struct EcgStatus
        {
            public EcgModeFlags Mode;
            public EcgAlarmFlags Alarm;
            public byte DaliVal;
            public byte KnxVal;
            public DimmType DimmCurve;
        }

        [StructLayout(LayoutKind.Sequential, Size = 2)]
        public struct CommissionSync
        {
            public byte ShortAdr;
            public byte GroupIdx;
        }
        #endregion

        #region Enum definitions that must matc to the ETS
        /// <summary>
        /// Values count up from 0 except where set explicitly: 9 and 13 are unused, because
        /// SetAllEcg is 10 and SwapEcgs is 14. Inserting a member shifts every implicit value after
        /// it.
        /// </summary>
        public enum DeviceCommand : byte
        {
            None,
            NewInstallation,
            PostInstallation,
            Abort,
            Blink,
            AssignEcgGroup,
            ApplySceneValue,
            TestScene,
            SetGroupValue,
            SetAllEcg = 10,
            SetEcgValue,
            GetGroupValue,
            SwapEcgs = 14,
            StartStopEffect,
            ResetRunHours,
            StartStopBurnIn,
            UpdateEffectTable,
            EasyReplacement,
            ConverterTest,
            ShortDurationTest,
            LongDurationTest,
            BatteryTest,
            PluginSync,
            SceneSync,
            ResetDevice,
            ColorSync,
            RemoveShortAdr,
            ConverterInhibit,
        }

        /// <summary>
        /// ColorTemp through ColorHSVW are 4 to 9, the same numbers EtsColorType uses for the
        /// matching colour types.
        /// </summary>
        public enum DeviceExtCommand : byte
        {
            None,
            SetValue,
            SetMinValue,
            SetMaxValue,
            ColorTemp,
            ColorXY,
            ColorRGBW,
            ColorRGB,
            ColorHSV,
            ColorHSVW
        }

        public enum DimmType : byte
        {
            Normal,
            LED,
            UserDefined,
            DT8
        }

        public enum EasyReplaceResponse : byte
        {
            /// <summary>
            /// Replacement was successful
            /// </summary>
            OK = 0x00,
            /// <summary>
            /// There is not enough (one ECG) failed to replace 
            /// </summary>
            NoEcgFailure = 0x07,
            /// <summary>
            /// There is more than 1 failed ECG - not enough
            /// </summary>
            MultipleEcgFailures = 0x08,
            /// <summary>
            /// There is no new ECG installed
            /// </summary>
            NoNewEcgFound = 0x09,
            /// <summary>
            /// Types of the failed and newly instaled ECG do not match
            /// </summary>
            WrongEcgType = 0x0a,
            /// <summary>
            /// There is too many new ECGs
            /// </summary>
            MultipleNewEcgs = 0x0b
        }

        /// <summary>
        /// Bit flags, so one Mode byte can combine several states, for example Testing | BurnIn =
        /// 0x0C.
        /// </summary>
        [Flags]
        public enum EcgModeFlags : byte
        {
            None = 0x00,
            Permanent = 0x01,
            Panik = 0x02,
            Testing = 0x04,
            BurnIn = 0x08,
            NightMode = 0x10,
            AutoSwitchOff = 0x20,
            StaircaseDisabled = 0x40
        }

        [Flags]
        public enum EcgAlarmFlags : byte
        {
            NoAlarm = 0x00,
            LampError = 0x01,
            EcgError = 0x02,
            ConverterError = 0x04,
            LifeTimeExceeds = 0x08,
            ConverterSwitchOff = 0x80
        }

        /// <summary>
        /// Value_PropertyChanged raises this event but does not use the Boolean that handlers
        /// return.
        /// </summary>
        public delegate Boolean EtsParameterChangedDelegator(object sender, ValueChangedEventArgs e);

        public enum EtsColorType : int
        {
            NoColor = 0,
            ColorTemperature = 4,
            ColorXY = 5,
            ColorRGBW = 6,
            ColorRGB = 7,
            ColorHSV = 8,
            ColorHSVW = 9
        };

        /// <summary>
        /// Numbered differently from EtsColorType and EtsEcgColorType, so a plain cast between them
        /// changes meaning: group ColorXY (4) cast to EtsColorType reads as ColorTemperature.
        /// </summary>
        public enum EtsGroupColorType : int
        {
            NoColor = 0,
            ColorTemperature = 1,
            ColorRGB = 2,
            ColorRGBW = 3,
            ColorXY = 4,
        }

        public enum EtsEcgColorType : int
        {
            NoColor = 0,
            ColorTemperature = 4,
            ColorXY = 5,
            ColorRGBW = 6,
            ColorRGB = 7,
            ColorHSV = 8,
            ColorHSVW = 9
        };
        #endregion
        public ETSParameters()
        {
            mPropertyMap = new Dictionary<string, ParameterInstanceRef>();
        }

        /// <summary>
        /// Keys are lowercased names, so lookups ignore case; the values are the parameters whose
        /// PropertyChanged this instance is subscribed to.
        /// </summary>
        private Dictionary<string, ParameterInstanceRef> mPropertyMap;
        private Dali.Diagnostics.Trace mTrace = new Diagnostics.Trace("DcaApp", "ETSParameters", true);

        public event EtsParameterChangedDelegator OnPropertyChanged;

        /// <summary>
        /// Returns null when the parameter was newly mapped and the existing entry when the name
        /// was already taken; in that case the map is not changed and the new parameter is not
        /// subscribed.
        /// </summary>
        public ParameterInstanceRef Add(string theName, ParameterInstanceRef theParameter)
        {
            ParameterInstanceRef _fnd = null;
            // An explicit name is lowercased. A null or empty name falls back to the name
            // Utils.ExtractParamName gives, which this code uses as it is.
            String _lName = string.IsNullOrEmpty(theName) ? Utils.ExtractParamName(theParameter) : theName.ToLower();

            if (mPropertyMap.ContainsKey(_lName))
            {
                if (mPropertyMap.TryGetValue(_lName, out _fnd))
                {
                    if (!object.ReferenceEquals(_fnd, theParameter))
                    {
                        // Compares the UniqueIds only up to their last '-', so "A-1-2" and "A-1-7"
                        // count as the same parameter and nothing is traced; only a differing
                        // prefix writes the error.
                        if (!theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')).Equals(_fnd.UniqueId.Substring(0, _fnd.UniqueId.LastIndexOf('-'))))
                        {
                            mTrace.WriteLine(string.Format(Localization.XmlLangDictionary.Get("ERR_PARAM_EXISTS", "Internal error: Parameter {0} already exists {1}/{2}."), _lName, _fnd.UniqueId, theParameter.UniqueId));
                        }
                    }
                }
                return _fnd;
            }

            mPropertyMap.Add(_lName, theParameter);
            mTrace.WriteLine(string.Format("Add-ParameterInstanceRef: Parameter {0} mapped to {1}", _lName, theParameter.UniqueId));
            // Removing the handler before adding it leaves at most one subscription from this
            // instance, even when the same object is added under two names, so one change raises
            // one event.
            theParameter.PropertyChanged -= Value_PropertyChanged;
            theParameter.PropertyChanged += Value_PropertyChanged;
            return null;
        }

        /// <summary>
        /// The getter returns null for a null or empty name or an unknown one. The setter goes
        /// through Add, so assigning to a name that already exists keeps the old mapping.
        /// </summary>
        public ParameterInstanceRef this[string theName]
        {
            get
            {
                ParameterInstanceRef _param = null;

                if (!string.IsNullOrEmpty(theName))
                {
                    if (mPropertyMap.TryGetValue(theName.ToLower(), out _param))
                    {
                        return _param;
                    }
                }
                return null;
            }
            set
            {
                Add(theName, value);
            }
        }

        public int Count
        {
            get
            {
                return mPropertyMap.Count;
            }
        }

        /// <summary>
        /// Handlers are detached before the map is emptied, so removed parameters stop raising
        /// OnPropertyChanged.
        /// </summary>
        public void Clear()
        {
            foreach (var item in mPropertyMap.Values)
            {
                item.PropertyChanged -= Value_PropertyChanged;
            }
            mPropertyMap.Clear();
        }

        /// <summary>
        /// Passes a change on only when someone is subscribed. A ParameterInstanceRef sender is
        /// used directly; any other sender is resolved by looking up the lowercased PropertyName,
        /// and the change is dropped if that name is not mapped.
        /// </summary>
        private void Value_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.OnPropertyChanged != null)
            {
                ParameterInstanceRef _param = null;

                if (sender is ParameterInstanceRef)
                {
                    _param = sender as ParameterInstanceRef;
                }
                else if (!mPropertyMap.TryGetValue(e.PropertyName.ToLower(), out _param))
                {
                    return;
                }

                if (_param != null)
                {
                    // The event's sender is this collection, not the parameter; the parameter
                    // travels inside ValueChangedEventArgs.
                    this.OnPropertyChanged(this, new ValueChangedEventArgs(_param));
                }
            }
        }


        /// <summary>
        /// Checks the argument against each NORM_PARAM_ name in turn with exact, case-sensitive
        /// equality. For example, "colourx_input" gives {"InitColor"}, while "groupassign", an
        /// uppercase spelling or null gives the empty array.
        /// </summary>
        public static IEnumerable<string> GetAffectedProperties(string theParameterName)
        {
            if (theParameterName == NORM_PARAM_NAME)
            {
                return PARAM_NAME_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_DESCRIPTION)
            {
                return PARAM_DESCRIPTION_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_CCT)
            {
                return PARAM_CCT_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORX)
            {
                return PARAM_COLORX_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORY)
            {
                return PARAM_COLORY_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORRGB)
            {
                return PARAM_COLORRGB_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORWHITE)
            {
                return PARAM_COLORWHITE_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORT)
            {
                return PARAM_COLORT_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORHUE)
            {
                return PARAM_COLORHUE_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_RGBINTYP)
            {
                return PARAM_RGBINTYP_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_RGBWINTYP)
            {
                return PARAM_RGBWINTYP_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_ECGTYPE)
            {
                return PARAM_ECGTYPE_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_EMCBAT)
            {
                return PARAM_EMCBAT_DEPENDENCY;
            }

            return PARAM_NO_DEPENDENCY;
        }
    }
}
