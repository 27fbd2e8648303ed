/*
 * Models one entry of a lighting scene: a Group or ECG from the device, a percentage level, a
 * colour and setting flags, plus the enums and colour interfaces those entries use. A SceneItem
 * keeps a single ColorValue instance for its whole life; assigning an item copies the item's
 * initial colour into it. It also subscribes to the item's PropertyChanged to keep colour type,
 * colour and name in step. ToProperty and ToPropertyBytes build the ETS SceneItemValue record, and
 * ToXml and InitWithXml write and read an XML element. InitWithXml resolves the item against the
 * DeviceWrapper's Groups and ECGs before it applies level, flags and colour.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Dali.DcaApp.Converters;
using Dali.DcaApp.Scenes;
using WpfColorPicker.Base;

namespace Dali.DcaApp.Scenes
{
    /// <summary>
    /// Bit flags stored as a byte in SceneItemValue.Flags and as an integer in the XML "setting"
    /// attribute; both bits can be set together (value 3).
    /// </summary>
    public enum SettingFlags
    {
        None = 0x00,
        KeepColor = 0x01,
        KeepValue = 0x02
    }
    /// <summary>
    /// Scene level in percent; each member's number is the percentage itself, in steps of 1 up to
    /// 10 and steps of 5 from 10 to 100, and Value scales it to the 0..255 byte range.
    /// </summary>
    [EnumUnit("%")]
    [TypeConverter(typeof(EnumUnitTypeConverter))]
    public enum ItemValueEnum
    {
        [Description("0%")]
        Percent0 = 0,

        [Description("1%")]
        Percent1 = 1,

        [Description("2%")]
        Percent2 = 2,

        [Description("3%")]
        Percent3 = 3,

        [Description("4%")]
        Percent4 = 4,

        [Description("5%")]
        Percent5 = 5,

        [Description("6%")]
        Percent6 = 6,

        [Description("7%")]
        Percent7 = 7,

        [Description("8%")]
        Percent8 = 8,

        [Description("9%")]
        Percent9 = 9,

        [Description("10%")]
        Percent10 = 10,

        [Description("15%")]
        Percent15 = 15,

        [Description("20%")]
        Percent20 = 20,

        [Description("25%")]
        Percent25 = 25,

        [Description("30%")]
        Percent30 = 30,

        [Description("35%")]
        Percent35 = 35,

        [Description("40%")]
        Percent40 = 40,

        [Description("45%")]
        Percent45 = 45,

        [Description("50%")]
        Percent50 = 50,

        [Description("55%")]
        Percent55 = 55,

        [Description("60%")]
        Percent60 = 60,

        [Description("65%")]
        Percent65 = 65,

        [Description("70%")]
        Percent70 = 70,

        [Description("75%")]
        Percent75 = 75,

        [Description("80%")]
        Percent80 = 80,

        [Description("85%")]
        Percent85 = 85,

        [Description("90%")]
        Percent90 = 90,

        [Description("95%")]
        Percent95 = 95,

        [Description("100%")]
        Percent100 = 100,
    }
    /// <summary>
    /// Durations whose numeric value equals the number of seconds: 0, each second from 5 to 10,
    /// then steps of 10 up to 200.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum TimeSpanEnum
    {
        [Description("0s")]
        TimeSpan0 = 0,

        [Description("5s")]
        TimeSpan5 = 5,

        [Description("6s")]
        TimeSpan6 = 6,

        [Description("7s")]
        TimeSpan7 = 7,

        [Description("8s")]
        TimeSpan8 = 8,

        [Description("9s")]
        TimeSpan9 = 9,

        [Description("10s")]
        TimeSpan10 = 10,

        [Description("20s")]
        TimeSpan20 = 20,

        [Description("30s")]
        TimeSpan30 = 30,

        [Description("40s")]
        TimeSpan40 = 40,

        [Description("50s")]
        TimeSpan50 = 50,

        [Description("60s")]
        TimeSpan60 = 60,

        [Description("70s")]
        TimeSpan70 = 70,

        [Description("80s")]
        TimeSpan80 = 80,

        [Description("90s")]
        TimeSpan90 = 90,

        [Description("100s")]
        TimeSpan100 = 100,

        [Description("110s")]
        TimeSpan110 = 110,

        [Description("120s")]
        TimeSpan120 = 120,

        [Description("130s")]
        TimeSpan130 = 130,

        [Description("140s")]
        TimeSpan140 = 140,

        [Description("150s")]
        TimeSpan150 = 150,

        [Description("160s")]
        TimeSpan160 = 160,

        [Description("170s")]
        TimeSpan170 = 170,

        [Description("180s")]
        TimeSpan180 = 180,

        [Description("190s")]
        TimeSpan190 = 190,

        [Description("200s")]
        TimeSpan200 = 200,
    }
}
namespace Dali.DcaApp
{
    /// <summary>
    /// Items with a default colour type and an initial colour; SceneItem reads both when the item's
    /// colour settings change or when no colour type is stored in XML.
    /// </summary>
    interface IColorItem
    {
        ColorValueType DefaultColorType { get; }
        ColorValue InitColor { get; }
    }
    /// <summary>
    /// Colour surface for view models; SceneItem reports a single supported type, which is its
    /// current one.
    /// </summary>
    public interface IColorControl
    {
        bool IsColorItem { get; }
        ColorValueType SupportedColorTypes { get; }
        bool SupportsMultipleColorTypes { get; }
        ColorValue ColorValue { get; set; }
    }
}

namespace Dali.DcaApp.Scenes
{
    using Knx.Ets.Sdk.Project;

    public class SceneItem : ViewModelBase, IColorControl, IPersistent
    {
        /// <summary>
        /// Group or ECG this entry controls; null until assigned, and while it is set this object
        /// is subscribed to its PropertyChanged.
        /// </summary>
        private ControllerItem mItem;
        /// <summary>
        /// Scene level in percent, also exposed as IntegerValue and scaled to a byte as Value.
        /// </summary>
        private ItemValueEnum mInitialValue;
        /// <summary>
        /// Created once in the constructor and never replaced; every setter copies into it, so
        /// bindings holding the instance see later changes.
        /// </summary>
        private ColorValue mColoredValue;
        private SettingFlags mSettingFlag;

        public SceneItem() : base()
        {
            mColoredValue = new ColorValue();
        }

        public ControllerItem Item
        {
            get { return mItem; }
            set
            {
                if (mItem != value)
                {
                    // Detach from the previous item before switching, otherwise its changes would
                    // still reach this entry.
                    if (mItem != null)
                    {
                        mItem.PropertyChanged -= new PropertyChangedEventHandler(ItemPropertyChanged);
                    }
                    mItem = value;
                    if (mItem != null)
                    {
                        // For a colour item the item's InitColor is copied into the existing
                        // colour object; for any other item the type becomes None, which ToXml
                        // treats as nothing to save; assigning null skips both and keeps the last
                        // colour.
                        if (IsColorItem)
                        {
                            if (mItem is Group)
                                (mItem as Group).InitColor.CopyTo(mColoredValue);
                            else if (mItem is ECG)
                                (mItem as ECG).InitColor.CopyTo(mColoredValue);
                            NotifyPropertyChanged("ColorValue");
                        }
                        else
                            mColoredValue.CurrentType = ColorValueType.None;
                        mItem.PropertyChanged += new PropertyChangedEventHandler(ItemPropertyChanged);
                    }
                    // These derived properties all read mItem, so they are raised even when the
                    // new item is null.
                    NotifyPropertyChanged("Item");
                    NotifyPropertyChanged("ItemName");
                    NotifyPropertyChanged("ItemIndex");
                    NotifyPropertyChanged("ItemType");
                }
            }
        }
        /// <summary>
        /// Index of the assigned item within its own list, or DevECG.UNASSIGNED_ADDR when no item
        /// is set.
        /// </summary>
        public int ItemIndex
        {
            get
            {
                if (mItem != null)
                    return mItem.Index;
                return DevECG.UNASSIGNED_ADDR;
            }
        }
        /// <summary>
        /// Null when unassigned; ToXml writes the itemtype attribute only when this is set.
        /// </summary>
        public Type ItemType
        {
            get
            {
                if (mItem != null)
                    return mItem.GetType();
                return null;
            }
        }
        /// <summary>
        /// Combined index used in the ETS record: groups keep their index and ECGs are shifted past
        /// all group slots, so ECG 3 becomes 3 + Group.MAX_GROUP_COUNT.
        /// </summary>
        internal int ItemTypeIndex
        {
            get
            {
                if (mItem != null)
                {
                    if (ItemType == typeof(Group))
                        return mItem.Index; // 0 .. 15 Group
                    else
                        return mItem.Index + Group.MAX_GROUP_COUNT; // 16 .. 79 ECG
                }
                return DevECG.UNASSIGNED_ADDR;
            }
        }
        /// <summary>
        /// Empty string rather than null when no item is assigned.
        /// </summary>
        public string ItemName
        {
            get
            {
                if (mItem != null)
                    return mItem.DisplayName;
                return string.Empty;
            }
        }
        /// <summary>
        /// A Group counts as a colour item when HasColorECG is true; any other item is read as an
        /// ECG and counts when IsColorLed is true.
        /// </summary>
        public bool IsColorItem
        {
            get
            {
                if (mItem != null)
                    if (mItem is Group)
                        return (mItem as Group).HasColorECG;
                    else
                        return (mItem as ECG).IsColorLed;
                return false;
            }
        }
        /// <summary>
        /// The setter copies the given value into the shared instance rather than storing the
        /// reference; null only raises the notification.
        /// </summary>
        public WpfColorPicker.Base.ColorValue ColorValue
        {
            get { return mColoredValue; }
            set
            {
                if (value != null)
                    value.CopyTo(mColoredValue);
                NotifyPropertyChanged("ColorValue");
            }
        }
        /// <summary>
        /// Raises both ItemValue and Value, since Value is derived from the same field.
        /// </summary>
        public ItemValueEnum ItemValue
        {
            get { return mInitialValue; }
            set
            {
                if (value != mInitialValue)
                {
                    mInitialValue = value;
                    NotifyPropertyChanged("ItemValue");
                    NotifyPropertyChanged("Value");
                }
            }
        }
        /// <summary>
        /// Raw percent as an int; the setter casts without a range check and raises no change
        /// notification.
        /// </summary>
        public int IntegerValue
        {
            get { return (int)mInitialValue; }
            set { mInitialValue = (ItemValueEnum)value; }

        }
        public SettingFlags SettingFlag
        {
            get { return mSettingFlag; }
            set
            {
                if (value != mSettingFlag)
                {
                    mSettingFlag = value;
                    NotifyPropertyChanged("SettingFlag");
                }
            }
        }
        /// <summary>
        /// Only the current type is reported, consistent with SupportsMultipleColorTypes returning
        /// false.
        /// </summary>
        public ColorValueType SupportedColorTypes
        {
            get { return mColoredValue.CurrentType; }
        }
        public bool SupportsMultipleColorTypes
        {
            get { return false; }
        }
        /// <summary>
        /// Converts between percent and a 0..255 byte: 20% reads as round(20 × 2.55) = 51, and
        /// writing 51 stores round(51 × 100 / 255) = 20%; writes can give percentages with no named
        /// member, e.g. 30 becomes 12%.
        /// </summary>
        public byte Value
        {
            get { return (byte)Math.Round((int)mInitialValue * 2.55f); }
            set
            {
                mInitialValue = (ItemValueEnum)(byte)Math.Round((value * 100F) / 255F);
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("ItemValue");
            }
        }

        /// <summary>
        /// Builds the record with scene index 0, while the overload below sets it explicitly;
        /// colour goes through Utils.ColorToProperty with false, and flags are narrowed to a byte.
        /// </summary>
        public virtual ETSParameters.SceneItemValue ToProperty()
        {
            return new ETSParameters.SceneItemValue()
            {
                Index = 0,
                ItemIndex = (byte)ItemTypeIndex,
                InitialVal = Value,
                ColorVal = Utils.ColorToProperty(ColorValue, false),
                Flags = (byte)SettingFlag
            };
        }
        public virtual ETSParameters.SceneItemValue ToProperty(int theSceneIndex)
        {
            return new ETSParameters.SceneItemValue()
            {
                Index = (byte)theSceneIndex,
                ItemIndex = (byte)ItemTypeIndex,
                InitialVal = Value,
                ColorVal = Utils.ColorToProperty(ColorValue, false),
                Flags = (byte)SettingFlag
            };
        }
        /// <summary>
        /// Serialises the record from ToProperty into bytes with Utils.ToByteArray.
        /// </summary>
        public virtual byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray(ToProperty());
        }
        public virtual byte[] ToPropertyBytes(int theSceneIndex)
        {
            return Utils.ToByteArray(ToProperty(theSceneIndex));
        }

        /// <summary>
        /// The element name is the runtime type name, which InitWithXml checks, so a subclass reads
        /// back only its own elements.
        /// </summary>
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement result = doc.CreateElement(this.GetType().Name);
            XmlAttribute attr = null;

            // itemtype holds the item's full type name so that InitWithXml can resolve it with
            // Type.GetType.
            if (ItemType != null)
            {
                attr = doc.CreateAttribute("itemtype");
                attr.Value = Item.GetType().FullName;
                result.Attributes.Append(attr);
            }
            // itemindex is written only when non-negative; without it InitWithXml assigns no item.
            if (ItemIndex >= 0)
            {
                attr = doc.CreateAttribute("itemindex");
                attr.Value = ItemIndex.ToString();
                result.Attributes.Append(attr);
            }
            // value holds the percent, not the 0..255 byte.
            attr = doc.CreateAttribute("value");
            attr.Value = IntegerValue.ToString();
            result.Attributes.Append(attr);
            attr = doc.CreateAttribute("setting");
            attr.Value = ((int)SettingFlag).ToString();
            result.Attributes.Append(attr);
            // Colour is saved only for real colour types: None (0xFF) is excluded explicitly and
            // NoColor (0) fails the >= ColorXY test; the color text is read back by splitting on
            // ';'.
            if (mColoredValue.CurrentType != ColorValueType.None && mColoredValue.CurrentType >= ColorValueType.ColorXY)
            {
                attr = doc.CreateAttribute("color-type");
                attr.Value = Convert.ToString((int)mColoredValue.CurrentType);
                result.Attributes.Append(attr);
                attr = doc.CreateAttribute("color");
                attr.Value = mColoredValue.ToCsvString();
                result.Attributes.Append(attr);
            }
            return result;
        }
        /// <summary>
        /// Restores the entry from an element written by ToXml, and ignores elements with any other
        /// name. The item is assigned first because the Item setter overwrites the colour with the
        /// item's InitColor; a stored colour then replaces it.
        /// </summary>
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // A missing itemtype defaults to Group; an unresolvable type name makes Type.GetType
            // return null, which skips item assignment.
            Type itemType = typeof(Group);
            int itemIndex = -1;

            if (element == null || element.Name != this.GetType().Name)
                return;

            XmlAttribute attr = element.Attributes["itemtype"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
                itemType = Type.GetType(attr.Value);
            attr = element.Attributes["itemindex"];
            int number;
            if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out number))
                itemIndex = number;

            // Indexes are bounds-checked per type against MAX_GROUP_COUNT or MAX_ECG_COUNT; other
            // types and out-of-range indexes leave the item unchanged.
            if (itemIndex >= 0 && itemType != null)
            {
                if (itemType == typeof(Group) && itemIndex < Group.MAX_GROUP_COUNT)
                    Item = theDevice.Groups[itemIndex];
                else if (itemType == typeof(ECG) && itemIndex < DevECG.MAX_ECG_COUNT)
                    Item = theDevice.ECGs[itemIndex];
            }

            // Level, flags and colour are applied only when an item is set, whether it was
            // resolved here or assigned earlier.
            if (mItem != null)
            {
                attr = element.Attributes["value"];
                // The number is narrowed to a byte before the enum cast, so 300 becomes 44.
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out number))
                    ItemValue = (ItemValueEnum)(byte)number;
                attr = element.Attributes["setting"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out number))
                    SettingFlag = (SettingFlags)number;
                // Without a stored colour type, a colour item falls back to its DefaultColorType
                // and keeps the colour copied by the Item setter.
                attr = element.Attributes["color-type"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value) &&
                    int.TryParse(attr.Value, out number))
                {
                    mColoredValue.CurrentType = (ColorValueType)number;
                    attr = element.Attributes["color"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value))
                        mColoredValue.FromStrings(attr.Value.Split(new char[] { ';' }));
                }
                else if (IsColorItem)
                    mColoredValue.CurrentType = (mItem as IColorItem).DefaultColorType;
            }
        }

        /// <summary>
        /// Reacts only to notifications from the assigned item, and runs the work through
        /// UIAction.DoInvoke.
        /// </summary>
        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == mItem)
            {
                UIAction.DoInvoke(new Action(
                    delegate
                    {
                        // 1. Group is not a colored item any more. The ColorLed ECGs were removed
                        if (e.PropertyName == "HasColorECG")
                        {
                            Group g = mItem as Group;
                            // When the group still has colour ECGs its InitColor is copied into
                            // the shared colour; otherwise the type becomes None, as for a
                            // non-colour item.
                            if (g != null && g.HasColorECG)
                                g.InitColor.CopyTo(ColorValue);
                            else
                            {
                                mColoredValue.CurrentType = ColorValueType.None;
                                NotifyPropertyChanged("ColorValue");
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }
                        // 2. Colour type or initial colour of the item was changed, refresh UI
                        else if (e.PropertyName == "DefaultColorType" ||
                                 e.PropertyName == "InitColor")
                        {
                            IColorItem colorItem = mItem as IColorItem;
                            // The previous type is kept so that the checks below can detect a
                            // switch between colour and no colour.
                            ColorValueType oldType = mColoredValue.CurrentType;
                            mColoredValue.CurrentType = colorItem.DefaultColorType;
                            // NoColor from the item is stored as None so that ToXml skips the
                            // colour; if the entry had a real colour type before, e.g. ColorRGB,
                            // both setting flags are cleared too.
                            if (mColoredValue.CurrentType == ColorValueType.NoColor)
                            {
                                mColoredValue.CurrentType = ColorValueType.None;
                                if (oldType >= ColorValueType.ColorXY && oldType != ColorValueType.None)
                                {
                                    SettingFlag = SettingFlags.None;
                                    NotifyPropertyChanged("IsColorItem");
                                }
                            }
                            // InitColor is copied only when moving from NoColor or None to a real
                            // type, e.g. None to ColorXY; a change between two real types updates
                            // only the type.
                            if (oldType == ColorValueType.NoColor || oldType == ColorValueType.None)
                            {
                                if (colorItem.DefaultColorType >= ColorValueType.ColorXY && colorItem.DefaultColorType != ColorValueType.None)
                                {
                                    colorItem.InitColor.CopyTo(ColorValue);
                                    NotifyPropertyChanged("IsColorItem");
                                }
                            }
                            NotifyPropertyChanged("ColorValue");
                        }
                        else if (e.PropertyName == "DisplayName" || e.PropertyName == "Name" ||
                                 e.PropertyName == "Description")
                            NotifyPropertyChanged("ItemName");
                    }));
            }
        }

        /// <summary>
        /// Detaches from the item so that it stops calling back into a disposed entry, then clears
        /// the reference; the -= works because a new delegate for the same method and target
        /// compares equal.
        /// </summary>
        public override void Dispose()
        {
            if (mItem != null)
            {
                mItem.PropertyChanged -= new PropertyChangedEventHandler(ItemPropertyChanged);
                mItem = null;
            }
            base.Dispose();
        }

    }

}
