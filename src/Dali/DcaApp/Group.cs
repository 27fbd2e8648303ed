using Dali.Localization;
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WpfColorPicker.Base;
using static WpfColorPicker.Base.ColorSpaces;

namespace Dali.DcaApp
{
    /// <summary>
    /// Class to present logical group elements of DALI system
    /// </summary>
    public class Group : ControllerItem, IColorItem
    {
        /// <summary>
        /// The highest value a group index can get that is not considered as "Assigned"
        /// </summary>
        public static readonly ushort MAX_GROUP_COUNT = 16;
        public static readonly int GROUP_MISSING = 255;
        /// <summary>
        /// Pseudo-index to indicate that a DALI ECG has no assigned group
        /// </summary>
        public static readonly int GROUP_UNASSIGNED = 32;
        /// <summary>
        /// Pseudo-index to indicate an DALI ECG created by DCA to handle single ECGs
        /// </summary>
        public static readonly int GROUP_SINGLE = 16;
        public static readonly Group UNASSIGNED = new Group(GROUP_UNASSIGNED, XmlLangDictionary.Get("TREEVIEW_NOTASSIGNED", "Not assigned ECGs"));
        public static readonly Group SINGLES = new Group(GROUP_SINGLE, XmlLangDictionary.Get("TREEVIEW_NO_GROUPASSIGN", "Single ECG"));
        /// <summary>
        /// List of dimming methods that are known to the DALI standard in order they are expected in Dim Type 8 Parameter
        /// </summary>
        public enum DimmType : byte { Normal = 0, LED = 1, UserDefined = 2, DT8 = 3 };
        /// <summary>
        /// List of different mode values that can be found in the groups mode parameter, they may also appear in the status message
        /// </summary>
        [Flags]
        public enum GroupMode : byte
        {
            Permanent = 0x01, Panik = 0x02, Reserved1 = 0x04, Reserved2 = 0x08,
            NightMode = 0x10, AutoSwitchOff = 0x20, Reserved3 = 0x40, LifeTimeExceeded = 0x80
        }

        private Group() : base(GROUP_SINGLE)
        {
        }

        /// <summary>
        /// Constructs an instance of a group item for DCA
        /// </summary>
        /// <param name="index">the value of the group index to set</param>
        public Group(int index) : base(index)
        {
            if(!IsValid((byte)index))
            {
                throw new Exception("Illegal group index.");
            }
            mLifeTimeExceeded = false;
            mValue = 0;
            mLampCount = 0;
            mEcgCount = 0;
            mConverterCount = 0;
            mLampFailCount = 0;
            mEcgFailCount = 0;
            mConverterFailCount = 0;
            mFailRate = 0;
            mRunHours = 0;
            mRunSeconds = 0;
            mEtsColorSetting = ETSParameters.EtsColorType.NoColor;
            mIgnoreParameterChanging = false;
        }

        /// <summary>
        /// Constructs an instance of a group item with a given name
        /// </summary>
        /// <param name="theIndex">the value of the group index to set</param>
        /// <param name="theName">the name of the group to set</param>
        public Group(int theIndex, string theName) : this(theIndex)
        {
            Name = theName;
        }

        /// <summary>
        /// Property to access all group members that have been added to this instance in one array
        /// 
        /// conversion on reading, use with caution
        /// Property does not reflect changes to the returned array or it*s elements, the results are diffenrent than the original group values
        /// </summary>
        public ECG[] ECGs
        {
            get
            {
                ECG[] tmp = new ECG[mEcgList.Count];

                for (int i = 0; i < mEcgList.Count; i++)
                {
                    tmp[i] = mEcgList[i];
                }

                return tmp;
            }
       }

        /// <summary>
        /// Allows to access all ECG elements of this group in one ObservableCollection
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ECG> ECGList { get => mEcgList; }

        /// <summary>
        /// Returns the color type according to ets parameters
        /// </summary>
        public ETSParameters.EtsColorType EtsColorSetting
        {
            get => mEtsColorSetting;

            private set
            {
                if(value != mEtsColorSetting)
                {
                    mEtsColorSetting = value;
                    NotifyPropertyChanged("EtsColorSetting");
                    NotifyPropertyChanged("DefaultColorType");
                    NotifyPropertyChanged("InitColor");
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }


        /// <summary>
        /// If the group has any members
        /// </summary>
        public bool HasMembers
        {
            get
            {
                return (mEcgList.Count > 0);
            }
        }

        /// <summary>
        /// Indicates number of added ECGs
        /// </summary>
        public int MembersCount
        {
            get
            {
                return mEcgList.Count;
            }
        }

        /// <summary>
        /// Indicates if group has ecgs wiwth ets color support
        /// </summary>
        public bool HasColorECG
        {
            get
            {
                ParameterInstanceRef p = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                return (p != null) && p.IsActive && ((uint)p.Value != 0);
            }
        }


        /// <summary>
        /// Returns the image path according to the group type
        /// </summary>
        public string ImagePath
        {
            get
            {
                string imageName = "group";
                if (DefaultColorType == WpfColorPicker.Base.ColorValueType.ColorTemperature)
                {
                    imageName = "ltyp-28";
                }
                else if ((DefaultColorType != WpfColorPicker.Base.ColorValueType.None) && (DefaultColorType != WpfColorPicker.Base.ColorValueType.NoColor))
                {
                    imageName = "ltyp-8";
                }
                return String.Format(IMAGE_RESOURCE_PATH + "/png/{0}.png", imageName);
            }
        }

        public WpfColorPicker.Base.ColorValueType DefaultColorType
        {
            get
            {
                ParameterInstanceRef p = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                if ((p == null) || !p.IsActive)
                {
                    return ColorValueType.None;
                }
                switch (Convert.ToUInt32(p.Value))
                {
                    case (uint)ETSParameters.EtsGroupColorType.ColorTemperature:
                        {
                            return ColorValueType.ColorTemperature;
                        }
                    case (uint)ETSParameters.EtsGroupColorType.ColorRGB:
                        {
                            p = ETSParameter[ETSParameters.NORM_PARAM_RGBINTYP];
                            if (p != null && Convert.ToUInt32(p.Value) == 2)
                            {
                                return ColorValueType.ColorHSV;
                            }
                            else
                            {
                                return ColorValueType.ColorRGB;
                            }
                        }
                    case (uint)ETSParameters.EtsGroupColorType.ColorRGBW:
                        {
                            p = ETSParameter[ETSParameters.NORM_PARAM_RGBWINTYP];
                            if (p != null && Convert.ToUInt32(p.Value) == 2)
                            {
                                return ColorValueType.ColorHSVW;
                            }
                            else
                            {
                                return ColorValueType.ColorRGBW;
                            }
                        }
                    case (uint)ETSParameters.EtsGroupColorType.ColorXY:
                        {
                            return ColorValueType.ColorXY;
                        }
                    default:
                        {
                            return ColorValueType.NoColor;
                        }
                }
            }
        }
        public ColorValue InitColor
        {
            get
            {
                System.Windows.Media.Color cval;
                ColorValue clrValue = new ColorValue(DefaultColorType, DefaultColorType);
                float x, y;
                switch (clrValue.CurrentType)
                {
                    case ColorValueType.ColorXY:
                        x = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORX].Value);
                        y = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORY].Value);
                        clrValue.XY = new YXY() { X = x, Y2 = y, Y1 = 1 };
                        break;
                    case ColorValueType.ColorTemperature:
                        clrValue.Temperature = Convert.ToUInt16(ETSParameter[ETSParameters.NORM_PARAM_COLORT].Value);
                        break;
                    case ColorValueType.ColorRGB:
                        clrValue.Color = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value);
                        break;
                    case ColorValueType.ColorRGBW:
                        cval = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value);
                        clrValue.RGBW = new RGBW()
                        {
                            R = cval.R,
                            G = cval.G,
                            B = cval.B,
                            W = Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value)
                        };
                        break;
                    case ColorValueType.ColorHSV:
                        cval = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value);
                        clrValue.HSV = ColorSpaces.ColorToHSB(cval);
                        break;
                    case ColorValueType.ColorHSVW:
                        cval = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value);
                        clrValue.HSV = ColorSpaces.ColorToHSB(cval, Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value));
                        break;
                    default:
                        break;
                }
                return clrValue;
            }
        }

        /// <summary>
        /// Indicates if life time exceeded
        /// </summary>
        public bool LifeTimeExceeded
        {
            get
            {
                return mLifeTimeExceeded;
            }
            set
            {
                if (value != mLifeTimeExceeded)
                {
                    mLifeTimeExceeded = value;
                    NotifyPropertyChanged("LifeTimeExceeded");
                }
            }
        }

        /// <summary>
        /// Indicates the current DALI group value
        /// </summary>
        public byte Value
        {
            get
            {
                return mValue;
            }
            set
            {
                if (value != mValue)
                {
                    mValue = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Indicates number of present ECGs of this group
        /// </summary>
        public byte EcgCount
        {
            get
            {
                return mEcgCount;
            }
            set
            {
                if (value != mEcgCount)
                {
                    mEcgCount = value;
                    NotifyPropertyChanged("EcgCount");
                    NotifyPropertyChanged("EcgInfo");
                }
            }
        }

        /// <summary>
        /// Indicates number of present ECG converters that are installed in the groups ECGs
        /// </summary>
        public byte ConverterCount
        {
            get
            {
                return mConverterCount;
            }
            set
            {
                if (value != mConverterCount)
                {
                    mConverterCount = value;
                    NotifyPropertyChanged("ConverterCount");
                    NotifyPropertyChanged("ConverterInfo");
                }
            }
        }

        /// <summary>
        /// Indicates number of LampFailures that have been signaled by the groups ECGs
        /// </summary>
        public byte LampFailCount
        {
            get
            {
                return mLampFailCount;
            }
            set
            {
                if (value != mLampFailCount)
                {
                    mLampFailCount = value;
                    NotifyPropertyChanged("LampFailCount");
                    NotifyPropertyChanged("LampInfo");
                }
            }
        }

        /// <summary>
        /// Indicates number of ECGs that have signaled ECG failures
        /// </summary>
        public byte EcgFailCount
        {
            get
            {
                return mEcgFailCount;
            }
            set
            {
                if (value != mEcgFailCount)
                {
                    mEcgFailCount = value;
                    NotifyPropertyChanged("EcgFailCount");
                    NotifyPropertyChanged("EcgInfo");
                }
            }
        }

        /// <summary>
        /// Indicates number of ECG converters that have signaled ECG converter failures
        /// </summary>
        public byte ConverterFailCount
        {
            get
            {
                return mConverterFailCount;
            }
            set
            {
                if (value != mConverterFailCount)
                {
                    mConverterFailCount = value;
                    NotifyPropertyChanged("ConverterFailCount");
                    NotifyPropertyChanged("ConverterInfo");
                }
            }
        }

        /// <summary>
        /// Indicates the fail rate in per cent
        /// </summary>
        public byte FailRate
        {
            get
            {
                return mFailRate;
            }
            set
            {
                if (value != mFailRate)
                {
                    mFailRate = value;
                    NotifyPropertyChanged("FailRate");
                }
            }
        }

        /// <summary>
        /// Indicates the estimated operation hours of the group
        /// </summary>
        public string OperationHours
        {
            get
            {
                if (mRunHours >= 1200000 || mRunSeconds >= 3600)
                {
                    return XmlLangDictionary.Get("TEXT_NA", "N/A");
                }
                return string.Format("{0:d}", mRunHours);
            }
        }

        /// <summary>
        /// Returns a string that indicates the LampCount and LampFailureCount
        /// </summary>
        public string LampInfo { get { return String.Format("{0:d} ({1:d})", mLampCount, mLampFailCount); } }

        /// <summary>
        /// Returns a string that indicates the ECGCount and ECGFailureCount
        /// </summary>
        public string EcgInfo { get { return String.Format("{0:d} ({1:d})", mEcgCount, mEcgFailCount); } }

        /// <summary>
        /// Returns a string that indicates the ECGConverterCount and ECGConverterFailureCount
        /// </summary>
        public string ConverterInfo { get { return String.Format("{0:d} ({1:d})", mConverterCount, mConverterFailCount); } }

        /// <summary>
        /// Adds an ECG to this group
        /// 
        /// the ECGs group is updated, and a former group assignment of this ECG will be removed
        /// 
        /// The ECGs of the group are kept sorted by bus address order
        /// </summary>
        /// <param name="ecg"></param>
        public void AddECG(ECG ecg)
        {
            // Do we try to add an ECG that is already member of this group ?
            if ((ecg == null) || (ecg.Group == this))
            {
                return;
            }
            if (ecg.Group != null)
            {
                ecg.UnlinkGroup();
            }
            Utils.SortedInsert(mEcgList, ecg);
            ecg.Group = this;

            if (mEcgList.Count == 1)
            {
                // Group was empty before, to prevent this group to be deleted, as it is not used anymore
                // notify the TreeView Addapter
                NotifyPropertyChanged("HasMembers");
            }
            NotifyPropertyChanged("ECGList");
        }

        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter)
        {
            ParameterInstanceRef result = null;

            if (theParameter != null)
            {
                result = ETSParameter.Add(theName, theParameter);
                if (theParameter.IsActive && !string.IsNullOrEmpty(theName))
                {
                    if ((result == null) || ((result == theParameter)))
                    {
                        if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION) && (theParameter.Value != null))
                        {
                            Description = theParameter.Value as string;
                        }
                    }
                }
            }

            return result;
        }
        
        public void InitProperties()
        {
        }
        /// <summary>
        /// Removes an ECG element from this group
        /// </summary>
        /// <param name="ecg"></param>
        public void RemoveECG(ECG ecg)
        {
            // Do we try to remove an ECG that is not is not member of this group ?
            if ((ecg == null) || (!mEcgList.Contains(ecg)))
            {
                return;
            }
            mEcgList.Remove(ecg);
            ecg.Group = null;

            if (mEcgList.Count == 0)
            {
                // If this group has been emptied notify the TreeView Adapter, in Order to hide it
                NotifyPropertyChanged("HasMembers");
            }
            NotifyPropertyChanged("ECGList");
        }

        /// <summary>
        /// Sets the given values to ths estimated group run hours and seconds
        /// </summary>
        /// <param name="theHours">the given hour value to set</param>
        /// <param name="theSeconds">the given seconds value to set</param>
        public void SetOperationTime(uint theHours, ushort theSeconds)
        {
            if(theHours != mRunHours || theSeconds != mRunSeconds)
            {
                mRunHours = theHours;
                mRunSeconds = theSeconds;
                NotifyPropertyChanged("OperationHours");
            }
        }

        /// <summary>
        /// Checks the given index parameter
        /// </summary>
        /// <param name="theIndex">Index to check </param>
        /// <returns>true if the checked value is a valid group index, otherwise false</returns>
        public static bool IsValid(byte theIndex)
        {
            return (theIndex < MAX_GROUP_COUNT) || (theIndex == GROUP_SINGLE) || (theIndex == GROUP_UNASSIGNED);
        }
        /// <summary>
        /// Checks the given index parameter
        /// </summary>
        /// <param name="theIndex">Index to check </param>
        /// <returns>true if the checked value is a valid group index, otherwise false</returns>
        public static bool IsValid(int theIndex)
        {
            return ((theIndex >= 0) && (theIndex < MAX_GROUP_COUNT)) || (theIndex == GROUP_SINGLE) || (theIndex == GROUP_UNASSIGNED);
        }
        /// <summary>
        /// Function to allow calls that check whether a group index is assigned or not
        /// </summary>
        /// <param name="theIndex">Index to check</param>
        /// <returns>true if the checked value is a valid and assigned group index, otherwise false</returns>
        public static bool IsAssigned(int theIndex)
        {
            return (theIndex >= 0) && (theIndex < MAX_GROUP_COUNT);         // Otherwise we would have used IsValid instead
        }
        /// <summary>
        /// Function to allow calls that check whether a group index is assigned or not
        /// </summary>
        /// <param name="theIndex">Index to check</param>
        /// <returns>true if the checked value is GROUP_UNASSIGNED = 32 or GROUP_SINGLE = 16, otherwise false</returns>
        public static bool IsUnassigned(int theIndex)
        {
            return (theIndex == GROUP_UNASSIGNED) || (theIndex == GROUP_SINGLE);     // Otherwise we would have used IsValid instead
        }
        /// <summary>
        /// Checks a parameter to be a valid index and determines a return value
        /// </summary>
        /// <param name="theIndex">index to check</param>
        /// <returns>index, if the given parameter is valid, otherwise GROUP_MISSING</returns>
        public static int ToIndex(byte theIndex)
        {
            return (IsValid(theIndex)) ? theIndex : GROUP_MISSING;
        }

        internal void Init()
        {
            mEcgList.Clear();
            mConverterCount = 0;
            mConverterFailCount = 0;
            mEcgCount = 0;
            mEcgFailCount = 0;
            Value = 0;
            NotifyPropertyChanged("ConverterCount");
            NotifyPropertyChanged("ConverterFailCount");
            NotifyPropertyChanged("EcgCount");
            NotifyPropertyChanged("EcgFailCount");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("FailRate");
        }

        private ObservableCollection<ECG> mEcgList = new AsyncObservableCollection<ECG>();

        private bool mLifeTimeExceeded;
        private byte mValue;
        private byte mLampCount;
        private byte mEcgCount;
        private byte mConverterCount;
        private byte mLampFailCount;
        private byte mEcgFailCount;
        private byte mConverterFailCount;
        private byte mFailRate;
        private uint mRunHours;
        private ushort mRunSeconds;

        private ETSParameters.EtsColorType mEtsColorSetting;

        private bool mIgnoreParameterChanging;

    }
}
