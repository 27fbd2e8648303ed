/*
 * Holds one numbered template of a device: a set of member groups and ECGs plus a list of timed
 * commands, with a mode that is mirrored into an ETS parameter once one is bound. Every property
 * notice raised through the overridden NotifyPropertyChanged, and every change to either
 * collection, marks the template dirty, and that in turn raises the device's HasDirtyTemplate
 * flag. Membership round-trips through a bit array (GetMemberBytes and SetMembers), the whole
 * template through XML (ToXml and InitWithXml), and the commands through semicolon-separated lines
 * (ToCsv and AddCsvCommand). Two indexers expose membership as checkable cells for binding,
 * addressed either by kind and index or by one flat index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using Dali.Localization;
using WpfColorPicker.Base;

namespace Dali.DcaApp.Templates {
    public class Tpl: ViewModelBase {
        /// <summary>
        /// Owning device; membership indices resolve against its Groups and ECGs lists, IsActive
        /// compares against its ActiveTemplate, and IsDirty raises its HasDirtyTemplate flag.
        /// </summary>
        private DeviceWrapper mDevice = null;
        public Tpl(DeviceWrapper theDevice, int TheIndex) {
            mDevice = theDevice;
            mDescription = String.Empty;
            Index = TheIndex;
            Commands = new AsyncObservableCollection<TplCmd>();
            // Commands and Members share one handler, so adding, removing or clearing in either of
            // them marks the template dirty.
            Commands.CollectionChanged += new NotifyCollectionChangedEventHandler(Notify_CollectionChanged);
            Members = new ObservableCollection<ControllerItem>();
            Members.CollectionChanged += new NotifyCollectionChangedEventHandler(Notify_CollectionChanged);

            mMode = TplMode.Disabled;
            // Seeding mMode with Disabled makes this assignment differ, so the setter runs and
            // raises the Mode notice; mEtsParamMode is still null here, so no parameter is written
            // yet.
            Mode = TplMode.Enabled;
            mEtsParamMode = null;
            mIsOverwritable = false;
            // The Mode notice above went through the override and set the dirty flag; this direct
            // field write clears it without raising a notice.
            mIsDirty = false;
        }

        public int Index { get; private set; }

        public ObservableCollection<TplCmd> Commands { get; private set; }

        public ObservableCollection<ControllerItem> Members { get; private set; }

        private TplMode mMode;
        public TplMode Mode {
            get { return mMode; }
            set {
                if (value != mMode) {
                    mMode = value;
                    // Keeps a bound ETS parameter in step with every mode change made through this
                    // setter.
                    if (mEtsParamMode != null)
                        mEtsParamMode.Value = (int)mMode;
                    NotifyPropertyChanged();
                }
            }
        }

        Knx.Ets.Sdk.Project.ParameterInstanceRef mEtsParamMode = null;
        public Knx.Ets.Sdk.Project.ParameterInstanceRef EtsParamMode {
            get { return mEtsParamMode; }
            set {
                if (value != mEtsParamMode) {
                    mEtsParamMode = value;
                    if(mEtsParamMode != null) {
                       // On binding, the parameter's value wins over the current mode.
                       var modeFromParam = Convert.ToInt32(mEtsParamMode.Value);
                       if(modeFromParam != (int)mMode) {
                            // Writes the field directly, so the value is not written back to the
                            // parameter it came from. Enum.TryParse on a numeric string accepts
                            // any integer, so mMode takes the parameter's number even when no
                            // named TplMode matches it.
                            Enum.TryParse(modeFromParam.ToString(), out mMode);
                            NotifyPropertyChanged("Mode");
                       }
                   }
                }
            }
        }

        public bool IsActive {
            get {
                // Computed from the device each time it is read; there is no stored flag.
                return((mDevice != null) && (this == mDevice.ActiveTemplate));
            }
            set {
                // The assigned value is ignored; setting this only refreshes the views that depend
                // on which template is active. The notices go through the base so they do not mark
                // the template dirty.
                base.NotifyPropertyChanged("IsActive");
                base.NotifyPropertyChanged("DisplayName");
                base.NotifyPropertyChanged("Mode");
                base.NotifyPropertyChanged("IsDirty");
                // "Item[,]" is the binding name of the two-argument indexer, so every membership
                // cell re-reads its state.
                base.NotifyPropertyChanged("Item[,]");
            }
        }

        bool mIsDirty = false;
        public bool IsDirty {
            get { return(mIsDirty); }
            set {
                if(mIsDirty != value) {
                    mIsDirty = value;
                    // Only a change to true reaches the device; setting false leaves
                    // HasDirtyTemplate as it was.
                    if(mIsDirty)
                        mDevice.HasDirtyTemplate = true;
                    base.NotifyPropertyChanged();
                }
            }
        }

        bool mIsOverwritable = false;
        public bool IsOverwritable {
            get { return(mIsOverwritable); }
            set {
                if(mIsOverwritable != value) {
                    mIsOverwritable = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public String Name {
            get {
                // Index is zero-based and the shown number one-based: Index 0 gives "Template 1"
                // with the default text.
                int number = Index + 1;
                return(XmlLangDictionary.Get("TEMPLATE", "Template ") + number.ToString());
            }
        }

        String mDescription = String.Empty;
        public virtual String Description {
            get {
                return(mDescription);
            }
            set {
                if(value != mDescription) {
                    mDescription = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }
        public virtual String DisplayName {
            get {
                // The description appears only for an inactive template. For Index 2 with
                // description "Night", this gives "Template 3 (Night)" while inactive and
                // "Template 3" while active.
                Boolean showDescription = !String.IsNullOrEmpty(mDescription) && !IsActive;
                return(Name + (showDescription ? " (" + mDescription + ")" : ""));
            }
        }

        public bool? this[int theIndex, int theKind] {
            get {
                // Kind 0 looks in Groups, and any other kind looks in ECGs. The getter only ever
                // returns true or false, never null.
                return((theKind == 0) ? Members.Contains(mDevice.Groups[theIndex]) : Members.Contains(mDevice.ECGs[theIndex]));
            }
            set {
                // Null leaves membership unchanged. True adds the item only if it is absent, so
                // duplicates never arise; false removes it.
                if(value != null) {
                    ControllerItem Item = (theKind == 0) ? mDevice.Groups[theIndex] : (ControllerItem)mDevice.ECGs[theIndex];
                    if(value == true) {
                        if(!Members.Contains(Item))
                            Members.Add(Item);
                    } else
                        Members.Remove(Item);
                    // These notices also mark the template dirty, on top of the dirty marking the
                    // collection change itself causes.
                    NotifyPropertyChanged("Item[,]");
                    NotifyPropertyChanged("HasMembers");
                }
            }
        }

        public bool? this[int theIndex] {
            get {
                // Flat layout: indices below MAX_GROUP_COUNT are groups, and the next
                // MAX_ECG_COUNT indices are ECGs. With G = MAX_GROUP_COUNT, index G + 3 maps to
                // ECG 3.
                if(theIndex >= 0) {
                    if(theIndex < Group.MAX_GROUP_COUNT)
                        return(this[theIndex, 0]);
                    if(theIndex < (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT))
                        return(this[(theIndex - Group.MAX_GROUP_COUNT), 1]);
                }
                // Negative or too large indices read as not a member, and the setter below ignores
                // them.
                return(false);
            }
            set {
                if(theIndex >= 0) {
                    if(theIndex < Group.MAX_GROUP_COUNT)
                        this[theIndex, 0] = value;
                    else if(theIndex < (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT))
                        this[(theIndex - Group.MAX_GROUP_COUNT), 1] = value;
                }
            }
        }

        public bool HasMembers {
            // Refreshed by the two-argument indexer setter only; the SetMember overloads and
            // SetMembers raise no HasMembers notice.
            get { return((Members != null) && (Members.Count > 0)); }
        }
        public bool HasCommands {
            get { return((Commands != null) && (Commands.Count > 0)); }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the element's layout space when there are no
        /// commands.
        /// </summary>
        public Visibility ShowHasItems { get { return((Commands.Count > 0) ? Visibility.Visible : Visibility.Hidden); } }

        /// <summary>
        /// Same add and remove rules as the indexer, but without the Item[,] and HasMembers
        /// notices; the collection handler still marks the template dirty.
        /// </summary>
        public void SetMember(ControllerItem theItem, bool? theState) {
            if((theItem != null) && theState.HasValue) {
                if(theState.Value) {
                    if(!Members.Contains(theItem))
                        Members.Add(theItem);
                } else
                    Members.Remove(theItem);
            }
        }
        public void SetMember(int theIndex, bool? theState) {
            // No range check here: any index of MAX_GROUP_COUNT or above is passed on as an ECG
            // index, shifted down by MAX_GROUP_COUNT.
            if(theIndex < Group.MAX_GROUP_COUNT)
                this[theIndex, 0] = theState;
            else
                this[theIndex - Group.MAX_GROUP_COUNT, 1] = theState;
        }
        public byte[] GetMemberBytes() {
            // Build Byte array
            byte[] MemberBytes = new byte[DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign)];
            Array.Clear(MemberBytes, 0, MemberBytes.Length);
            if(Members.Count > 0) {
                foreach(var TheItem in Members) {
                    int BitMask, ByteOffset;

                    // Set the corresponding Groups or ECGs bit in the Array
                    ByteOffset = TheItem.Index >> 3;
                    BitMask = 1 << (TheItem.Index & 0x07);
                    // ECG bits start after the first two bytes, which are reserved for group bits
                    // 0 to 15, so ECG 10 lands in byte 3 with mask 0x04. Any item that is not an
                    // ECG is placed as a group.
                    if(TheItem is ECG)
                        ByteOffset += 2;
                    MemberBytes[ByteOffset] |= (byte)BitMask;
                }
            }
            return(MemberBytes);
        }

        public void SetMembers(byte[] TheMembers, int TheIndex) {
            Members.Clear();

            // Clear and set Members
            int ByteLength = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign);
            // TheMembers holds consecutive blocks, one block of ByteLength bytes per template, and
            // TheIndex selects which block to read.
            int Offset = TheIndex * ByteLength;
            for (int ByteOffset = 0; ByteOffset < ByteLength; ByteOffset += 1) {
                if (TheMembers[Offset + ByteOffset] != 0) {
                    // Bytes 0 and 1 carry group bits, and every later byte carries ECG bits,
                    // mirroring GetMemberBytes.
                    bool IsGroup = (ByteOffset < 2);
                    // Check the byte for each bit value
                    for (int BitIndex = 0; BitIndex < 8; BitIndex += 1) {
                        byte BitMask = (byte)(1 << BitIndex);
                        if ((TheMembers[Offset + ByteOffset] & BitMask) != 0) {
                            if (IsGroup) {
                                Members.Add(mDevice.Groups[ByteOffset * 8 + BitIndex]);
                            } else {
                                // Set the ECG for the bit in the Members array
                                Members.Add(mDevice.ECGs[(ByteOffset - 2) * 8 + BitIndex]);
                            }
                        }
                        // Once the mask exceeds the byte value, no higher bit can be set. For
                        // 0x05, bits 0 and 2 are taken and the loop stops at mask 8.
                        if (BitMask > TheMembers[Offset + ByteOffset]) {
                            break;
                        }
                    }
                }
            }
        }

        public void SortByFunc() {
            if(Commands.Count > 1) {
                // Detaching the handler means the clear and refill below neither mark the template
                // dirty nor raise the HasCommands or ShowHasItems notices. Removing a freshly
                // created delegate works because delegates compare equal by target and method.
                Commands.CollectionChanged -= new NotifyCollectionChangedEventHandler(Notify_CollectionChanged);

                // Perform the Sort
                List<TplCmd> SortList = new List<TplCmd>();
                foreach(var TheCommand in Commands)
                    SortList.Add(TheCommand);
                // Orders by function, then hour, then minute. List.Sort is not stable, so commands
                // with equal keys may swap places.
                SortList.Sort((a, b) => {
                    if(a.CmdFunc < b.CmdFunc) return -1;
                    if(a.CmdFunc > b.CmdFunc) return 1;
                    if(a.CmdHour < b.CmdHour) return -1;
                    if(a.CmdHour > b.CmdHour) return 1;
                    if(a.CmdMinute < b.CmdMinute) return -1;
                    if(a.CmdMinute > b.CmdMinute) return 1;
                    return 0;
                });
                // Relocate the Commands
                Commands.Clear();
                foreach(var TheCommand in SortList)
                    Commands.Add(TheCommand);
                Commands.CollectionChanged += new NotifyCollectionChangedEventHandler(Notify_CollectionChanged);
            }
        }
        public void SortByTime() {
            if(Commands.Count > 1) {
                Commands.CollectionChanged -= new NotifyCollectionChangedEventHandler(Notify_CollectionChanged);

                // Perform the Sort
                List<TplCmd> SortList = new List<TplCmd>();
                foreach(var TheCommand in Commands)
                    SortList.Add(TheCommand);
                // Orders by time first: 07:30 comes before 08:00 whatever their functions are;
                // ties on time fall back to function.
                SortList.Sort((a, b) => {
                    if(a.CmdHour < b.CmdHour) return -1;
                    if(a.CmdHour > b.CmdHour) return 1;
                    if(a.CmdMinute < b.CmdMinute) return -1;
                    if(a.CmdMinute > b.CmdMinute) return 1;
                    if(a.CmdFunc < b.CmdFunc) return -1;
                    if(a.CmdFunc > b.CmdFunc) return 1;
                    return 0;
                });
                // Relocate the Commands
                Commands.Clear();
                foreach(var TheCommand in SortList)
                    Commands.Add(TheCommand);
                Commands.CollectionChanged += new NotifyCollectionChangedEventHandler(Notify_CollectionChanged);
            }
        }

        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc) {
            // The element is named after the runtime type, so a derived template writes its own
            // element name.
            XmlElement xmlTpl = doc.CreateElement(GetType().Name);
            XmlAttribute xmlAttr = null;

            xmlAttr = doc.CreateAttribute("index");
            xmlAttr.Value = Index.ToString();
            xmlTpl.Attributes.Append(xmlAttr);

            xmlAttr = doc.CreateAttribute("mode");
            xmlAttr.Value = Mode.ToString();
            xmlTpl.Attributes.Append(xmlAttr);

            xmlAttr = doc.CreateAttribute("isDirty");
            xmlAttr.Value = IsDirty.ToString();
            xmlTpl.Attributes.Append(xmlAttr);

            xmlAttr = doc.CreateAttribute("isOverwritable");
            xmlAttr.Value = IsOverwritable.ToString();
            xmlTpl.Attributes.Append(xmlAttr);

            xmlAttr = doc.CreateAttribute("description");
            xmlAttr.Value = this.Description;
            xmlTpl.Attributes.Append(xmlAttr);

            XmlElement xmlMembers = doc.CreateElement("Members");
            if(Members.Count > 0) {
                foreach(ControllerItem Item in Members) {
                    XmlElement xmlMmb = doc.CreateElement("TplItem");
                    xmlAttr = doc.CreateAttribute("itemtype");
                    // Writes the full type name; InitWithXml only checks whether it ends in
                    // "Group" and treats every other type as an ECG.
                    xmlAttr.Value = Item.GetType().ToString();
                    xmlMmb.Attributes.Append(xmlAttr);
                    xmlAttr = doc.CreateAttribute("itemindex");
                    xmlAttr.Value = Item.Index.ToString();
                    xmlMmb.Attributes.Append(xmlAttr);
                    xmlMembers.AppendChild(xmlMmb);
                }
            }
            xmlTpl.AppendChild(xmlMembers);

            XmlElement xmlCommands = doc.CreateElement("Commands");
            if (Commands.Count > 0) {
                foreach(TplCmd Command in Commands) {
                    // Each command serialises itself and is appended in list order.
                    xmlCommands.AppendChild(Command.ToXml(theDevice, doc));
                }
            }
            xmlTpl.AppendChild(xmlCommands);
            return(xmlTpl);
        }
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element) {
            try {
                // At this point the number of TemplateCommands must be subtracted due to later ADDING correct number of commands
                theDevice.UpdateTplCmdCount(-Commands.Count, false);

                XmlAttribute attr = element.Attributes["mode"];
                TplMode mode;
                // The mode is parsed ignoring case; a missing or unknown value leaves the current
                // mode unchanged.
                if (attr != null && !String.IsNullOrEmpty(attr.Value) && Enum.TryParse(attr.Value, true, out mode)) {
                    Mode = mode;
                }
                attr = element.Attributes["description"];
                if(attr != null && !String.IsNullOrEmpty(attr.Value)) {
                    Description = attr.Value;
                } else {
                    Description = String.Empty;
                }
                // Enque on the UI Thread
                UIAction.DoInvoke(() => {
                    // Clearing before the refill makes loading replace the current state rather
                    // than merge into it.
                    Members.Clear();
                    Commands.Clear();
                    foreach (XmlElement xmlWrapChild in element.ChildNodes) {
                        if (xmlWrapChild.Name.Equals("Members", StringComparison.InvariantCultureIgnoreCase)) {
                            if (xmlWrapChild.HasChildNodes) {
                                foreach (XmlElement xmlMbr in xmlWrapChild.SelectNodes("TplItem")) {
                                    var xmlAttr = xmlMbr.Attributes["itemindex"];
                                    int TheIndex;
                                    // Entries with a missing, non-numeric or negative itemindex
                                    // are skipped.
                                    if ((xmlAttr != null) && !String.IsNullOrEmpty(xmlAttr.Value) && int.TryParse(xmlAttr.Value, out TheIndex) && (TheIndex >= 0)) {
                                        xmlAttr = xmlMbr.Attributes["itemtype"];
                                        if(xmlAttr != null && !String.IsNullOrEmpty(xmlAttr.Value)) {
                                            // A type name ending in "Group" needs an index below
                                            // MAX_GROUP_COUNT; any other type needs an index below
                                            // MAX_ECG_COUNT. Entries out of range are dropped
                                            // silently.
                                            if(xmlAttr.Value.EndsWith("Group", StringComparison.CurrentCultureIgnoreCase) && TheIndex < Group.MAX_GROUP_COUNT) {
                                                Members.Add(theDevice.Groups[TheIndex]);
                                            } else if (!xmlAttr.Value.EndsWith("Group", StringComparison.CurrentCultureIgnoreCase) && TheIndex < DevECG.MAX_ECG_COUNT) {
                                                Members.Add(theDevice.ECGs[TheIndex]);
                                            }
                                        }
                                    }
                                }
                            }
                        } else if (xmlWrapChild.Name.Equals("Commands", StringComparison.InvariantCultureIgnoreCase)) {
                            if (xmlWrapChild.HasChildNodes) {
                                foreach (XmlElement xmlCmd in xmlWrapChild.SelectNodes("TplCmd")) {
                                    var xmlAttr = xmlCmd.Attributes["func"];
                                    TplFunc func;
                                    // A command is added only if its func attribute names a
                                    // TplFunc, ignoring case, and the device is still under its
                                    // limit. Each added command raises the device count by one
                                    // again.
                                    if (xmlAttr != null && !String.IsNullOrEmpty(xmlAttr.Value) && Enum.TryParse(xmlAttr.Value, true, out func) && !theDevice.TemplateCountExceeds) {
                                        var tplCmd = new TplCmd(this, func);
                                        tplCmd.InitWithXml(theDevice, xmlCmd);
                                        Commands.Add(tplCmd);
                                        theDevice.UpdateTplCmdCount(1, false);
                                    } else if (theDevice.TemplateCountExceeds) {
                                        theDevice.ChannelManager.Context.View.ShowMessageBox(XmlLangDictionary.Get("MSGBOX_TPLCMD_EXCEEDS", "The number of template commands exceeds the maximum."),
                                                                                                XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"),
                                                                                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                });
                attr = element.Attributes["isDirty"];
                bool XmlIsDirty;
                // The setters used above have marked the template dirty, so the flag is set here
                // explicitly: the stored value is used only when Commands holds entries at this
                // point, and otherwise the template is left clean.
                if (Commands.Count > 0 && attr != null && !String.IsNullOrEmpty(attr.Value) && bool.TryParse(attr.Value, out XmlIsDirty)) {
                    IsDirty = XmlIsDirty;
                } else {
                    IsDirty = false;
                }

                attr = element.Attributes["isOverwritable"];
                bool XmlIsOverwritable;
                if (attr != null && !String.IsNullOrEmpty(attr.Value) && bool.TryParse(attr.Value, out XmlIsOverwritable)) {
                    IsOverwritable = XmlIsOverwritable;
                } else {
                    IsOverwritable = false;
                }
            } catch {
            }
        }

        internal void ToCsv(TextWriter TheWriter) {
            var _line = new StringBuilder();
            // Each line holds: template index; function number; four value fields; fade time;
            // hour; minute; weekdays. Every value branch below writes exactly four fields, each
            // followed by a semicolon.
            foreach (var command in Commands) {
                _line.Length= 0;
                _line.Append(command.TplIndex).Append(';');
                _line.Append((int)command.CmdFunc).Append(';');
                if (command.CmdFunc == TplFunc.ColourTemp) {
                    // Colour temperature is tested before the value type, so such a command always
                    // writes its temperature even when its value holds XY.
                    _line.Append(command.CmdValue.Temperature).Append(";0;0;0;");
                } else if (command.CmdValue.CurrentType == ColorValueType.ColorXY) {
                    // Writes Y2 before Y1.
                    _line.Append(command.CmdValue.XY.X).Append(';').Append(command.CmdValue.XY.Y2).Append(';').Append(command.CmdValue.XY.Y1).Append(";0;");
                } else if (command.CmdFunc == TplFunc.ColourRGBW) {
                    _line.Append(command.CmdValue.RGBW.R).Append(';').Append(command.CmdValue.RGBW.G).Append(';').Append(command.CmdValue.RGBW.B).Append(';').Append(command.CmdValue.RGBW.W).Append(';');
                } else if (command.CmdFunc == TplFunc.ColourRGB) {
                    _line.Append(command.CmdValue.RGBW.R).Append(';').Append(command.CmdValue.RGBW.G).Append(';').Append(command.CmdValue.RGBW.B).Append(";0;");
                } else if(command.CmdFunc == TplFunc.ColourHSV) {
                    _line.Append(command.CmdValue.HSV.H).Append(';')
                        .Append(command.CmdValue.HSV.S).Append(';')
                        .Append(command.CmdValue.HSV.B).Append(';')
                        .Append(";");
                } else {
                    _line.Append(command.CmdValue.ScaleVal).Append(";0;0;0;");
                }
                // Functions numbered below ColourTemp, and SetMaxOnValue, write VFadeTime; all
                // others write CFadeTime.
                if(command.CmdFunc < TplFunc.ColourTemp || command.CmdFunc == TplFunc.SetMaxOnValue) {
                    _line.Append((int)command.CmdFadeTime.VFadeTime).Append(';');
                } else {
                    _line.Append((int)command.CmdFadeTime.CFadeTime).Append(';');
                }
                // Hour and minute are zero-padded to two digits: 7 becomes "07".
                _line.Append(command.CmdHour.ToString("d02")).Append(';');
                _line.Append(command.CmdMinute.ToString("d02")).Append(';');
                _line.Append(command.getWeekdaysString());
                TheWriter.WriteLine(_line.ToString());
            }
        }
        internal void AddCsvCommand(string _line) {
            if (!string.IsNullOrEmpty(_line)) {
                var _data = _line.Split(';');
                int iCmdFunc;
                // A line needs at least ten fields, the count ToCsv writes when the weekdays part
                // is a single field. Column 0, the template index, is not read here.
                if (_data.Length >= 10) {
                    if (int.TryParse(_data[1], out iCmdFunc)) {
                        if (iCmdFunc > 0) {
                            // Only function numbers from 1 up to ColourRGBW, plus SetMaxOnValue,
                            // are accepted; other lines are dropped without notice.
                            if (iCmdFunc <= (int)TplFunc.ColourRGBW || iCmdFunc == (int)TplFunc.SetMaxOnValue) {
                                var cmdFunc = (TplFunc)iCmdFunc;
                                var tplCmd = new TplCmd(this, cmdFunc);
                                tplCmd.InitWithCsv(_data);
                                Commands.Add(tplCmd);
                            }
                        }
                    }
                }
            }
        }
        public override string ToString() {
            return(Name);
        }
        // Every notice marks the template dirty; IsDirty and IsActive notify through the base, as they are no template data.
        protected override void NotifyPropertyChanged([CallerMemberName] String thePropertyName = "") {
            IsDirty = true;
            base.NotifyPropertyChanged(thePropertyName);
        }

        void Notify_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if(e.Action == NotifyCollectionChangedAction.Add) {
                // Fires when the added items make up the whole command list, such as the first
                // command added to an empty list. The comparison uses Commands even when the
                // sender is Members.
                if(e.NewItems.Count == Commands.Count) {
                    NotifyPropertyChanged("ShowHasItems");
                    NotifyPropertyChanged("HasCommands");
                }
            } else if(e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset) {
                // The notices are raised only when the command list has become empty.
                if(Commands.Count == 0) {
                    NotifyPropertyChanged("ShowHasItems");
                    NotifyPropertyChanged("HasCommands");
                }
            }
            // Any collection change, whether to members or to commands, marks the template dirty.
            IsDirty = true;
        }
        
    }
}
