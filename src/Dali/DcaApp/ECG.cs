/*
 * Represents one lamp's control gear entry from the ETS project and keeps it in step with a
 * physical DALI device (DevECG) and a DALI Group. ETS parameters come in through AddParameter and
 * parameter change notifications, and they decide the lamp type, the description, the colour mode
 * and the initial colour. The DeviceEcg and Group setters keep both sides cross-linked, write the
 * group-assign parameter and raise OnMappingChanged or OnGroupChanged. StateFlag records how far
 * commissioning has got. ToXml and InitWithXml store and restore these links, and both load paths
 * call Init before they read any attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;
using WpfColorPicker.Base;
using Dali.Diagnostics;

namespace Dali.DcaApp
{
    /// <summary>
    /// This class implements an ECG of the project.
    /// </summary>
    ///
    public class ECG : ControllerItem, IEtsItem, IColorItem
    {
        /// <summary>
        /// Bit flags that can be combined. For example, GroupChanged | TypeChanged gives 0x05, and
        /// NoError (0) means no bit is set.
        /// </summary>
        [Flags]
        public enum ValidationResult : int
        {
            NoError = 0x00,
            GroupChanged = 0x01,
            RefChanged = 0x02,
            TypeChanged = 0x04,
            SDTChanged = 0x08,
        }

        /// <summary>
        /// Commissioning state stored in StateFlag. The Description attribute holds the short
        /// display text for each state, and both NotPresent and NotAssigned show as "-".
        /// </summary>
        public enum CommissioningFlag : int
        {
            [System.ComponentModel.Description("-")]
            NotPresent      = 0,
            [System.ComponentModel.Description("-")]
            NotAssigned     = 1,
            [System.ComponentModel.Description("Plan(E)")]
            PlanUnassign    = 2,
            [System.ComponentModel.Description("Plan")]
            PlanAssign      = 3,
            [System.ComponentModel.Description("OK")]
            Assigned        = 4
        }

        /// <summary>
        /// OnGroupChanged is raised by the Group setter and by UnlinkGroup. OnMappingChanged is
        /// raised by the DeviceEcg setter each time the linked device actually changes.
        /// </summary>
        public delegate void PropertyChangedEventHandler(object sender, EventArgs e);
        public event PropertyChangedEventHandler OnGroupChanged;
        public event PropertyChangedEventHandler OnMappingChanged;

        // - - - - - - - -  P R I V A T E  - - - - - - - -

        // This is the corresponding device.
        private DevECG mDeviceEcg;
        // A group is a subset of the devices.
        private Group mGroup;

        // This value is set during parsing of the project.
        private int mGroupIndex;
        /// <summary>
        /// Holds DevECG.UNASSIGNED_ADDR while no device is linked. Otherwise it holds the linked
        /// device's Index, because the ShortAddress setter forces any out-of-range value to
        /// UNASSIGNED_ADDR.
        /// </summary>
        private int mShortAddress;
        private CommissioningFlag mFlags;
        private ETSParameters.EtsColorType mEtsColorSetting;
        private Trace mTrace;
        /// <summary>
        /// When true, EtsParameters_OnPropertyChanged ignores every parameter change, including the
        /// check that updates EtsColorSetting.
        /// </summary>
        private bool mIgnoreParameterChanging;

        // - - - - - - - -  P U B L I C  - - - - - - - -

        public ECG(int index):base(index)
        {
            // Set before Init runs. Init calls UnlinkGroup, which with no group only notifies when
            // mGroupIndex differs from GROUP_MISSING, so this order keeps that extra notification
            // from firing during construction.
            mGroupIndex = Group.GROUP_MISSING;
            mIgnoreParameterChanging = false;
            Init();
        }

        public virtual int CentralBattery {get; set;}
        /// <summary>
        /// Returns the linked device's Index as text, or an empty string when no device is linked.
        /// It does not use the ShortAddress field.
        /// </summary>
        public virtual string Commissioning
        {
            get
            {
                if (DeviceEcg == null) return string.Empty;
                return DeviceEcg.Index.ToString();
            }
        }

        public ColorValueType DefaultColorType
        {
            get
            {
                // The result depends on three conditions. If the CCT parameter is missing or
                // inactive, or the lamp type is not Coloured, the result is None. Otherwise the
                // parameter value picks the colour mode.
                ParameterInstanceRef lParameter = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                if (lParameter != null && lParameter.IsActive && Type == (int)DevECG.LampType.Coloured)
                {
                    // An unrecognised value falls into the default branch. For example, a value
                    // above ColorHSVW returns NoColor, not None, so callers can tell a coloured
                    // lamp without a colour mode apart from a lamp that is not coloured.
                    switch (Convert.ToUInt32(lParameter.Value))
                    {
                        case (uint)ETSParameters.EtsColorType.ColorTemperature: return ColorValueType.ColorTemperature;
                        case (uint)ETSParameters.EtsColorType.ColorXY: return ColorValueType.ColorXY;
                        case (uint)ETSParameters.EtsColorType.ColorRGBW: return ColorValueType.ColorRGBW;
                        case (uint)ETSParameters.EtsColorType.ColorRGB: return ColorValueType.ColorRGB;
                        case (uint)ETSParameters.EtsColorType.ColorHSV: return ColorValueType.ColorHSV;
                        case (uint)ETSParameters.EtsColorType.ColorHSVW: return ColorValueType.ColorHSVW;
                        case (uint)ETSParameters.EtsColorType.NoColor:
                        default:
                            return ColorValueType.NoColor;
                    }
                }
                else
                {
                    return ColorValueType.None;
                }
            }
        }

        public ETSParameters.EtsColorType EtsColorSetting
        {
            get
            {
                return mEtsColorSetting;
            }
            private set
            {
                // Values greater than ColorHSVW are silently ignored and leave the old setting in
                // place. Because DefaultColorType reads the same parameter, both property names
                // are notified together.
                if (value != mEtsColorSetting && value <= ETSParameters.EtsColorType.ColorHSVW)
                {
                    mEtsColorSetting = value;
                    NotifyPropertyChanged("EtsColorSetting");
                    NotifyPropertyChanged("DefaultColorType");
                }
            }
        }

        public ColorValue InitColor
        {
            get
            {
                System.Windows.Media.Color lColor;
                // The colour value is created with DefaultColorType, and the switch below fills in
                // only the component that matches that type. For None and NoColor no parameters
                // are read.
                ColorValue lValue = new ColorValue(DefaultColorType, DefaultColorType);
                try
                {
                    switch (lValue.CurrentType)
                    {
                        case ColorValueType.ColorXY:
                        {
                            float x = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORX].Value);
                            float y = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORY].Value);
                            // Only X and Y2 come from the ETS parameters. Y1 is always fixed at
                            // 1.0f.
                            lValue.XY = new ColorSpaces.YXY { X = x, Y2 = y, Y1 = 1.0f };
                            break;
                        }
                        case ColorValueType.ColorTemperature:
                        {
                            lValue.Temperature = Convert.ToUInt16(ETSParameter[ETSParameters.NORM_PARAM_COLORT].Value);
                            break;
                        }
                        case ColorValueType.ColorRGB:
                        {
                            // The RGB parameter value is passed to WpfUtils.FromGdiColor for
                            // conversion. The RGBW branch below reuses the same conversion and
                            // then adds a white byte from its own parameter.
                            lValue.Color = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value);
                            break;
                        }
                        case ColorValueType.ColorRGBW:
                        {
                            lColor = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value);
                            lValue.RGBW = new ColorSpaces.RGBW { R = lColor.R, G = lColor.G, B = lColor.B, W = Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value) };
                            break;
                        }
                        case ColorValueType.ColorHSV:
                        {
                            // The HSV branches read the hue parameter as a colour and convert it
                            // with ColorToHSB. HSVW passes the white parameter as a byte as well.
                            lColor = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value);
                            lValue.HSV = ColorSpaces.ColorToHSB(lColor);
                            break;
                        }
                        case ColorValueType.ColorHSVW:
                        {
                            lColor = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value);
                            lValue.HSV = ColorSpaces.ColorToHSB(lColor, Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value));
                            break;
                        }
                        default:
                            break;
                    }
                }
                catch { /* Nothing to do. We produce an empty color */ }
                // If any parameter lookup or conversion above throws, the exception is swallowed.
                // The result still carries the selected colour type but has no component set.
                return lValue;
            }
        }


        /// <summary>
        /// The setter of DeviceEcg need to be called every time when an ECG is added/moved.
        /// </summary>
        public DevECG DeviceEcg
        {
            get
            {
                return mDeviceEcg;
            }
            set
            {
                // Has no effect while the object is being disposed, and none when the same device
                // is assigned again. Only the outgoing device has its IsAssigned flag cleared
                // here.
                if(!Disposing && value != mDeviceEcg)
                {
                    if (mDeviceEcg != null)
                    {
                        mDeviceEcg.IsAssigned = false;
                    }
                    mDeviceEcg = value;
                    // With no explicit group, the fallback index depends only on whether a device
                    // is linked: GROUP_SINGLE if one is, GROUP_UNASSIGNED if not. That index is
                    // mirrored into the group-assign ETS parameter when that parameter exists.
                    if (Group == null)
                    {
                        mGroupIndex = (DeviceEcg == null) ? Group.GROUP_UNASSIGNED : Group.GROUP_SINGLE;
                        ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_GROUPASSIGN];
                        if (param != null)
                        {
                            param.Value = mGroupIndex;
                        }
                        NotifyPropertyChanged("GroupNumberText");
                    }

                    if (mDeviceEcg == null) // The ECG is not assigned to any DeviceECG
                    {
                        ShortAddress = DevECG.UNASSIGNED_ADDR;
                        // When the device is removed, an ECG that sat in the SINGLES group is
                        // taken out of it. A single without a device has no meaning.
                        if (Group == Group.SINGLES)
                        {
                            UnlinkGroup();
                        }
                    }
                    else
                    {
                        // Creates the two-way link: this ECG's ShortAddress becomes the device's
                        // Index, and the device's ShortAddress becomes this ECG's Index.
                        // InitWithXml depends on that back-reference to check that a stored link
                        // is still valid.
                        ShortAddress = mDeviceEcg.Index;
                        mDeviceEcg.ShortAddress = Index;
                        mDeviceEcg.GroupIndex = (Group != null) ?
                            Group.Index : Group.GROUP_SINGLE;
                    }
                    NotifyPropertyChanged("DeviceEcg");
                    NotifyPropertyChanged("Commissioning");
                    NotifyPropertyChanged("ImagePath");
                    // Raised after all property notifications, so handlers already see the new
                    // device, short address and group fields.
                    OnMappingChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        public Group Group
        {
            get { return mGroup; }
            set
            {
                // Like DeviceEcg, this setter does nothing while disposing or when the value is
                // unchanged. The group-assign parameter is looked up before mGroup changes, and
                // its value is then written from the new state.
                if(!Disposing && mGroup != value)
                {
                    ParameterInstanceRef lGroupParameter = ETSParameter[ETSParameters.NORM_PARAM_GROUPASSIGN];
                    mGroup = value; // Relation forced by Group
                    if (DeviceEcg != null)
                    {
                        // Assign to DeviceECG only. No relation
                        DeviceEcg.GroupIndex = (mGroup == null) ? Group.GROUP_SINGLE : mGroup.Index;
                    }
                    if (mGroup == null)
                    {
                        if (lGroupParameter != null)
                        {
                            lGroupParameter.Value = (DeviceEcg != null) ? Group.GROUP_SINGLE : Group.GROUP_UNASSIGNED;
                        }
                        // Clearing the group makes StateFlag PlanUnassign when a device is linked,
                        // or NotPresent when none is. The StateFlag setter clears the device only
                        // for NotPresent, and that value is chosen here only when the device is
                        // already null.
                        StateFlag = (DeviceEcg != null) ? CommissioningFlag.PlanUnassign : CommissioningFlag.NotPresent;
                    }
                    else
                    {
                        if (lGroupParameter != null)
                        {
                            lGroupParameter.Value = mGroup.Index;
                        }
                        StateFlag = CommissioningFlag.PlanAssign;
                    }

                    NotifyPropertyChanged("Group");
                    NotifyPropertyChanged("GroupIndex");
                    NotifyPropertyChanged("GroupNumber");
                    NotifyPropertyChanged("GroupNumberText");
                    NotifyPropertyChanged("GroupDescription");
                    NotifyPropertyChanged("HasGroup");
                    NotifyPropertyChanged("ImagePath");
                    // Raised after the group-related properties have been notified, matching the
                    // order used in UnlinkGroup.
                    OnGroupChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        public int GroupNumber
        {
            get
            {
                // Only numbers up to GROUP_SINGLE are exposed. Any larger group Number, or no
                // group at all, gives GROUP_MISSING.
                if(mGroup != null && mGroup.Number <= Group.GROUP_SINGLE)
                {
                    return mGroup.Number;
                }
                return Group.GROUP_MISSING;
            }
        }

        public string GroupNumberText
        {
            get
            {
                // "S" appears either when a device is linked but there is no group, or when the
                // group's Index equals GROUP_SINGLE. Indices above GROUP_SINGLE give an empty
                // string.
                if (mGroup == null)
                {
                    if (mDeviceEcg != null) return "S"; // S like Single. Is not stored!
                    return string.Empty;
                }
                else if (mGroup.Index <= Group.GROUP_SINGLE)
                {
                    return (mGroup.Index == Group.GROUP_SINGLE) ? "S" : mGroup.Number.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public virtual int GroupIndex
        {
            get
            {
                // Resolved in order of priority. The explicit group's Index comes first, then the
                // linked device's GroupIndex, and last the stored mGroupIndex, which is used only
                // when neither a group nor a device is present.
                if(mGroup == null)
                {
                    if(DeviceEcg == null)
                    {
                        return mGroupIndex;
                    }
                    else
                    {
                        return DeviceEcg.GroupIndex;
                    }
                }
                return mGroup.Index;
            }
        }
        public virtual string GroupDescription
        {
            get
            {
                // HasGroup is false for the special groups whose Index is at or above
                // MAX_GROUP_COUNT, so the description is empty for them as well as when there is
                // no group.
                if (!HasGroup) return string.Empty;
                return Group.Description;
            }
        }

        public bool HasCentralBattery
        {
            get
            {
                ParameterInstanceRef lParameter = ETSParameter[ETSParameters.NORM_PARAM_EMCBAT];
                // True only when the emergency central battery parameter exists, is active and
                // converts to a nonzero byte.
                return lParameter != null && lParameter.IsActive && Convert.ToByte(lParameter.Value) != 0;
            }
        }

        public bool HasGroup
        {
            get
            {
                // A group object alone is not enough. Its Index must also be below
                // MAX_GROUP_COUNT, which excludes the special indices such as the SINGLES group.
                return mGroup != null && mGroup.Index < Group.MAX_GROUP_COUNT;
            }
        }

        /// <summary>
        /// set to true always when emergency lamp
        /// </summary>
        public bool IsEmergencyLamp
        {
            get
            {
                // Only the low four bits of Type are compared. For example, Type 0x13 and Type
                // 0x03 both count as emergency when Emergency's value is 3.
                return ((Type & 0x0F) == (int)DevECG.LampType.Emergency);
            }
        }

        public bool IsAssigned
        {
            get
            {
                return DeviceEcg != null;
            }
        }

        public bool IsColorLed
        {
            get
            {
                return (Type == (int)DevECG.LampType.Coloured);
            }
        }

        /// <summary>
        /// Path of the light image
        /// </summary>
        public string ImagePath
        {
            get
            {
                // A lamp in a real group (Index below GROUP_SINGLE) shows the group's image.
                // Singles and ungrouped lamps fall through to a per-type image.
                if (Group != null && Group.Index < Group.GROUP_SINGLE)
                {
                    return Group.ImagePath;
                }
                int lResKey = Type;
                string lResName = IMAGE_RESOURCE_PATH + "/png/"; 
                if(lResKey >= 0)
                {
                    // A Type of -1 (unknown) returns an empty path. Otherwise only the low nibble
                    // picks the file, so Type 0x25 becomes "ltyp-5.png", unless one of the two
                    // special cases below replaces the key.
                    lResKey &= 0x0F; //don't need other data
                    if (IsEmergencyLamp)
                    {
                        if(Type == (int)DevECG.LampType.NotSwitchableEmergency)
                        {
                            lResKey = 81; // exception  0x51 = 81
                        }
                    }
                    else if(IsColorLed && DefaultColorType == ColorValueType.ColorTemperature)
                    {
                        lResKey = 28; // exception  0x1C = 28
                    }
                    lResName += "ltyp-" + lResKey + ".png";
                    return lResName;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public CommissioningFlag StateFlag
        {
            get
            {
                return mFlags;
            }
            set
            {
                if (mFlags != value)
                {
                    mFlags = value;
                    // Setting NotPresent while a device is linked goes through the DeviceEcg
                    // setter. That clears the device's IsAssigned flag, resets ShortAddress and
                    // raises OnMappingChanged.
                    if (mFlags == CommissioningFlag.NotPresent && DeviceEcg != null)
                    {
                        DeviceEcg = null;
                        NotifyPropertyChanged("DeviceEcg");
                    }
                    NotifyPropertyChanged("StateFlag");
                }
            }
        }

        /// <summary>
        /// ECG short address
        /// </summary>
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
                    // Any value outside 0 to MAX_ECG_COUNT - 1 is stored as UNASSIGNED_ADDR. For
                    // example, -5 ends up as UNASSIGNED_ADDR and both ShortAddress and
                    // Commissioning are notified.
                    if (value >= 0 && value < DevECG.MAX_ECG_COUNT)
                    {
                        mShortAddress = value;
                    }
                    else
                    {
                        mShortAddress = DevECG.UNASSIGNED_ADDR;
                    }
                    NotifyPropertyChanged("ShortAddress");
                    NotifyPropertyChanged("Commissioning");
                }
            }
        }

        public int Type
        {
            get
            {
                // The ECG type parameter takes priority. Without it, the linked device's Type is
                // used, and with neither the result is -1. ImagePath and MatchType both treat -1
                // as unknown.
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_ECGTYPE];
                if(param != null)
                {
                    return Convert.ToInt32(param.Value);
                }
                if (DeviceEcg != null)
                {
                    return DeviceEcg.Type;
                }
                return -1;
            }
            set
            {
                // Writes only when the ECG type parameter exists and differs from the new value.
                // Without that parameter the value is dropped, even though the getter may still
                // report the device's type.
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_ECGTYPE];
                if(param != null && Convert.ToInt32(param.Value) != value)
                {
                    param.Value = value;
                    NotifyPropertyChanged("Type");
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }

        public Trace Trace
        {
            get
            {
                // Created lazily on first access and reused afterwards. The category name comes
                // from the runtime type, so subclasses trace under their own name.
                if (mTrace == null) mTrace = new Trace("DALI", this.GetType().Name, true);
                return mTrace;
            }
        }

        //- - - - - - - public functions  - - - - - - - -

        public void Init()
        {
            // Resets the fields directly instead of going through the setters. No device has its
            // IsAssigned flag cleared and OnMappingChanged is not raised. Group membership is then
            // dropped through UnlinkGroup.
            mDeviceEcg = null; // no DevECG assigned
            mShortAddress = DevECG.UNASSIGNED_ADDR;
            mFlags = CommissioningFlag.NotPresent;
            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("Value");
            UnlinkGroup(); // all related things will notify
            NotifyPropertyChanged("GroupIndex");
            NotifyPropertyChanged("GroupNumber");
            NotifyPropertyChanged("GroupNumberText");
            NotifyPropertyChanged("GroupDescription");
            NotifyPropertyChanged("HasGroup");
        }

        /// <summary>
        /// The synchronization algorithm doesn't change the static group assignment. 
        /// </summary>
        /// <returns>Self reference</returns>
        public ECG InitSync()
        {
            // do not change grouping here!
            mShortAddress = DevECG.UNASSIGNED_ADDR;
            // The flag is computed from the previous device before mDeviceEcg is cleared on the
            // next line. A lamp that had a device becomes NotAssigned, and one that had none stays
            // NotPresent. Swapping the two lines would always give NotPresent.
            mFlags = (mDeviceEcg == null) ? CommissioningFlag.NotPresent : CommissioningFlag.NotAssigned;
            mDeviceEcg = null;
            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Value");
            return this;
        }

        /// <summary>
        /// Add a parameter to the ECG and save the description name
        /// </summary>
        /// <param name="theName">Name of parameter</param>
        /// <param name="theParameter">Parameter value</param>
        /// <returns>Always null</returns>
        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter)
        {
            if(theParameter != null)
            {
                // The parameter is stored under its name first, and only then checked for side
                // effects. An empty or null name still goes into the parameter collection.
                ETSParameter.Add(theName, theParameter);
                if(!string.IsNullOrEmpty(theName))
                {
                    // Only an active description parameter with a non-null value updates
                    // Description. The value is read with an 'as string' cast, so a non-string
                    // value sets Description to null.
                    if (theParameter.IsActive && theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                    {
                        // string value because type string
                        if (theParameter.Value != null)
                        {
                            Description = theParameter.Value as string;
                        }
                    }
                    // The CCT parameter sets EtsColorSetting whether it is active or not. An
                    // inactive parameter maps to NoColor, and the same mapping is used for later
                    // changes in EtsParameters_OnPropertyChanged.
                    if (theName.Equals(ETSParameters.NORM_PARAM_CCT))
                    {
                        EtsColorSetting = theParameter.IsActive ? (ETSParameters.EtsColorType)Convert.ToInt32(theParameter.Value) : ETSParameters.EtsColorType.NoColor;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Prepared to make something at first user access
        /// </summary>
        public void InitProperties()
        {
        }

        /// <summary>
        /// Check the DALI type between ETS and DALI system
        /// </summary>
        /// <param name="theDeviceEcg">ECG to check the type</param>
        /// <returns>true is ECG and DevECG matching</returns>
        public bool MatchType(DevECG theDeviceEcg)
        {
            // An unknown type (-1) matches any device. Otherwise the emergency flags must agree.
            // The device's full Type is compared with Emergency, while this ECG uses the masked
            // IsEmergencyLamp test.
            return ((Type == -1) || (theDeviceEcg.Type == (int)DevECG.LampType.Emergency && IsEmergencyLamp) || (theDeviceEcg.Type != (int)DevECG.LampType.Emergency && !IsEmergencyLamp));
        }

        /// <summary>
        /// Unlink a ECG from a group
        /// </summary>
        public void UnlinkGroup()
        {
            if (mGroup != null)
            {
                // The group is told to remove this ECG before the local reference is cleared. Both
                // the group's membership and this field are cleared in this call.
                mGroup.RemoveECG(this);
                mGroup = null;
                mGroupIndex = Group.GROUP_MISSING;
                NotifyPropertyChanged("Group");
                NotifyPropertyChanged("GroupIndex");
                NotifyPropertyChanged("GroupNumber");
                NotifyPropertyChanged("GroupNumberText");
                NotifyPropertyChanged("HasGroup");
                OnGroupChanged?.Invoke(this, new EventArgs());
            }
            else if (mGroupIndex != Group.GROUP_MISSING)
            {
                mGroupIndex = Group.GROUP_MISSING;
                NotifyPropertyChanged("GroupIndex");
            }
            // A linked device always ends up as a single, both on the device side and in the local
            // fallback index. So GroupIndex reads GROUP_SINGLE afterwards, through the device.
            if (mDeviceEcg != null)
            {
                mDeviceEcg.GroupIndex = Group.GROUP_SINGLE;
                mGroupIndex = Group.GROUP_SINGLE;
            }
            NotifyPropertyChanged("GroupNumberText");
        }

        /// <summary>
        /// Convert to ETSParameters.CommissionSync
        /// </summary>
        /// <returns></returns>
        public ETSParameters.CommissionSync ToSyncProperty()
        {
            // Both values are cast to byte. A missing group index becomes GROUP_SINGLE when a
            // device is linked and stays GROUP_MISSING otherwise, which matches the fallback used
            // in the DeviceEcg setter.
            return new ETSParameters.CommissionSync()
            {
                ShortAdr = (byte)ShortAddress,
                GroupIdx = (byte)((GroupIndex == Group.GROUP_MISSING) ? (IsAssigned ? Group.GROUP_SINGLE : Group.GROUP_MISSING) : GroupIndex)
            };
        }

        //- - - - - - - - - - - - - - - - - - - - - - - - - - - - i x m l
        //- - - - - - - - - - - - - - - - - - - - - - - - - - - - e t s

        /// <summary>
        /// Create Xml element containing device specific data
        /// </summary>
        /// <param name="theDevice">Device</param>
        /// <param name="doc">XML document</param>
        /// <returns>XML element containing device specific data</returns>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The base element is extended with five attributes. InitWithXml reads back
            // groupindex, short-address, flags and type, while description is read only by
            // InitWithOldXml.
            XmlElement e = base.ToXml(theDevice, doc);
            XmlAttribute att = doc.CreateAttribute("groupindex");
            att.Value = GroupIndex.ToString();
            e.Attributes.Append(att);
            att = doc.CreateAttribute("short-address");
            att.Value = ShortAddress.ToString();
            e.Attributes.Append(att);
            att = doc.CreateAttribute("flags");
            // Flags are written as their integer value, for example "4" for Assigned.
            // Enum.TryParse in InitWithXml accepts that numeric form.
            att.Value = ((int)StateFlag).ToString();
            e.Attributes.Append(att);
            att = doc.CreateAttribute("type");
            att.Value = Type.ToString();
            e.Attributes.Append(att);
            att = doc.CreateAttribute("description");
            att.Value = Description;
            e.Attributes.Append(att);
            return e;
        }

        /// <summary>
        /// Init device specific members, using infos from the XML element
        /// </summary>
        /// <param name="theDevice">Device</param>
        /// <param name="element">XML element containing descriptioninfos</param>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Init runs before the base class reads the element, so all links and flags start from
            // a known empty state before the attributes are applied.
            Init();
            base.InitWithXml(theDevice, element);

            XmlAttribute lAttribute = element.Attributes["groupindex"];
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value))
            {
                // The parsed value lands directly in mGroupIndex. An assigned index adds this ECG
                // to the device's matching group, and GROUP_SINGLE adds it to SINGLES. If the text
                // does not parse, the index falls back to GROUP_UNASSIGNED.
                if (int.TryParse(lAttribute.Value, out mGroupIndex))
                {
                    if (Group.IsAssigned(mGroupIndex))
                    {
                        theDevice.Groups[mGroupIndex].AddECG(this);
                    }
                    else if (mGroupIndex == Group.GROUP_SINGLE)
                    {
                        Group.SINGLES.AddECG(this);
                    }
                    else if (Group != null)
                    {
                        UnlinkGroup();
                    }
                }
                else
                {
                    mGroupIndex = Group.GROUP_UNASSIGNED;
                }
            }

            lAttribute = element.Attributes["short-address"];
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value))
            {
                // The parsed address is cast to byte for the validity check and then used as the
                // index into the device's DevECG list.
                int.TryParse(lAttribute.Value, out mShortAddress);
                if (DevECG.IsValid((byte)mShortAddress))
                {
                    DevECG lDevEcg = theDevice.DevECGs[mShortAddress];
                    // The stored link is accepted only if the device still points back at this
                    // ECG. That back-reference is the one the DeviceEcg setter writes.
                    if (lDevEcg.ShortAddress == Index)
                    {
                        // List was refreshed before InitWithXml
                        DeviceEcg = lDevEcg;
                        // Resolves a group mismatch after relinking. A device with GROUP_MISSING
                        // drops the link on both sides, a device with GROUP_UNASSIGNED drops only
                        // this side, and two different assigned groups make the ECG leave its
                        // group, which turns it into a single.
                        if (GroupIndex != lDevEcg.GroupIndex)
                        {
                            if (lDevEcg.GroupIndex == Group.GROUP_MISSING)
                            {
                                ShortAddress = DevECG.UNASSIGNED_ADDR;
                                lDevEcg.ShortAddress = DevECG.UNASSIGNED_ADDR;
                            }
                            else if (lDevEcg.GroupIndex == Group.GROUP_UNASSIGNED)
                            {
                                ShortAddress = DevECG.UNASSIGNED_ADDR;
                            }
                            else if (Group.IsAssigned(GroupIndex) && Group.IsAssigned(lDevEcg.GroupIndex))
                            {
                                UnlinkGroup();
                            }
                        }
                    }
                    else
                    {
                        // DevEcg isn't here. 
                        ShortAddress = DevECG.UNASSIGNED_ADDR;
                    }
                }
            }

            lAttribute = element.Attributes["flags"];
            // A flags value that is present and parses is written straight to the field, without
            // going through the StateFlag setter. So NotPresent does not clear a device linked
            // just above.
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value) &&
                Enum.TryParse(lAttribute.Value, out mFlags))
            {
                NotifyPropertyChanged("StateFlag");
            }
            lAttribute = element.Attributes["type"];
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value))
            {
                // The type is parsed as a byte. A stored -1 (unknown) therefore fails to parse and
                // leaves Type unchanged, and a parsed value is written only if the ECG type
                // parameter exists.
                if (byte.TryParse(lAttribute.Value, out byte lType)) Type = lType;
            }
        }

        /// <summary>
        /// Load old XML structure for compatibility
        /// </summary>
        /// <param name="theDevice">Device</param>
        /// <param name="theElement">XML element</param>
        public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Loads the older layout. ReadXmlAttributes is used instead of base.InitWithXml, and
            // the device link comes from the "deviceecgindex" attribute instead of
            // "short-address". Group handling matches InitWithXml.
            Init();
            ReadXmlAttributes(theDevice, theElement);

            XmlAttribute lAttribute = theElement.Attributes["groupindex"];
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value))
            {
                if (int.TryParse(lAttribute.Value, out mGroupIndex))
                {
                    if (Group.IsAssigned(mGroupIndex))
                    {
                        theDevice.Groups[mGroupIndex].AddECG(this);
                    }
                    else if (mGroupIndex == Group.GROUP_SINGLE)
                    {
                        Group.SINGLES.AddECG(this);
                    }
                    else if (Group != null)
                    {
                        UnlinkGroup();
                    }                    
                }
                else
                {
                    mGroupIndex = Group.GROUP_UNASSIGNED;
                }
            }

            lAttribute = theElement.Attributes["deviceecgindex"];
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value))
            {
                // The linked device also loads its own fields from the same element. The link is
                // made only when the device's LongAddress differs from 0xFFFFFF, and it sets
                // ShortAddress, DeviceEcg and StateFlag Assigned in that order.
                if (int.TryParse(lAttribute.Value, out int lShortAdr) && DevECG.IsValid(lShortAdr))
                {
                    DevECG lDevEcg = theDevice.DevECGs[lShortAdr];
                    lDevEcg.InitWithOldXml(theDevice, theElement);
                    if (lDevEcg.LongAddress != 0xFFFFFF)
                    {
                        ShortAddress = lShortAdr;
                        DeviceEcg = lDevEcg;
                        StateFlag = CommissioningFlag.Assigned;
                    }
                }
                else
                {
                    // If the index is unparsable or invalid, any link is dropped and the state is
                    // NotAssigned. If the attribute is simply absent, only an existing device link
                    // is removed.
                    ShortAddress = DevECG.UNASSIGNED_ADDR;
                    DeviceEcg = null;
                    StateFlag = CommissioningFlag.NotAssigned;
                    // dev ecg isn't here. 
                }
            }
            else if (mDeviceEcg != null)
            {
                DeviceEcg = null;
            }
            // A linked device in the old format supplies the lamp type. That takes effect only if
            // the ECG type parameter exists, because of how the Type setter works.
            if (mDeviceEcg != null)
            {
                Type = mDeviceEcg.Type;
            }

            // A missing or empty description attribute sets Description to an empty string, so a
            // previous value is never kept.
            lAttribute = theElement.Attributes["description"];
            if (lAttribute != null && !string.IsNullOrEmpty(lAttribute.Value))
            {
                Description = lAttribute.Value;
            }
            else
            {
                Description = string.Empty;
            }
        }

        /// <summary>
        /// Frees ressources and references that are no longer needed.
        /// </summary>
        public override void Dispose()
        {
            // Disposing is set first, so the Group and DeviceEcg setters become no-ops from here
            // on. The fields are then cleared directly, without telling the group or the device
            // and without raising events.
            Disposing = true;
            mGroup = null;
            mDeviceEcg = null;
            base.Dispose();
        }

        public override string ToString()
        {
            // Formats as the type name, then the index and GroupIndex in brackets. GroupIndex may
            // come from the group, the device or the stored fallback.
            return GetType().ToString() + " [" + Index.ToString() + " / " + GroupIndex.ToString() + "]";
        }

        // - - - - - - - -  P R I V A T E  - - - - - - - -

        protected override bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            // Only changes that the base class reports as handled are processed. The return value
            // passes that result on, and it is false for every change while
            // mIgnoreParameterChanging is set.
            if (!mIgnoreParameterChanging && base.EtsParameters_OnPropertyChanged(sender, e))
            {
                ParameterInstanceRef lParameter = e.Parameter;
                // The parameter's extracted name decides whether the change is the CCT parameter.
                // An inactive CCT parameter maps to NoColor, as it does in AddParameter.
                if (Utils.ExtractParamName(lParameter).Equals(ETSParameters.NORM_PARAM_CCT))
                {
                    EtsColorSetting = lParameter.IsActive ? (ETSParameters.EtsColorType)Convert.ToInt32(lParameter.Value) : ETSParameters.EtsColorType.NoColor;
                }
                return true;
            }
            return false;
        }
    }
}
