using Dali.Diagnostics;
using Dali.Localization;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;

namespace Dali.DcaApp
{
    /// <summary>
    /// View model for one device's commissioning data. Three fixed arrays are indexed by slot
    /// number: mECGItems holds the planned ECGs, mDevItems the ECGs as reported by the device, and
    /// mGroupItems the groups. An ECG is linked by setting its DeviceEcg. For a consistent link,
    /// the device ECG's ShortAddress equals the ECG's Index and the ECG's ShortAddress equals the
    /// device ECG's Index. The reconciliation code in Initialize(XmlNode), Commissioning and
    /// Synchronize checks exactly these two cross references.
    /// </summary>
    public class DeviceWrapper : CommonViewModel
    {
        /// <summary>
        /// Capacity limits. MAX_SCENES and MAX_TEMPLATES fix how many Scene and Tpl objects the
        /// lazy getters create, and they bound the indices accepted from XML and from device
        /// records. MAX_TPL_COMMANDS caps the template command table that is read and written
        /// below, and it drives TemplateCountExceeds.
        /// </summary>
        public static readonly ushort MAX_EFFECTS = 16;
        public static readonly ushort MAX_SCENES = 16;
        public static readonly ushort MAX_TEMPLATES = 16;
        public static readonly ushort MAX_TPL_COMMANDS = 300;
        public static readonly ushort MAX_EFFECT_STEPS = 500;

        public static readonly ushort DEFAULT_KNX_PORT = 3671;

        /// <summary>
        /// Element and attribute names shared by Serialize and Initialize(XmlNode). If one side
        /// changes, the other can no longer load the documents it produces.
        /// </summary>
        public static readonly string XML_ROOTNAME = "device";
        public static readonly string XML_NODE_GROUPS = "groups";
        public static readonly string XML_NODE_DEVECGS = "devecgs";
        public static readonly string XML_NODE_ECGS = "ecgs";
        public static readonly string XML_NODE_SCENES = "scenes";
        public static readonly string XML_NODE_TEMPLATES = "templates";
        public static readonly string XML_ATTR_CANRESTORE = "CanRestore";

        public static readonly string BACKUP_STORE = "DaliGC16-Backup-Store";


        /// <summary>
        /// Source of connections (GetConnection), firmware information, persistence and the view
        /// context used for every confirmation dialog in this class.
        /// </summary>
        private readonly ChannelManager mChannelManager;
        /// <summary>
        /// Sized once in the constructor and filled with one object per slot. Slots are reset in
        /// place with Init rather than replaced, so references held in UnassignedDeviceECGs, FxECGs
        /// or an ECG's DeviceEcg keep pointing at the same objects until Dispose nulls the arrays.
        /// </summary>
        private Group[] mGroupItems;
        private ECG[] mECGItems;
        private DevECG[] mDevItems;

        /// <summary>
        /// Both lists stay null until the Scenes or Templates getter first runs. Clear disposes and
        /// nulls them, so the next access builds fresh objects with fresh event subscriptions.
        /// </summary>
        private System.Collections.Generic.List<Scenes.Scene> mSceneItems;
        private System.Collections.Generic.List<Templates.Tpl> mTemplateItems;

        private ushort mExpectedECGs;
        private bool mIsBusy;
        private bool mCanRestore;

        /// <summary>
        /// Set in the finally block of Initialize(XmlNode), even when loading fails. While it is
        /// true, setting IsInitialized to true no longer runs the parameterless Initialize, so
        /// loaded data is not reset.
        /// </summary>
        private bool mBlobLoaded;
        private Trace mTrace;
        private bool mIsDisposed;

        /// <summary>
        /// Creates every ECG, device ECG and group slot up front, each with its zero-based index;
        /// scenes and templates are created later on first access. theIndex is stored as ObjIndex
        /// and passed to ChannelManager.GetConnection and PersistData.
        /// </summary>
        public DeviceWrapper(ChannelManager theManager, int theIndex = 0)
        {
            IsInitialized = false;
            // Assigned through the field rather than the IsBusy property, so construction raises
            // no IsBusy notification.
            mIsBusy = true;
            mBlobLoaded = false;
            mChannelManager = theManager;
            ObjIndex = theIndex;
            mExpectedECGs = DevECG.MAX_ECG_COUNT;
            mECGItems = new ECG[DevECG.MAX_ECG_COUNT];
            mDevItems = new DevECG[DevECG.MAX_ECG_COUNT];
            mGroupItems = new Group[Group.MAX_GROUP_COUNT];
            UnassignedDeviceECGs = new AsyncObservableCollection<DevECG>();
            FxECGs = new AsyncObservableCollection<ECG>();
            mCanRestore = false;

            // The ECG and DevECG arrays have the same length, but slot i of one is tied to slot i
            // of the other only by number. Actual links are made later through DeviceEcg.
            for (int i = 0; i < mECGItems.Length; i++)
            {
                mECGItems[i] = new ECG(i);
                mDevItems[i] = new DevECG(i);
            }

            for (int i = 0; i < mGroupItems.Length; i++)
            {
                mGroupItems[i] = new Group(i);
            }

            mIsBusy = false;

            AllowNotification = true;
        }

        public bool AllowNotification { get; set; }

        public int ObjIndex { get; private set; }

        private bool mIsInitialized;

        /// <summary>
        /// Setting this to true while no XML data has been loaded first runs the parameterless
        /// Initialize, which subscribes to ECG events and lists every ECG in FxECGs. Setting it to
        /// false only clears the flag. PersistData writes nothing while this is false.
        /// </summary>
        public bool IsInitialized
        {
            get { return mIsInitialized; }
            internal set
            {
                if (value != mIsInitialized)
                {
                    if (value && !mBlobLoaded) Initialize();
                    mIsInitialized = value;
                }
            }
        }

        public ChannelManager ChannelManager
        {
            get { return mChannelManager; }
        }

        public Group[] Groups
        {
            get { return mGroupItems; }
        }

        public DevECG[] DevECGs
        {
            get { return mDevItems; }
        }

        public ECG[] ECGs
        {
            get { return mECGItems; }
        }

        public ObservableCollection<DevECG> UnassignedDeviceECGs { get; private set; }
        public ObservableCollection<ECG> FxECGs { get; private set; }

        private Scenes.Scene mActiveScene;

        /// <summary>
        /// When no scene is set, the getter falls back to the first scene, which also builds the
        /// scene list. The setter marks the new scene active before deactivating the old one, and
        /// it notifies only when the reference actually changes. Assigning null deactivates the old
        /// scene, and the next get selects Scenes[0] again.
        /// </summary>
        public Scenes.Scene ActiveScene
        {
            get
            {
                if (mActiveScene == null)
                {
                    mActiveScene = Scenes[0];
                }
                return mActiveScene;
            }
            set
            {
                if (mActiveScene != value)
                {
                    var old = mActiveScene;
                    mActiveScene = value;
                    if (mActiveScene != null) mActiveScene.IsActive = true;
                    if (old != null) old.IsActive = false;
                    NotifyPropertyChanged("ActiveScene");
                }
            }
        }

        /// <summary>
        /// Built on first access with MAX_SCENES scenes indexed from 0. Each scene is wired to
        /// Scene_PropertyChanged, so any scene turning dirty sets HasDirtyScene. Loaders and
        /// writers address scenes by their index in this list.
        /// </summary>
        public System.Collections.Generic.List<Scenes.Scene> Scenes
        {
            get
            {
                if (mSceneItems == null)
                {
                    mSceneItems = new System.Collections.Generic.List<Scenes.Scene>(MAX_SCENES);
                    for (int i = 0; i < MAX_SCENES; i++)
                    {
                        var scene = new Scenes.Scene(this, i);
                        scene.PropertyChanged += Scene_PropertyChanged;
                        mSceneItems.Add(scene);
                    }
                }
                return mSceneItems;
            }
        }

        private bool mHasDirtyScene = false;

        /// <summary>
        /// Aggregated dirty flag, turned on from Scene_PropertyChanged. Setting it to false also
        /// clears IsDirty on every scene in mSceneItems. Those resets report IsDirty as false,
        /// which Scene_PropertyChanged ignores, so clearing does not re-trigger this setter.
        /// </summary>
        public bool HasDirtyScene
        {
            get { return mHasDirtyScene; }
            set
            {
                if (value != mHasDirtyScene)
                {
                    mHasDirtyScene = value;
                    if (!mHasDirtyScene) foreach (var s in mSceneItems) s.IsDirty = false;
                    NotifyPropertyChanged("HasDirtyScene");
                }
            }
        }

        private Templates.Tpl mActiveTemplate;

        /// <summary>
        /// Same lazy fallback and activation order as ActiveScene, applied to the template list.
        /// </summary>
        public Templates.Tpl ActiveTemplate
        {
            get
            {
                if (mActiveTemplate == null)
                {
                    mActiveTemplate = Templates[0];
                }
                return mActiveTemplate;
            }
            set
            {
                if (mActiveTemplate != value)
                {
                    var old = mActiveTemplate;
                    mActiveTemplate = value;
                    if (mActiveTemplate != null) mActiveTemplate.IsActive = true;
                    if (old != null) old.IsActive = false;
                    NotifyPropertyChanged("ActiveTemplate");
                }
            }
        }

        /// <summary>
        /// Built on first access with MAX_TEMPLATES templates, each wired to Tpl_PropertyChanged.
        /// AddTemplateParameter, WriteTemplates and Serialize all go through this getter, so any of
        /// them can create the list.
        /// </summary>
        public System.Collections.Generic.List<Templates.Tpl> Templates
        {
            get
            {
                if (mTemplateItems == null)
                {
                    mTemplateItems = new System.Collections.Generic.List<Templates.Tpl>(MAX_TEMPLATES);
                    for (int i = 0; i < MAX_TEMPLATES; i++)
                    {
                        var tpl = new Templates.Tpl(this, i);
                        tpl.PropertyChanged += Tpl_PropertyChanged;
                        mTemplateItems.Add(tpl);
                    }
                }
                return mTemplateItems;
            }
        }

        private bool mHasDirtyTemplate = false;

        /// <summary>
        /// Mirrors HasDirtyScene. Setting it to false clears IsDirty on every template, and
        /// Tpl_PropertyChanged ignores those resets.
        /// </summary>
        public bool HasDirtyTemplate
        {
            get { return mHasDirtyTemplate; }
            set
            {
                if (value != mHasDirtyTemplate)
                {
                    mHasDirtyTemplate = value;
                    if (!mHasDirtyTemplate) foreach (var t in mTemplateItems) t.IsDirty = false;
                    NotifyPropertyChanged("HasDirtyTemplate");
                }
            }
        }

        /// <summary>
        /// True once the counted template commands reach MAX_TPL_COMMANDS; a count of exactly 300
        /// already qualifies.
        /// </summary>
        public bool TemplateCountExceeds
        {
            get { return mTplCmdCount >= MAX_TPL_COMMANDS; }
        }

        private int mTplCmdCount = 0;

        public int TplCmdCount
        {
            get { return mTplCmdCount; }
        }

        /// <summary>
        /// Adds theCount to the running command count, or replaces the count when isTotal is true;
        /// a result below zero is clamped to 0. TemplateCountExceeds is notified only when the
        /// limit is crossed in either direction. For example, going from 298 and adding 5 gives 303
        /// and raises it, while adding 1 more to 303 does not. ReadTemplates calls this with the
        /// total read from the device.
        /// </summary>
        public void UpdateTplCmdCount(int theCount, bool isTotal = false)
        {
            bool tplcountExceededOld = mTplCmdCount >= MAX_TPL_COMMANDS;
            if (isTotal) mTplCmdCount = 0;

            mTplCmdCount += theCount;
            if (mTplCmdCount < 0) mTplCmdCount = 0;

            NotifyPropertyChanged("TplCmdCount");
            if ((mTplCmdCount >= MAX_TPL_COMMANDS) != tplcountExceededOld)
                NotifyPropertyChanged("TemplateCountExceeds");
        }

        /// <summary>
        /// Loaded from XML, set to true after a successful commissioning wait, and reset by Clear.
        /// Restore does nothing while it is false.
        /// </summary>
        public bool CanRestore
        {
            get
            {
                return mCanRestore;
            }
            internal set
            {
                if (value != mCanRestore)
                {
                    mCanRestore = value;
                    NotifyPropertyChanged("CanRestore");
                }
            }
        }

        /// <summary>
        /// Device operations raise this for their duration. Several of them restore an earlier
        /// value or a caller-chosen value in their finally blocks instead of false, so the final
        /// state depends on the call chain (see ReadScenes, WriteScenes and WriteTemplates).
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return mIsBusy;
            }
            private set
            {
                if (value != mIsBusy)
                {
                    mIsBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// The trace object is created on first use.
        /// </summary>
        private Trace Trace
        {
            get
            {
                if (mTrace == null)
                    mTrace = new Trace("DcaApp", "Dalie64Controller", true);
                return mTrace;
            }
        }

        /// <summary>
        /// Add a ParameterInstanceRef to a device's group
        /// </summary>
        /// <param name="theIndex">One based group index</param>
        /// <param name="theName">Parameter name e.g. Hardware(xyz)</param>
        /// <param name="theParameter">The parameter reference</param>
        /// <returns>A proxy parameter reference</returns>
        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddGroupParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter)
        {
            // theIndex is one-based: group 1 maps to mGroupItems[0], and 0 throws
            // IndexOutOfRangeException.
            return mGroupItems[theIndex - 1].AddParameter(theName, theParameter);
        }

        /// <summary>
        /// Add a ParameterInstanceRef to a device ecg
        /// </summary>
        /// <param name="theIndex">One based ECG index</param>
        /// <param name="theName">Parameter name e.g. Hardware(xyz)</param>
        /// <param name="theParameter">The parameter reference</param>
        /// <returns>A proxy parameter reference</returns>
        internal Knx.Ets.Sdk.Project.ParameterInstanceRef AddEcgParameter(int theIndex, string theName, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter)
        {
            // Uses the same one-based mapping onto mECGItems.
            return mECGItems[theIndex - 1].AddParameter(theName, theParameter);
        }

        internal void AddTemplateParameter(int theIndex, Knx.Ets.Sdk.Project.ParameterInstanceRef theParameter)
        {
            // One-based like the other parameter adders. It goes through the Templates getter, so
            // the template list is built if it does not exist yet.
            Templates[theIndex - 1].EtsParamMode = theParameter;
        }

        /// <summary>
        /// Resets the model to an empty state. ECG and device ECG slots and groups are reset in
        /// place. Scenes and templates are disposed and their lists dropped, so the next Scenes or
        /// Templates access creates new objects with new subscriptions. Setting IsInitialized to
        /// false here does not trigger Initialize.
        /// </summary>
        internal void Clear()
        {
            InitEcgs();
            foreach (var itr in mGroupItems) itr.Init();
            if (mSceneItems != null)
            {
                foreach (var itr in mSceneItems) itr.Dispose();
                mSceneItems.Clear();
                mSceneItems = null;
            }
            if (mTemplateItems != null)
            {
                // mTemplateItems is non-null at this point, so the Templates getter returns the
                // existing list instead of building a new one.
                foreach (Templates.Tpl tpl in Templates) tpl.Dispose();
                mTemplateItems.Clear();
                mTemplateItems = null;
            }
            CanRestore = false;
            IsInitialized = false;
        }

        /// <summary>
        /// Lighter reset than InitEcgs. Device ECGs are fully reset, but ECGs get InitSync instead
        /// of Init, and FxECGs is left untouched.
        /// </summary>
        internal void InitSync()
        {
            UnassignedDeviceECGs.Clear();
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                mDevItems[i].Init();
                mECGItems[i].InitSync();
            }
        }

        /// <summary>
        /// Initialize ECG object lists
        /// </summary>
        internal void InitEcgs()
        {
            // Both bound lists are emptied before the slots are reset, so the UI does not keep
            // showing items whose data is being cleared. Callers that need FxECGs afterwards must
            // refill it, as both Initialize overloads do.
            UnassignedDeviceECGs.Clear();
            FxECGs.Clear();
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                mECGItems[i].Init();
                mDevItems[i].Init();
            }
        }

        /// <summary>
        /// Link an ECG to a device ECG
        /// </summary>
        /// <param name="theEtsEcg">Reference to ECG object</param>
        /// <param name="theDevEcg">Reference to device ECG</param>
        internal void AssignEcg(ECG theEtsEcg, DevECG theDevEcg)
        {
            // Null on either side is ignored without a message.
            if (theEtsEcg == null || theDevEcg == null) return;

            // If the ECG was linked to a different device ECG, that device ECG goes back to the
            // unassigned list first, so it does not drop out of every list when the link moves.
            if (theEtsEcg.DeviceEcg != theDevEcg && theEtsEcg.DeviceEcg != null)
            {
                ListDeviceEcg(theEtsEcg.DeviceEcg);
            }

            Trace.WriteLine("AssignEcg", "link ecg {0} to devEcg {1}", theEtsEcg.Index, theDevEcg.Index);

            UnassignedDeviceECGs.Remove(theDevEcg);
            // The ECG's group index is cast to byte before DevECG.IsValid checks it, so a negative
            // value wraps (−1 becomes 255). Any value the check rejects falls back to
            // GROUP_SINGLE.
            theDevEcg.GroupIndex = (DevECG.IsValid((byte)theEtsEcg.GroupIndex)) ? theEtsEcg.GroupIndex : Group.GROUP_SINGLE;

            theEtsEcg.DeviceEcg = theDevEcg;
            // PlanAssign marks the link as planned but not yet written; Commissioning, through
            // Verify, later turns it into Assigned or an error state. UpdateECGListItems then adds
            // the ECG to FxECGs or removes it, depending on its group.
            theEtsEcg.StateFlag = ECG.CommissioningFlag.PlanAssign;
            UpdateECGListItems(theEtsEcg);
        }

        /// <summary>
        /// Unlink an ECG from device ECG
        /// </summary>
        /// <param name="theEtsEcg">Reference to ECG object</param>
        internal void UnassignEcg(ECG theEtsEcg)
        {
            // Does nothing unless the ECG is currently assigned.
            if (theEtsEcg == null || !theEtsEcg.IsAssigned) return;

            Trace.WriteLine("UnassignEcg", "unlink ecg {0} from devEcg {1}", theEtsEcg.Index, theEtsEcg.ShortAddress);

            DevECG theDevEcg = theEtsEcg.DeviceEcg;
            if (theDevEcg != null)
            {
                // Both sides of the link are cleared and the ECG is marked PlanUnassign, so
                // Synchronize and Restore can recognise an unassignment that has not been
                // programmed yet. ListDeviceEcg returns the device ECG to the unassigned list.
                theEtsEcg.StateFlag = ECG.CommissioningFlag.PlanUnassign;
                theEtsEcg.DeviceEcg = null;
                theDevEcg.IsAssigned = false;
                ListDeviceEcg(theDevEcg);
            }

            UpdateECGListItems(theEtsEcg);
        }

        /// <summary>
        /// Unlink an ECG from a group and update device ECG
        /// </summary>
        /// <param name="theEcg"></param>
        internal void UnlinkGroup(ECG theEcg)
        {
            // The linked device ECG is reset to GROUP_SINGLE before the ECG leaves its group, so
            // the device side keeps a single-ECG group index instead of the old group.
            if (theEcg.DeviceEcg != null)
                theEcg.DeviceEcg.GroupIndex = Group.GROUP_SINGLE;
            if (theEcg.HasGroup)
                theEcg.UnlinkGroup();
        }

        /// <summary>
        /// Returns a device ECG to the sorted unassigned list and marks it GROUP_UNASSIGNED. No
        /// presence check is made here, so callers must not list the same item twice.
        /// </summary>
        internal void ListDeviceEcg(DevECG theItem)
        {
            theItem.GroupIndex = Group.GROUP_UNASSIGNED;
            Utils.SortedInsert(UnassignedDeviceECGs, theItem);
            NotifyPropertyChanged("CanDownload");
        }

        /// <summary>
        /// Marks the device ECG as missing, clears its short address and removes it from the
        /// unassigned list. Remove does nothing if the item was not listed.
        /// </summary>
        internal void DeleteDeviceECG(DevECG theItem)
        {
            theItem.GroupIndex = Group.GROUP_MISSING;
            theItem.ShortAddress = DevECG.UNASSIGNED_ADDR;
            UnassignedDeviceECGs.Remove(theItem);
            NotifyPropertyChanged("CanDownload");
        }

        internal void UpdateECGListItems(ECG theEcg)
        {
            // An ECG belongs in FxECGs only while its group index is at least GROUP_SINGLE and its
            // type is not NotSwitchableEmergency; otherwise it is removed, which is harmless when
            // absent. The Contains check prevents duplicates, and the notification fires in every
            // case.
            if (theEcg.GroupIndex < Group.GROUP_SINGLE || theEcg.Type == (int)DevECG.LampType.NotSwitchableEmergency)
            {
                FxECGs.Remove(theEcg);
            }
            else if (!FxECGs.Contains(theEcg))
            {
                Utils.SortedInsert(FxECGs, theEcg);
            }
            NotifyPropertyChanged("FxECGs");
        }

        /// <summary>
        /// Runs only once; later calls do nothing. PersistData runs first, while all child objects
        /// are still in place, and the arrays are released only afterwards.
        /// </summary>
        public override void Dispose()
        {
            if (!mIsDisposed)
            {
                mIsDisposed = true;
                PersistData();
                if (UnassignedDeviceECGs != null)
                {
                    UnassignedDeviceECGs.Clear();
                    UnassignedDeviceECGs = null;
                }
                if (mDevItems != null)
                {
                    for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                    {
                        mDevItems[i].Dispose();
                        mDevItems[i] = null;
                    }
                    mDevItems = null;
                }

                if (mECGItems != null)
                {
                    for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                    {
                        mECGItems[i].Dispose();
                        mECGItems[i] = null;
                    }
                    mECGItems = null;
                }
                if (mGroupItems != null)
                {
                    for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
                    {
                        mGroupItems[i].Dispose();
                        mGroupItems[i] = null;
                    }
                    mGroupItems = null;
                }
                base.Dispose();
            }
        }

        /// <summary>
        /// Default setup when no XML has been loaded. It resets ECG state, subscribes to every
        /// ECG's group and mapping events, and lists every ECG in FxECGs without the group and type
        /// filter that UpdateECGListItems applies; the first group or mapping event on an ECG
        /// applies that filter. Throws once the object is disposed.
        /// </summary>
        public void Initialize()
        {
            if (mIsDisposed) throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            InitEcgs();

            foreach (var itr in mECGItems)
            {
                itr.OnGroupChanged += Ecg_GroupOrMappingChanged;
                itr.OnMappingChanged += Ecg_GroupOrMappingChanged;
                FxECGs.Add(itr);
            }
        }

        /// <summary>
        /// Loads a document produced by Serialize. Groups are read first, then device ECGs (which
        /// fill the unassigned list), then ECGs, whose state flags are checked against the device
        /// ECGs already loaded; that comparison is why device ECGs are read before ECGs. Any
        /// exception is shown in a message box and not rethrown, and mBlobLoaded is set in every
        /// case.
        /// </summary>
        public void Initialize(XmlNode xmlNode, IProgressIndicator theIndicator)
        {
            if (mIsDisposed) throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));

            // A null node, or a root not named XML_ROOTNAME, returns before the try block, so
            // nothing is loaded and mBlobLoaded stays unchanged.
            if (xmlNode == null || xmlNode.Name != XML_ROOTNAME) return;

            try
            {
                theIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_INITIALIZE_OBJECTS", "Initialize Objects"));
                // CanRestore keeps its current value when the attribute is missing or not a valid
                // bool. bool.TryParse accepts the "True" and "False" text that Serialize writes.
                var attrCanRestore = xmlNode.Attributes[XML_ATTR_CANRESTORE];
                if (attrCanRestore != null)
                {
                    bool canRestore;
                    if (attrCanRestore.Value != null && bool.TryParse(attrCanRestore.Value, out canRestore))
                    {
                        CanRestore = canRestore;
                    }
                }
                // All ECG slots and the bound lists are reset, so nothing from a previous load
                // survives for entries missing from the document.
                InitEcgs();
                var node = xmlNode[XML_NODE_GROUPS];
                if (node != null)
                {
                    foreach (XmlElement childnode in node.ChildNodes)
                    {
                        int groupIndex;
                        var attrGroupIndex = childnode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        // Each child must carry a parseable index within the array bounds; other
                        // children are skipped silently. The foreach casts children to XmlElement,
                        // so a comment or text node in this section throws and ends the load
                        // through the outer catch.
                        if (attrGroupIndex != null && !string.IsNullOrEmpty(attrGroupIndex.Value) &&
                            int.TryParse(attrGroupIndex.Value, out groupIndex) && groupIndex >= 0 && groupIndex < Groups.Length)
                        {
                            Groups[groupIndex].InitWithXml(this, childnode);
                        }
                    }
                }
                theIndicator.ShowProgress(20);

                node = xmlNode[XML_NODE_DEVECGS];
                if (node != null)
                {
                    foreach (XmlElement childnode in node.ChildNodes)
                    {
                        int devecgIndex;
                        var attrIndex = childnode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (attrIndex != null && !string.IsNullOrEmpty(attrIndex.Value) &&
                            int.TryParse(attrIndex.Value, out devecgIndex) &&
                            devecgIndex >= 0 && devecgIndex < DevECG.MAX_ECG_COUNT)
                        {
                            DevECG devecg = mDevItems[devecgIndex];
                            devecg.InitWithXml(this, childnode);
                            // Only device ECGs loaded as GROUP_UNASSIGNED are listed. They are
                            // added in document order with Add, not SortedInsert.
                            if (devecg.GroupIndex == Group.GROUP_UNASSIGNED)
                            {
                                UnassignedDeviceECGs.Add(devecg);
                            }
                        }
                    }
                }
                theIndicator.ShowProgress(30);

                node = xmlNode[XML_NODE_ECGS];
                if (node != null)
                {
                    foreach (XmlElement childnode in node.ChildNodes)
                    {
                        int ecgIndex;
                        var attrIndex = childnode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (attrIndex != null && !string.IsNullOrEmpty(attrIndex.Value) &&
                            int.TryParse(attrIndex.Value, out ecgIndex) &&
                            ecgIndex >= 0 && ecgIndex < ECGs.Length)
                        {
                            ECG ecg = ECGs[ecgIndex];
                            ecg.InitWithXml(this, childnode);
                            // Checks a saved Assigned flag against the device ECG link. The flag
                            // stands only if the ECG is linked, its ShortAddress equals the device
                            // ECG's Index, and that device ECG's group index is not above
                            // GROUP_SINGLE. Otherwise the flag drops to NotPresent (type below 0
                            // or own group above GROUP_SINGLE) or to NotAssigned.
                            if (ecg.StateFlag == ECG.CommissioningFlag.Assigned)
                            {
                                if (!ecg.IsAssigned || ecg.ShortAddress != ecg.DeviceEcg.Index || ecg.DeviceEcg.GroupIndex > Group.GROUP_SINGLE)
                                {
                                    ecg.StateFlag = (ecg.Type < 0 || ecg.GroupIndex > Group.GROUP_SINGLE) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                                }
                            }
                            else if (ecg.StateFlag == ECG.CommissioningFlag.NotPresent)
                            {
                                // A NotPresent ECG with a known type (0 or more) becomes
                                // NotAssigned.
                                if (ecg.Type >= 0)
                                    ecg.StateFlag = (ecg.IsAssigned) ? ECG.CommissioningFlag.NotAssigned : ECG.CommissioningFlag.NotAssigned;
                            }
                            else if (ecg.StateFlag != ECG.CommissioningFlag.NotAssigned && ecg.Type < 0)
                            {
                                // For an ECG whose type is below 0, any flag other than
                                // NotAssigned, including PlanAssign and PlanUnassign, becomes
                                // NotPresent.
                                ecg.StateFlag = ECG.CommissioningFlag.NotPresent;
                            }
                            // A link that is still Assigned becomes PlanAssign, so it shows as
                            // pending again, when the group index differs, the ECG's ShortAddress
                            // differs from the device ECG's Index, or the device ECG's
                            // ShortAddress differs from this ECG's Index.
                            if (ecg.IsAssigned && ecg.StateFlag == ECG.CommissioningFlag.Assigned)
                            {
                                if (ecg.GroupIndex != ecg.DeviceEcg.GroupIndex ||
                                    ecg.ShortAddress != ecg.DeviceEcg.Index ||
                                    ecg.Index != ecg.DeviceEcg.ShortAddress)
                                {
                                    ecg.StateFlag = ECG.CommissioningFlag.PlanAssign;
                                }
                            }
                        }
                    }
                }
                NotifyPropertyChanged("Groups");
                theIndicator.ShowProgress(40);

                // The handlers attached here are not invoked by the loading above. FxECGs is
                // filled in array order with the same filter that UpdateECGListItems uses.
                foreach (var ecg in mECGItems)
                {
                    ecg.OnGroupChanged += Ecg_GroupOrMappingChanged;
                    ecg.OnMappingChanged += Ecg_GroupOrMappingChanged;
                    if (ecg.GroupIndex >= Group.GROUP_SINGLE && ecg.Type != (int)DevECG.LampType.NotSwitchableEmergency) FxECGs.Add(ecg);
                }

                theIndicator.ShowProgress(60);

                node = xmlNode[XML_NODE_SCENES];
                if (node != null)
                {
                    foreach (XmlElement childnode in node.ChildNodes)
                    {
                        // A scene node that throws is skipped and its exception discarded, so one
                        // bad entry does not stop the other scenes from loading.
                        try
                        {
                            int sceneIndex;
                            var attrIndex = childnode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attrIndex != null && !string.IsNullOrEmpty(attrIndex.Value) &&
                                int.TryParse(attrIndex.Value, out sceneIndex) &&
                                sceneIndex >= 0 && sceneIndex < Scenes.Count)
                            {
                                Scenes[sceneIndex].InitWithXml(this, childnode);
                            }
                        }
                        catch { }
                    }
                    // The first scene becomes active only when a scenes section exists. The
                    // explicit notification repeats the one the setter raises on a change, so
                    // listeners hear it even when scene 0 was already active.
                    if (mSceneItems != null && mSceneItems.Count > 0)
                    {
                        ActiveScene = mSceneItems[0];
                        NotifyPropertyChanged("ActiveScene");
                    }
                }
                theIndicator.ShowProgress(70);
                node = xmlNode[XML_NODE_TEMPLATES];
                if (node != null)
                {
                    foreach (XmlElement childnode in node.ChildNodes)
                    {
                        // Same per-node isolation as for scenes: a template node that throws is
                        // skipped.
                        try
                        {
                            int tplIndex;
                            var attrIndex = childnode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attrIndex != null && !string.IsNullOrEmpty(attrIndex.Value) &&
                                int.TryParse(attrIndex.Value, out tplIndex) && tplIndex >= 0 && tplIndex < MAX_TEMPLATES)
                            {
                                Templates[tplIndex].InitWithXml(this, childnode);
                            }
                        }
                        catch { }
                    }
                }
                // Unlike scenes, the active template is reset even without a templates section.
                // The Templates getter in the loop may have built the list; otherwise
                // mTemplateItems can still be null and this step is skipped.
                if (mTemplateItems != null && mTemplateItems.Count > 0)
                {
                    ActiveTemplate = mTemplateItems[0];
                    NotifyPropertyChanged("ActiveTemplate");
                }

                return;
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                // Records that loading was attempted, so a later IsInitialized = true keeps
                // whatever was loaded.
                mBlobLoaded = true;
            }
        }

        /// <summary>
        /// Shared handler for group and mapping changes on every ECG. It re-evaluates whether the
        /// sending ECG belongs in FxECGs.
        /// </summary>
        void Ecg_GroupOrMappingChanged(object sender, EventArgs e)
        {
            UpdateECGListItems(sender as ECG);
        }

        /// <summary>
        /// Sends a command, opening a temporary connection through ChannelManager when none is
        /// given; that connection is disposed when the call returns. With a connection, the call
        /// forwards to the overload below with no follow-up action.
        /// </summary>
        public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection = null)
        {
            if (theConnection == null)
            {
                using (var connection = mChannelManager.GetConnection(ObjIndex, true))
                {
                    return SendCommand(theCommand, connection);
                }
            }
            else return SendCommand(theCommand, theConnection, null);
        }

        public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection, Func<DeviceConnection, bool> theAction)
        {
            // Returns false without writing when the command is None or there is no connection.
            // The struct is serialized with Utils.ToByteArray and written as one element of the
            // command property. The result is true only if the write succeeded and, when theAction
            // is given, it also returned true on the same connection.
            if (theCommand.Cmd != ETSParameters.DeviceCommand.None && theConnection != null)
            {
                var data = Utils.ToByteArray(theCommand);
                if (theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeCommand, data, 1))
                {
                    if (theAction != null)
                    {
                        return theAction(theConnection);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same pattern for the extended command property, without a follow-up action.
        /// </summary>
        public bool SendCommand(ETSParameters.CommandExtProp theCommand, DeviceConnection theConnection)
        {
            if (theCommand.CmdFunc != ETSParameters.DeviceExtCommand.None && theConnection != null)
            {
                var data = Utils.ToByteArray(theCommand);
                if (theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeExtCommand, data, 1))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls the command property until its first byte is 0x00 or 0xFF, or until the time limit
        /// passes. A timeout of 0 means a 120-second limit with 5-second pauses; otherwise the
        /// pause equals the timeout capped at 5 seconds, so 3 gives 3-second pauses and a 3-second
        /// limit, and 60 gives 5-second pauses. Only a final first byte of 0x00 returns true. On
        /// timeout theResult is null; otherwise it holds the last record read.
        /// </summary>
        public bool WaitForResult(DeviceConnection theConnection, int theTimeoutSeconds, IProgressIndicator theProgressIndicator, out byte[] theResult, string theMessage = null)
        {
            byte[] results = null;
            DateTime startTime = DateTime.Now;
            TimeSpan maxTime = new TimeSpan(0, 0, theTimeoutSeconds == 0 ? 120 : theTimeoutSeconds);
            int sleepTime = (theTimeoutSeconds == 0 ? 5 : theTimeoutSeconds) * 1000;
            sleepTime = Math.Min(5000, sleepTime);
            // Progress starts at 60 and grows by 5 per poll; it is not capped here.
            int completion = 60;
            try
            {
                IsBusy = true;
                // A null or empty read keeps the loop going.
                while (results == null || results.Length == 0 || (results[0] != 0xFF && results[0] != 0x00))
                {
                    theProgressIndicator.ShowProgress(completion);
                    completion += 5;
                    System.Threading.Thread.Sleep(sleepTime);
                    results = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeCommand, 1);
                    // When a format string is given, bytes 1 and 2 of the reply fill its {0} and
                    // {1} placeholders on each poll.
                    if (!string.IsNullOrEmpty(theMessage) && results != null && results.Length >= 3)
                    {
                        theProgressIndicator.ShowProgress(completion, string.Format(theMessage, results[1].ToString(), results[2].ToString()));
                    }
                    // Elapsed time is checked after each read. A reply read after the limit is
                    // therefore replaced by null, even if it was final, and the call reports a
                    // timeout.
                    if (DateTime.Now.Subtract(startTime) >= maxTime)
                    {
                        results = null;
                        break;
                    }
                }
            }
            finally
            {
                // IsBusy is cleared on exit even if the caller had set it before the call.
                IsBusy = false;
            }
            theResult = results;
            if (results != null && results[0] == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Same wait as WaitForResult, with the reply discarded.
        /// </summary>
        public bool WaitForAnswer(DeviceConnection theConnection, int theTimeoutSeconds, IProgressIndicator theProgressIndicator, string theMessage = null)
        {
            byte[] dummy;
            return WaitForResult(theConnection, theTimeoutSeconds, theProgressIndicator, out dummy, theMessage);
        }

        /// <summary>
        /// Variant for the extended command property, with a fixed 2-second pause and no default
        /// for theTimeoutSeconds. A timeout of 0 makes the first elapsed-time check succeed, so the
        /// method returns false after one read. Success again requires a final first byte of 0x00;
        /// 0xFF ends the loop with false.
        /// </summary>
        public bool WaitForExtAnswer(DeviceConnection theConnection, int theTimeoutSeconds, IProgressIndicator theProgressIndicator, string theMessage)
        {
            byte[] extResults = null;
            DateTime startTime = DateTime.Now;
            TimeSpan maxTime = new TimeSpan(0, 0, theTimeoutSeconds);
            int completion = 60;
            try
            {
                IsBusy = true;
                while (extResults == null || extResults.Length == 0 || (extResults[0] != 0xFF && extResults[0] != 0x00))
                {
                    theProgressIndicator.ShowProgress(completion);
                    completion += 5;
                    System.Threading.Thread.Sleep(2000);
                    extResults = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeExtCommand, 1);
                    if (!string.IsNullOrEmpty(theMessage) && extResults != null && extResults.Length >= 3)
                    {
                        theProgressIndicator.ShowProgress(completion, string.Format(theMessage, extResults[1].ToString(), extResults[2].ToString()));
                    }
                    if (DateTime.Now.Subtract(startTime) >= maxTime)
                    {
                        return false;
                    }
                }
            }
            finally
            {
                IsBusy = false;
            }
            if (extResults != null)
                return (extResults[0] == 0);
            return false;
        }

        /// <summary>
        /// Builds the device ECG property table by writing each device ECG's ToPropertyBytes in
        /// slot order into a buffer of the property's total size, then writes it as MAX_ECG_COUNT
        /// elements. The MemoryStream wraps a fixed array, so bytes beyond that size throw
        /// NotSupportedException, and a shorter total leaves the rest zero.
        /// </summary>
        public void WriteEcgPropTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_WRITE_ECG", "Writing ECG property table..."));

            var propTable = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop)];
            using (var stream = new System.IO.MemoryStream(propTable))
            {
                foreach (var itr in mDevItems)
                {
                    var mem = itr.ToPropertyBytes();
                    stream.Write(mem, 0, mem.Length);
                }
            }

            theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, propTable, DevECG.MAX_ECG_COUNT);
        }

        /// <summary>
        /// Returns whether the firmware reported for the connection has the KNX scene mapping
        /// table. ReadScenes and WriteScenes use this to decide whether that table is read or
        /// written.
        /// </summary>
        public bool HasKnxSceneMap(DeviceConnection theConnection = null)
        {
            return mChannelManager.GetFirmware(theConnection).HasSceneKnxMap;
        }

        /// <summary>
        /// Replaces every scene's items with the device's scene table. It reads the per-scene
        /// assignment table and, if supported, the KNX mapping table, checking their total lengths.
        /// It then reads group-value records one at a time by position, until a short read, a scene
        /// index of 0xFF, or MAX_SCENES times MAX_ECG_COUNT records. Collection changes are
        /// marshalled through UIAction.DoInvoke.
        /// </summary>
        public void ReadScenes(DeviceConnection theConnection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true)
        {
            if (theConnection == null) return;
            var wasBusy = IsBusy;
            IsBusy = true;

            try
            {
                // Upper bound on records: MAX_SCENES (16) times MAX_ECG_COUNT.
                int maxSceneItems = MAX_SCENES * DevECG.MAX_ECG_COUNT;
                int progress = 10;
                bool hasKnxSceneMap = HasKnxSceneMap(theConnection);
                Trace.Enter("ReadScenes");
                progressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_READSCENES", "Read scenes..."));

                var bytesAssignScenes = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_Assign, MAX_SCENES);
                byte[] bytesKnxSceneAssign = null;

                if (hasKnxSceneMap)
                {
                    bytesKnxSceneAssign = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap, MAX_SCENES);
                    // A mapping or assignment table of the wrong size returns before any scene is
                    // touched; the finally block still adjusts IsBusy.
                    if (bytesKnxSceneAssign == null || DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap) != bytesKnxSceneAssign.Length) return;
                }
                if (bytesAssignScenes == null || DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_Assign) != bytesAssignScenes.Length) return;

                // Scenes without records on the device keep the cleared state, with a KNX number
                // equal to index + 1; for example, scene index 4 gets KNX scene 5.
                UIAction.DoInvoke(() =>
                {
                    for (int i = 0; i < MAX_SCENES; i++)
                    {
                        var scene = Scenes[i];
                        scene.KnxSceneNumber = i + 1;
                        scene.Items.Clear();
                    }
                });
                int currentScene = -1;

                // Positions are one-based element indices into the group-value property.
                for (UInt16 pos = 1; pos <= maxSceneItems; pos++)
                {
                    var bytesGroupValue = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_GroupValue, pos, 1);
                    if (bytesGroupValue == null || bytesGroupValue.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_GroupValue)) break;
                    int sceneIndex = bytesGroupValue[0];

                    // Scene indices from MAX_SCENES up to 0xFE are skipped and reading continues;
                    // 0xFF ends the table.
                    if (sceneIndex < MAX_SCENES)
                    {
                        var scene = Scenes[sceneIndex];
                        // Fade time and KNX number are taken once per run of consecutive records
                        // for the same scene, and progress advances by one per such run.
                        if (currentScene != sceneIndex)
                        {
                            if (hasKnxSceneMap) scene.KnxSceneNumber = bytesKnxSceneAssign[sceneIndex];
                            scene.ColorFadeTime = (Templates.ColourFadeIn)bytesAssignScenes[sceneIndex];
                            currentScene = sceneIndex;
                            progress++;
                            progressIndicator.ShowProgress(progress);
                        }

                        WpfColorPicker.Base.ColorValueType colorType = WpfColorPicker.Base.ColorValueType.NoColor;

                        ControllerItem item = null;

                        // Byte 1 selects the target. Values below MAX_GROUP_COUNT address a group;
                        // values from MAX_GROUP_COUNT up to MAX_GROUP_COUNT + MAX_ECG_COUNT − 1
                        // address ECG (value − MAX_GROUP_COUNT), so MAX_GROUP_COUNT + 5 gives
                        // ECGs[5]. Anything larger skips the record.
                        int target = bytesGroupValue[1];
                        if (target < Group.MAX_GROUP_COUNT)
                        {
                            item = Groups[target];
                            if (Groups[target].HasColorECG)
                                colorType = Groups[target].DefaultColorType;
                        }
                        else if (target < DevECG.MAX_ECG_COUNT + Group.MAX_GROUP_COUNT)
                        {
                            ECG ecg = ECGs[target - Group.MAX_GROUP_COUNT];
                            // An ECG whose GroupIndex is below MAX_GROUP_COUNT is skipped, so only
                            // ECGs with a group index at or above that value become individual
                            // scene items.
                            if (ecg.GroupIndex < Group.MAX_GROUP_COUNT)
                                continue;
                            item = ecg;
                            if (ecg.IsColorLed)
                                colorType = ecg.DefaultColorType;
                        }
                        else continue;


                        Scenes.SceneItem sceneItem = new Scenes.SceneItem();
                        var settingFlag = Dali.DcaApp.Scenes.SettingFlags.None;
                        // Bit 0 of byte 7 sets KeepColor and bit 1 adds KeepValue; a byte of 0x03
                        // gives KeepColor | KeepValue.
                        if ((bytesGroupValue[7] & 0x01) != 0) settingFlag = Dali.DcaApp.Scenes.SettingFlags.KeepColor;
                        if ((bytesGroupValue[7] & 0x02) != 0) settingFlag |= Dali.DcaApp.Scenes.SettingFlags.KeepValue;

                        sceneItem.Item = item;
                        sceneItem.SettingFlag = settingFlag;
                        // Byte 2 is the value. Bytes 3 to 6 are decoded as a colour only when the
                        // target has a colour type; otherwise they are ignored.
                        sceneItem.Value = bytesGroupValue[2];

                        if (colorType != WpfColorPicker.Base.ColorValueType.NoColor)
                            sceneItem.ColorValue.FromRaw(colorType, new byte[] { bytesGroupValue[3], bytesGroupValue[4], bytesGroupValue[5], bytesGroupValue[6] });
                        // The scene and item are captured per iteration, so each DoInvoke adds its
                        // own SceneItem to the scene chosen above.
                        UIAction.DoInvoke(() =>
                        {
                            scene.Items.Add(sceneItem);
                        });
                    }
                    else if (sceneIndex == 0xff)
                        break;
                }

                progressIndicator.ShowProgress(100);
                return;
            }
            catch (Exception ex)
            {
                progressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                // IsBusy ends true if it was already busy or waitOnConfirmation is true (the
                // default). In that case the caller has to clear it, as Upload does in its finally
                // block.
                IsBusy = wasBusy | waitOnConfirmation;
                Trace.Leave("ReadScenes");
            }
        }

        /// <summary>
        /// Builds three tables from the scene list: per-scene assignment bytes, group-value records
        /// and, when supported, KNX scene numbers. It then writes them with pauses, in the order
        /// KNX map, assignment, group values. Returns true only when all writes ran without
        /// exception; declining a confirmation dialog returns false before anything is written.
        /// </summary>
        public bool WriteScenes(DeviceConnection connection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true)
        {
            bool ret = false;
            if (connection == null) return ret;
            IsBusy = true;
            try
            {
                Trace.Enter("WriteScenes");
                byte[] assignScenes = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_Assign)];
                byte[] sceneItems = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_GroupValue)];
                byte[] knxAssignScenes = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap)];
                int sceneItemCount = 0;
                ulong knxSceneMap = 0;

                bool hasKnxSceneMap = HasKnxSceneMap(connection);
                // Without KNX map support the user is asked first. Cancel returns before anything
                // is written, though the finally block still runs.
                if (!hasKnxSceneMap)
                {
                    string msg = XmlLangDictionary.Get("MSGBOX_TEXT_SCENEMAP_UNKNOWN", "KNX scene association is not supported by this firmware version.\nIf you continue download the association will be ignored.");
                    if (ChannelManager.Context.View.ShowMessageBox(msg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                }

                using (var bytes = new System.IO.MemoryStream(assignScenes))
                using (var items = new System.IO.MemoryStream(sceneItems))
                {
                    for (int scIndex = 0; scIndex < MAX_SCENES; scIndex++)
                    {
                        var scene = Scenes[scIndex];
                        var mem = scene.ToPropertyBytes();
                        bytes.Write(mem, 0, mem.Length);
                        if (hasKnxSceneMap)
                        {
                            // Valid KNX numbers are 1 to 64, one bit each in a 64-bit mask. A
                            // number outside that range is replaced by index + 1 on the scene
                            // itself and is not added to the mask, so it is not checked for
                            // collisions.
                            if (scene.KnxSceneNumber > 0 && scene.KnxSceneNumber <= 64)
                            {
                                // Subtraction binds tighter than shift, so this is 1 <<
                                // (KnxSceneNumber − 1); KNX scene 3 gives bit 2, value 4. A second
                                // scene with number 3 finds that bit set and asks the user whether
                                // to continue.
                                ulong m = 1UL << scene.KnxSceneNumber - 1;
                                if ((m & knxSceneMap) != 0)
                                {
                                    var confirmMsg = string.Format(XmlLangDictionary.Get("MSGBOX_FMT_SCENEMAP_INUSE", "The scene '{0}' has a knx association {1} which is already in use.\nContinue download?"), scene.Name, scene.KnxSceneNumber);
                                    if (ChannelManager.Context.View.ShowMessageBox(confirmMsg, XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.No)
                                    {
                                        return false;
                                    }
                                }
                                knxSceneMap |= m;
                                knxAssignScenes[scIndex] = (byte)scene.KnxSceneNumber;
                            }
                            else
                            {
                                scene.KnxSceneNumber = scIndex + 1;
                                knxAssignScenes[scIndex] = (byte)scene.KnxSceneNumber;
                            }

                            if (scene.Items.Count > 0)
                            {
                                sceneItemCount += scene.Items.Count;
                                var sortedScenes = new System.Collections.Generic.List<Scenes.SceneItem>(scene.Items);
                                // Items are written sorted by ItemTypeIndex. List.Sort is not
                                // stable, so items with equal ItemTypeIndex may change relative
                                // order. Each record carries its scene index, which is how
                                // ReadScenes assigns records back to scenes.
                                sortedScenes.Sort((a, b) => { return (a.ItemTypeIndex < b.ItemTypeIndex) ? -1 : (a.ItemTypeIndex > b.ItemTypeIndex) ? 1 : 0; });
                                foreach (var scitm in sortedScenes)
                                {
                                    mem = scitm.ToPropertyBytes(scIndex);
                                    items.Write(mem, 0, mem.Length);
                                }
                            }
                        }
                        else
                        {
                            // Without map support, every scene's KNX number is reset to its index
                            // + 1 in the model, and the mapping table is filled but not written.
                            scene.KnxSceneNumber = scIndex + 1;
                            knxAssignScenes[scIndex] = (byte)scene.KnxSceneNumber;

                            if (scene.Items.Count > 0)
                            {
                                sceneItemCount += scene.Items.Count;
                                var sortedScenes = new System.Collections.Generic.List<Scenes.SceneItem>(scene.Items);
                                sortedScenes.Sort((a, b) => { return (a.ItemTypeIndex < b.ItemTypeIndex) ? -1 : (a.ItemTypeIndex > b.ItemTypeIndex) ? 1 : 0; });
                                foreach (var scitm in sortedScenes)
                                {
                                    mem = scitm.ToPropertyBytes(scIndex);
                                    items.Write(mem, 0, mem.Length);
                                }
                            }
                        }
                    }
                }
                // If the records do not fill the table, one extra record of 0xFF bytes is appended
                // and counted. With 3 items of length L, bytes 3L to 4L−1 become 0xFF and 4
                // elements are written. ReadScenes stops at such a record because its scene index
                // byte is 0xFF. A completely full table gets no terminator.
                var sceneItemLength = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_GroupValue);
                int sceneItemForceLength = sceneItemCount * sceneItemLength;
                if (sceneItemForceLength < sceneItems.Length)
                {
                    ++sceneItemCount; // Must reserve empty space at end for overwriting/deleting stale scene data on device
                    for (int emptyOffset = 0; emptyOffset < sceneItemLength && sceneItemForceLength < sceneItems.Length; emptyOffset++)
                    {
                        sceneItems[sceneItemForceLength++] = 0xFF;
                    }
                }

                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITESCENES", "Write Scenes..."));

                if (hasKnxSceneMap)
                {
                    System.Threading.Thread.Sleep(250);
                    // If the device reports a size of 0 for the KNX map table, the table size is
                    // set to its full byte count before the map is written.
                    if (connection.ReadPropertyTableSize(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap) == 0)
                    {
                        connection.WritePropertyTableSize(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap, DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap));
                        System.Threading.Thread.Sleep(250);
                    }
                    connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap, knxAssignScenes, MAX_SCENES);
                }
                System.Threading.Thread.Sleep(500);
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_Assign, assignScenes, MAX_SCENES);
                progressIndicator.ShowProgress(50);
                System.Threading.Thread.Sleep(500);
                // Only sceneItemCount elements are written, not the whole buffer, so the write
                // length follows the item count plus the terminator.
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_GroupValue, sceneItems, (UInt16)sceneItemCount);
                ret = true;
                progressIndicator.ShowProgress(60);
            }
            catch (Exception ex)
            {
                progressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                // IsBusy is set to waitOnConfirmation regardless of its earlier value; Restore
                // passes false.
                IsBusy = waitOnConfirmation;
                Trace.Leave("WriteScenes");
            }
            return ret;
        }

        /// <summary>
        /// Reloads all templates from the device. It reads the member assignment table, then clears
        /// commands and members and re-enables every template. Command records are read by position
        /// until a short read, a template index of MAX_TEMPLATES or more, or MAX_TPL_COMMANDS
        /// positions. Members are applied from the assignment table last, and the command counter
        /// is replaced with the total read.
        /// </summary>
        public void ReadTemplates(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            if (theConnection == null) return;
            var wasBusy = IsBusy;
            IsBusy = true;
            try
            {
                Trace.Enter("ReadTemplates");
                int progress = 10;
                theProgressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_READTEMPLATES", "Read Templates..."));
                // The member assignment table is read first; a wrong length returns before any
                // template is cleared.
                byte[] bytesColourC_Assign = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, MAX_TEMPLATES);
                if (bytesColourC_Assign == null || DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeColourC_Assign) != bytesColourC_Assign.Length)
                    return;
                // The Templates getter here builds the list if needed; the loop below then indexes
                // mTemplateItems directly.
                UIAction.DoInvoke(() =>
                {
                    foreach (var t in Templates)
                    {
                        t.Commands.Clear();
                        t.Members.Clear();
                        t.Mode = Dali.DcaApp.Templates.TplMode.Enabled;
                    }
                });
                int cmdTarget = -1;
                int cmdCount = 0;
                ushort pos = 1;
                while (pos <= MAX_TPL_COMMANDS)
                {
                    // Read all commands
                    byte[] bytesColourCEvent = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Event, pos, 1);
                    if (bytesColourCEvent == null || bytesColourCEvent.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Event)) break;
                    int tplIndex = bytesColourCEvent[0];
                    byte cmd = bytesColourCEvent[1];
                    // A template index of MAX_TEMPLATES or more, including 0xFF, ends the command
                    // table.
                    if (tplIndex >= MAX_TEMPLATES) break;
                    // Records with command 0 or above MaxTplFunc are skipped without ending the
                    // read.
                    if (cmd == 0 || cmd > (byte)Dali.DcaApp.Templates.TplUtils.MaxTplFunc)
                    {
                        // New template, but no command
                        ++pos;
                        continue;
                    }
                    // Bytes 2 to 5 go to setValue, byte 6 to setFadeTime, byte 7 to setWeekdays,
                    // and bytes 8 and 9 to setDayTime. Byte 9 also carries the template flags read
                    // below.
                    var tplCmd = new Templates.TplCmd(mTemplateItems[tplIndex], (Templates.TplFunc)cmd);
                    tplCmd.setValue(new byte[] { bytesColourCEvent[2], bytesColourCEvent[3], bytesColourCEvent[4], bytesColourCEvent[5] })
                        .setFadeTime(bytesColourCEvent[6])
                        .setWeekdays(bytesColourCEvent[7])
                        .setDayTime(bytesColourCEvent[8], bytesColourCEvent[9]);

                    UIAction.DoInvoke(() =>
                    {
                        mTemplateItems[tplIndex].Commands.Add(tplCmd);
                    });
                    ++cmdCount;
                    // Mode and overwrite flag are read from the first record of each run of
                    // records for one template; later records in the same run are not checked.
                    if (cmdTarget != tplIndex)
                    {
                        Templates.TplMode mode;
                        try
                        {
                            // Bits 7–6 of byte 9 give the mode (0–3) and bit 5 the overwrite flag;
                            // for example, 0xA0 gives mode 2 and overwritable.
                            mode = (Templates.TplMode)((bytesColourCEvent[9] >> 6) & 0x03);
                        }
                        catch { mode = Dali.DcaApp.Templates.TplMode.Enabled; }
                        if (mTemplateItems[tplIndex].Mode != mode) mTemplateItems[tplIndex].Mode = mode;
                        mTemplateItems[tplIndex].IsOverwritable = ((bytesColourCEvent[9] & 0x20) != 0);
                        cmdTarget = tplIndex;
                        progress += 5;
                        theProgressIndicator.ShowProgress(progress);
                    }
                    ++pos;
                }
                // Members are set from the assignment table, and the command count is replaced
                // with the number of commands actually added.
                UIAction.DoInvoke(() =>
                {
                    for (int i = 0; i < MAX_TEMPLATES; i++)
                    {
                        mTemplateItems[i].SetMembers(bytesColourC_Assign, i);
                    }
                    UpdateTplCmdCount(cmdCount, true);
                });
                return;
            }
            catch (Exception ex)
            {
                theProgressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                theProgressIndicator.ShowProgress(100);
                // IsBusy returns to its value from before the call, unlike in ReadScenes.
                IsBusy = wasBusy;
                Trace.Leave("ReadTemplates");
            }
        }

        /// <summary>
        /// Default form: no effect mode, and IsBusy is left set afterwards.
        /// </summary>
        public bool WriteTemplates(DeviceConnection connection, IProgressIndicator progressIndicator)
        {
            return WriteTemplates(connection, progressIndicator, false, true);
        }

        /// <summary>
        /// Validates colour compatibility, then writes all templates' commands as one table sorted
        /// by hour, minute and function. The member table follows, with one fixed-size block per
        /// template. Each command record encodes its template's mode and overwrite flag. Returns
        /// false when validation is declined or an exception occurs.
        /// </summary>
        public bool WriteTemplates(DeviceConnection connection, IProgressIndicator progressIndicator, bool WithEfxMode = false, bool waitOnConfirmation = true)
        {
            if (connection == null) return false;
            bool ret = false;
            bool wasBusy = IsBusy;
            IsBusy = true;
            try
            {
                Trace.Enter("WriteTemplates");
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATETPLFUNC", "Validating template functions..."));
                if (ValidateTplFunc())
                {
                    System.Collections.Generic.List<Templates.TplCmd> tmpCommands = new System.Collections.Generic.List<Templates.TplCmd>();
                    progressIndicator.ShowProgress(50, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                    foreach (var tpl in Templates)
                    {
                        if (tpl.Commands.Count > 0)
                            tmpCommands.AddRange(tpl.Commands);
                    }
                    // One slot more than there are commands, capped at MAX_TPL_COMMANDS: 10
                    // commands give 11 slots, and 300 or more give 300.
                    int cmdCount = Math.Min(tmpCommands.Count + 1, MAX_TPL_COMMANDS);
                    var bytesCmdTable = new byte[cmdCount * DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Event)];
                    // With no commands, only the single spare slot exists and nothing is sorted or
                    // serialized.
                    if (cmdCount > 1)
                    {
                        tmpCommands.Sort((a, b) =>
                        {
                            var h = a.CmdHour.CompareTo(b.CmdHour);
                            if (h != 0) return h;
                            var m = a.CmdMinute.CompareTo(b.CmdMinute);
                            if (m != 0) return m;
                            var f = a.CmdFunc.CompareTo(b.CmdFunc);
                            return f;
                        });
                        using (var bytes = new System.IO.MemoryStream(bytesCmdTable))
                        {
                            // Commands beyond MAX_TPL_COMMANDS are dropped after sorting, so the
                            // ones with the latest times are lost.
                            if (tmpCommands.Count > MAX_TPL_COMMANDS) tmpCommands.RemoveRange(MAX_TPL_COMMANDS, tmpCommands.Count - MAX_TPL_COMMANDS);
                            foreach (var tmpCmd in tmpCommands)
                            {
                                var mem = tmpCmd.ToPropertyBytes(Templates[tmpCmd.TplIndex].Mode, Templates[tmpCmd.TplIndex].IsOverwritable);

                                bytes.Write(mem, 0, mem.Length);
                            }

                        }
                    }
                    // When there are fewer commands than the maximum, the last ten bytes of the
                    // table are set to 0xFF.
                    if (tmpCommands.Count < MAX_TPL_COMMANDS)
                    {
                        int endOffset = bytesCmdTable.Length - 10;
                        while (endOffset < bytesCmdTable.Length)
                        {
                            bytesCmdTable[endOffset++] = 0xff;
                        }
                    }

                    progressIndicator.ShowProgress(70, XmlLangDictionary.Get("PROGRESS_WRITETEMPLATES", "Write Templates"));
                    connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Event, bytesCmdTable, (UInt16)cmdCount);
                    System.Threading.Thread.Sleep(500);
                    int bytePos = 0;
                    // GetMemberBytes must return at least tplMemberSize bytes per template, or
                    // Array.Copy throws; any extra bytes are ignored.
                    int tplMemberSize = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign);
                    var bytesMembers = new byte[MAX_TEMPLATES * tplMemberSize];
                    foreach (var tpl in Templates)
                    {
                        Array.Copy(tpl.GetMemberBytes(), 0, bytesMembers, bytePos, tplMemberSize);
                        bytePos += tplMemberSize;
                    }
                    progressIndicator.ShowProgress(90, XmlLangDictionary.Get("PROGRESS_WRITETPLMEMBERS", "Write Template Members"));
                    connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, bytesMembers, MAX_TEMPLATES);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                progressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                // IsBusy ends true if the caller was busy or asked to wait for confirmation.
                IsBusy = waitOnConfirmation | wasBusy;
                Trace.Leave("WriteTemplates");
            }
            return ret;
        }

        /// <summary>
        /// Serializes the extended command and forwards its Index and Target.
        /// </summary>
        public void WriteTemplateTestCommand(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, ETSParameters.CommandExtProp theCommand)
        {
            WriteTemplateTestCommand(theConnection, theProgressIndicator, Utils.ToByteArray(theCommand), theCommand.Index, theCommand.Target);
        }

        /// <summary>
        /// When theTarget is 0, the member block of template theIndex is written first, as one
        /// element at one-based position theIndex + 1. The command then goes to the extended
        /// command property. theIndex must be below MAX_TEMPLATES.
        /// </summary>
        public void WriteTemplateTestCommand(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, byte[] theCommandBytes, byte theIndex, byte theTarget)
        {
            if (theConnection == null) return;

            var wasBusy = IsBusy;
            IsBusy = true;
            try
            {
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                Trace.Enter("WriteTemplateTestCommand");

                if (theTarget == 0)
                {
                    theProgressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_WRITETPLMEMBERS", "Write Template Members..."));
                    var tpl = mTemplateItems[theIndex];
                    theProgressIndicator.ShowProgress(50);
                    theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, tpl.GetMemberBytes(), (ushort)(theIndex + 1), 1);
                }

                theProgressIndicator.ShowProgress(80, XmlLangDictionary.Get("PROGRESS_WRITEEXTCMD", "Write test command..."));
                theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeExtCommand, theCommandBytes, 1);
                theProgressIndicator.ShowProgress(100);
                // A half-second pause follows the write before IsBusy is restored.
                System.Threading.Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                theProgressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                IsBusy = wasBusy;
                Trace.Leave("WriteTemplateTestCommand");
            }
        }

        /// <summary>
        /// Checks one template command's colour function against the colour types it would drive:
        /// the given group's type or, when no group is given, the OR of DefaultColorType over all
        /// group members of the command's template. Non-colour functions always pass. On a mismatch
        /// the user decides, and Yes returns true.
        /// </summary>
        public bool ValidateTplFunc4Group(Templates.TplCmd theCmd, Group theGroup = null)
        {
            string msgFunc = string.Empty;
            bool ret = true;

            WpfColorPicker.Base.ColorValueType wantsType = WpfColorPicker.Base.ColorValueType.NoColor;
            WpfColorPicker.Base.ColorValueType functionType = Utils.ToColorValueType(theCmd.CmdFunc);

            switch (functionType)
            {
                case WpfColorPicker.Base.ColorValueType.NoColor:
                case WpfColorPicker.Base.ColorValueType.None:
                    break;
                default:
                    if (theGroup == null)
                    {
                        foreach (var itr in mTemplateItems[theCmd.TplIndex].Members)
                        {
                            var grp = itr as Group;
                            if (grp != null && grp.DefaultColorType != WpfColorPicker.Base.ColorValueType.None)
                            {
                                wantsType |= grp.DefaultColorType;
                            }
                        }
                    }
                    else
                    {
                        wantsType |= theGroup.DefaultColorType;
                    }

                    // Colour types are combined as flags, so the check fails only when the
                    // function shares no bit with any member's type.
                    if ((functionType & wantsType) == 0)
                    {
                        msgFunc += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_FUNCTYPE", "Command function {0} in template {1} is not compatible with selected member settings\n"), Utils.GetEnumDescription(theCmd.CmdFunc), theCmd.TplIndex + 1);
                        ret = ChannelManager.Context.View.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(msgFunc, 5)), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
                    }
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Runs the same check over all templates, but collects the messages and asks only once.
        /// Templates whose group members contribute no colour type are skipped. reportedType is
        /// reset per template, so each incompatible function type is reported at most once per
        /// template.
        /// </summary>
        public bool ValidateTplFunc()
        {
            string msgFunc = string.Empty;
            bool ret = true;
            foreach (var tpl in Templates)
            {
                WpfColorPicker.Base.ColorValueType wantsType = WpfColorPicker.Base.ColorValueType.NoColor;
                WpfColorPicker.Base.ColorValueType reportedType = WpfColorPicker.Base.ColorValueType.NoColor;
                foreach (var itr in tpl.Members)
                {
                    var grp = itr as Group;
                    if (grp != null && grp.DefaultColorType != WpfColorPicker.Base.ColorValueType.None)
                    {
                        wantsType |= grp.DefaultColorType;
                    }
                }
                if (wantsType != WpfColorPicker.Base.ColorValueType.NoColor)
                {
                    foreach (var itr in tpl.Commands)
                    {
                        WpfColorPicker.Base.ColorValueType functionType = Utils.ToColorValueType(itr.CmdFunc);
                        switch (functionType)
                        {
                            case WpfColorPicker.Base.ColorValueType.NoColor:
                            case WpfColorPicker.Base.ColorValueType.None:
                                break;
                            default:
                                if ((functionType & reportedType) == 0 &&
                                    (functionType & wantsType) == 0)
                                {
                                    msgFunc += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_FUNCTYPE", "Command function {0} in template {1} is not compatible with selected member settings\n"), Utils.GetEnumDescription(itr.CmdFunc), tpl.Index + 1);
                                    reportedType |= functionType;
                                }
                                break;
                        }

                    }
                }
            }
            // With no messages, no dialog appears and true is returned.
            if (msgFunc.Length > 0)
            {
                ret = ChannelManager.Context.View.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(msgFunc, 5)), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
            }
            return ret;
        }

        /// <summary>
        /// Checks a single assigned, grouped ECG against its group's colour type. Returns true when
        /// the check does not apply or passes; otherwise returns the user's Yes/No answer.
        /// </summary>
        public bool ValidateEcgType(ECG theEcg)
        {
            string msgDt8 = string.Empty;
            bool ret = true;
            if (theEcg.IsAssigned && theEcg.HasGroup && !theEcg.DeviceEcg.SupportsColorType(theEcg.Group.DefaultColorType))
            {
                msgDt8 += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), theEcg.Number, Utils.GetEnumDescription(theEcg.Group.DefaultColorType));
                ret = ChannelManager.Context.View.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), msgDt8), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
            }
            return ret;
        }

        /// <summary>
        /// Collects all colour and type mismatches before asking once. It looks for group members
        /// whose device ECG lacks the group's colour type, GROUP_SINGLE ECGs whose own colour type
        /// is unsupported, and assigned ECGs whose type does not match their device ECG. During a
        /// restore the findings are only shown, and true is returned so the restore continues.
        /// </summary>
        public bool ValidateGroupEcgTypes(bool isRestoring = false)
        {
            string msgDt8 = string.Empty;
            bool ret = true;
            foreach (var grp in mGroupItems)
            {
                var colorType = grp.DefaultColorType;
                if (grp.MembersCount > 0 && Utils.IsColorType(colorType))
                {
                    foreach (var etsEcg in grp.ECGList)
                    {
                        if (etsEcg.IsAssigned && !etsEcg.DeviceEcg.SupportsColorType(colorType))
                        {
                            msgDt8 += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), etsEcg.Number, Utils.GetEnumDescription(colorType));
                        }
                    }
                }
            }
            foreach (var ecg in mECGItems)
            {
                if (ecg.IsAssigned)
                {
                    var colorType = ecg.DefaultColorType;
                    if (Utils.IsColorType(colorType) && ecg.GroupIndex == Group.GROUP_SINGLE && !ecg.DeviceEcg.SupportsColorType(colorType))
                    {
                        msgDt8 += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTCOMPATIBLE_CTYPE", "ECG {0} colour type {1} is not compatible with assigned device ECG\n"), ecg.Number, Utils.GetEnumDescription(colorType));
                    }
                    if (!ecg.MatchType(ecg.DeviceEcg))
                    {
                        msgDt8 += string.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTCOMPATIBLE_TYPE", "ECG {0} type is not compatible with assigned device ECG {1}\n"), ecg.Number, ecg.DeviceEcg.Number);
                    }
                }

            }

            if (msgDt8.Length > 0)
            {
                if (!isRestoring)
                {
                    ret = ChannelManager.Context.View.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG type(s) and/or DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(msgDt8, 5)), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
                }
                else
                {
                    ChannelManager.Context.View.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION2", "Found incompatible ECG type(s) and/or DT-8 subtype(s):\n{0}\nPlease review commissioning data after restore done!"), Utils.TruncateLines(msgDt8, 5)), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    ret = true;
                }

            }
            return ret;
        }

        /// <summary>
        /// Writes the device ECG sync table and repairs local links against it. It then starts the
        /// device-side sync, waits up to 180 seconds for completion, verifies the property table
        /// and marks the configuration restorable. Every path ends with IsBusy false. A write that
        /// returns false skips everything after it without a message.
        /// </summary>
        public void Commissioning(DeviceConnection connection, IProgressIndicator progressIndicator, bool isRestoring = false)
        {
            if (connection == null) return;
            IsBusy = true;
            try
            {
                Trace.Enter("Commissioning");
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATEDT8", "Validating ECG types..."));
                if (ValidateGroupEcgTypes(isRestoring))
                {
                    progressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                    progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE", "Writing to device..."));
                    // One ToSyncProperty record per device ECG slot, in slot order, into a buffer
                    // of the property's total size.
                    byte[] byteArray = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeComissionSync)];
                    using (var stream = new System.IO.MemoryStream(byteArray))
                    {
                        for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                        {
                            var data = Utils.ToByteArray(DevECGs[i].ToSyncProperty());
                            stream.Write(data, 0, data.Length);
                        }
                    }
                    if (connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeComissionSync, byteArray, DevECG.MAX_ECG_COUNT))
                    {
                        // verify mapping
                        foreach (var etsEcg in mECGItems)
                        {
                            // Assigned ECGs are checked against the two cross references;
                            // unassigned ECGs become NotPresent.
                            if (etsEcg.IsAssigned)
                            {
                                // The ECG's ShortAddress should name its device ECG's slot. If it
                                // does not, and the address is a valid slot whose device ECG has
                                // that index, the link moves to that slot. If the address is valid
                                // but that slot's index differs, the address is rewritten to the
                                // current device ECG's index. An invalid address drops the link
                                // and marks the ECG NotPresent.
                                if (etsEcg.ShortAddress != etsEcg.DeviceEcg.Index)
                                {
                                    Trace.WriteLine(string.Format(XmlLangDictionary.Get("ERR_WRONG_REF", "Commissioning Error: Wrong ECG mapping, expected {0} found {1}"), etsEcg.ShortAddress, etsEcg.DeviceEcg.Index));
                                    if (DevECG.IsValid((byte)etsEcg.ShortAddress))
                                    {
                                        if (etsEcg.ShortAddress == mDevItems[etsEcg.ShortAddress].Index)
                                        {
                                            etsEcg.DeviceEcg = mDevItems[etsEcg.ShortAddress];
                                        }
                                        else
                                        {
                                            etsEcg.ShortAddress = etsEcg.DeviceEcg.Index;
                                        }
                                    }
                                    else
                                    {
                                        etsEcg.DeviceEcg = null;
                                        etsEcg.StateFlag = ECG.CommissioningFlag.NotPresent;
                                        continue;
                                    }
                                }
                                // When the device ECG reports the unassigned address and the ECG
                                // is PlanUnassign, the pending unassignment is completed by
                                // dropping the link. Other address mismatches are only traced.
                                var devECG = mDevItems[etsEcg.ShortAddress];
                                if (devECG.ShortAddress != etsEcg.Index)
                                {
                                    Trace.WriteLine(string.Format(XmlLangDictionary.Get("ERR_WRONG_ADR", "Commissioning Error: Wrong ECG short address, expected {0} found {1}"), devECG.ShortAddress, etsEcg.Index));
                                    if (devECG.ShortAddress == DevECG.UNASSIGNED_ADDR && etsEcg.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                                    {
                                        etsEcg.DeviceEcg = null;
                                        continue;
                                    }
                                }
                                // Group mismatches are only traced, and only when the ECG's group
                                // counts as assigned.
                                if (devECG.GroupIndex != etsEcg.GroupIndex && Group.IsAssigned(etsEcg.GroupIndex))
                                {
                                    Trace.WriteLine(string.Format(XmlLangDictionary.Get("ERR_WRONG_GROUP", "Commissioning Error: Wrong group index, expected {0} found {1}"), devECG.GroupIndex, etsEcg.GroupIndex));
                                }
                            }
                            else
                            {
                                etsEcg.StateFlag = ECG.CommissioningFlag.NotPresent;
                            }
                        }
                        progressIndicator.ShowProgress(40);

                        System.Threading.Thread.Sleep(500);
                        // After a short pause, PluginSync is sent. The progress message during the
                        // wait shows bytes 1 and 2 of the reply.
                        if (SendCommand(new ETSParameters.CommandProp
                        {
                            Cmd = ETSParameters.DeviceCommand.PluginSync,
                            Param1 = 0,
                            Param2 = 0
                        }, connection))
                        {
                            // Only a completed wait runs Verify and sets CanRestore. A timeout
                            // shows a message and leaves CanRestore unchanged.
                            if (WaitForAnswer(connection, 180, progressIndicator, XmlLangDictionary.Get("PROGRESS_COMMISSIONECG", "Commissioned ECGs...{0}")))
                            {
                                Verify(connection, progressIndicator);
                                CanRestore = true;
                            }
                            else
                            {
                                progressIndicator.ShowMessageBox(XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."), XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            }
                        }
                        progressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE_FIN", "Commission data to device finished."));
                    }
                }
            }
            catch (Exception ex)
            {
                progressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                IsBusy = false;
                Trace.Leave("Commissioning");
            }
        }

        /// <summary>
        /// Reads four status tables and copies them into the device ECGs and groups. Each table's
        /// length is checked; a wrong length returns early, leaving the later tables unread and the
        /// earlier ones already applied.
        /// </summary>
        public void UpdateStatusData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            Trace.Enter("UpdateStatusData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_RDDEVSTATUSDATA", "Read device status data..."));
            int offset = 0;

            var eg_status = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
            if (eg_status.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Status)) return;
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                var ecg = mDevItems[i];
                DevECG.DeviceStates newState;
                // Byte 1 of each record is converted through its decimal text. Enum.TryParse
                // accepts numeric strings, so a number outside DeviceStates still parses and is
                // stored as it is.
                if (Enum.TryParse(eg_status[offset + 1].ToString(), out newState)) ecg.State = newState;
                offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Status);
            }

            var gr_status = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Status, Group.MAX_GROUP_COUNT);
            if (gr_status.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Status)) return;
            offset = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
            {
                var grp = mGroupItems[i];
                grp.LifeTimeExceeded = (gr_status[offset] & (byte)Group.GroupMode.LifeTimeExceeded) != 0;
                // Byte 3 is scaled from 0–255 to a percentage: 128 gives 100 × 128 / 255 = 50.2,
                // rounded to 50, and 255 gives 100.
                grp.Value = (byte)Math.Round((float)(100.0 * gr_status[offset + 3] / 255.0));

                offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Status);
            }

            // The dynamic table is requested for groups plus ECGs, but only the first
            // MAX_GROUP_COUNT records are used here.
            gr_status = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn, (ushort)(Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT));
            if (gr_status.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn)) return;
            offset = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
            {
                var grp = mGroupItems[i];
                // Little-endian fields: bytes 0–3 hold the operating hours and bytes 4–5 the
                // switch count. For example, bytes 0x10 0x27 0x00 0x00 give 10000 hours.
                UInt32 hrs = ((UInt32)gr_status[offset + 3] << 24) | ((UInt32)gr_status[offset + 2] << 16) | ((UInt32)gr_status[offset + 1] << 8) | gr_status[offset + 0];
                UInt16 switches = Convert.ToUInt16((gr_status[offset + 5] << 8) | gr_status[offset + 4]);
                grp.SetOperationTime(hrs, switches);
                offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn);
            }

            gr_status = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Failure, Group.MAX_GROUP_COUNT);
            if (gr_status.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Failure)) return;
            offset = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
            {
                var grp = mGroupItems[i];
                grp.EcgCount = gr_status[offset];
                grp.ConverterCount = gr_status[offset + 1];
                grp.LampFailCount = gr_status[offset + 2];
                grp.EcgFailCount = gr_status[offset + 3];
                grp.ConverterFailCount = gr_status[offset + 4];
                // The failure rate uses the same 0–255 to percent scaling as the group value.
                grp.FailRate = (byte)Math.Round((float)(100.0 * gr_status[offset + 5] / 255.0));

                offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Failure);
            }
            theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_RDDEVSTATUSDATA", "Read device status data..."));
            Trace.Leave("UpdateStatusData");
        }

        /// <summary>
        /// Reads back the device ECG property table and compares each slot with the local model,
        /// updating the linked ECG's StateFlag. Each mismatch asks whether to abort until the user
        /// answers Yes. After that no more questions appear, while comparisons and flag updates
        /// continue for all slots.
        /// </summary>
        private void Verify(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            bool ok = true;
            Trace.Enter("Verify");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_VERIFYDATA", "Verify data"));

            var bytesprop = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
            if (bytesprop.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop)) return;

            for (int devidx = 0; devidx < DevECG.MAX_ECG_COUNT; devidx++)
            {
                // Each record is ByteCount bytes long: type, subtype, raw group byte (converted
                // with Group.ToIndex) and short address.
                int i = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Prop) * devidx;
                var devecg = mDevItems[devidx];
                byte type = bytesprop[i];
                byte sdt = bytesprop[i + 1];
                byte grp = (byte)Group.ToIndex(bytesprop[i + 2]);
                byte adr = bytesprop[i + 3];
                if (devecg.IsAssigned)
                {
                    var ecg = mECGItems[devecg.ShortAddress];
                    // Fields are checked in order (group state or index, short address, type,
                    // subtype), and the first mismatch decides. Group and address mismatches
                    // downgrade the flag, to NotPresent when the device reports GROUP_MISSING;
                    // type and subtype mismatches only ask the user. A full match sets Assigned
                    // for an assigned group or GROUP_SINGLE, and NotAssigned otherwise.
                    if ((Group.IsUnassigned(devecg.GroupIndex) && Group.IsAssigned(grp)) ||
                        (Group.IsAssigned(devecg.GroupIndex) && Group.IsUnassigned(grp)) ||
                        (Group.IsAssigned(devecg.GroupIndex) && devecg.GroupIndex != grp))
                    {
                        ecg.StateFlag = (grp == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        if (ok && theProgressIndicator.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSG_VERIFY_GROUP", "Device ECG ({0}): Verification error on group index. Expected {1}, received {2}. Abort?"), devecg.Index, devecg.GroupIndex, grp), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) ok = false;
                    }
                    else if (devecg.IsAssigned && devecg.ShortAddress != adr)
                    {
                        ecg.StateFlag = ECG.CommissioningFlag.NotAssigned;
                        if (ok && theProgressIndicator.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSG_VERIFY_ADR", "Device ECG ({0}): Verfification error on short address. Expected {1}, received {2}. Abort?"), devecg.Index, devecg.ShortAddress, adr), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) ok = false;
                    }
                    else if (devecg.Type != type)
                    {
                        if (ok && theProgressIndicator.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSG_VERIFY_TYPE", "Device ECG ({0}): Verification error on type. Expected {1}, received {2}. Abort?"), devecg.Index, devecg.Type, type), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) ok = false;
                    }
                    else if (devecg.SubType != sdt)
                    {
                        if (ok && theProgressIndicator.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSG_VERIFY_SDT", "Device ECG ({0}): Verification error on subtype. Expected {1}, received {2}. Abort?"), devecg.Index, devecg.SubType, sdt), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) ok = false;
                    }
                    else
                    {
                        ecg.StateFlag = Group.IsAssigned(grp) || grp == Group.GROUP_SINGLE ? ECG.CommissioningFlag.Assigned : ECG.CommissioningFlag.NotAssigned;
                    }
                }
                else if (DevECG.IsValid(adr) && devecg.GroupIndex != grp)
                {
                    // For an unassigned device ECG with a valid reported address and a different
                    // group, the ECG at that reported address is downgraded.
                    mECGItems[adr].StateFlag = (grp == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                    if (ok && theProgressIndicator.ShowMessageBox(string.Format(XmlLangDictionary.Get("MSG_VERIFY_GROUP", "Device ECG ({0}): Verification error on group index. Expected {1}, received {2}. Abort?"), devecg.Index, devecg.GroupIndex, grp), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) ok = false;
                }
            }
            Trace.Leave("Verify");
        }

        /// <summary>
        /// Convenience form that opens and disposes its own connection and uses the default
        /// options.
        /// </summary>
        public void Synchronize(IProgressIndicator theProgressIndicator)
        {
            using (var connection = mChannelManager.GetConnection(ObjIndex, true))
            {
                Synchronize(connection, theProgressIndicator);
            }
        }

        /// <summary>
        /// Reads the device ECG table and merges it into the model. With isDeviceMaster,
        /// keepExisting, or a record in the one-based theDefaultGroup (3 matches group index 2),
        /// the device values overwrite the local link. Otherwise existing links are checked, and
        /// the user is asked before a conflicting assigned link is overwritten. Afterwards, unless
        /// isDeviceMaster is set, ECG flags are reconciled, then status and static data are read.
        /// </summary>
        public void Synchronize(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, int theDefaultGroup = 0, bool keepExisting = false, bool isDeviceMaster = false)
        {
            if (theConnection == null) return;
            IsBusy = true;
            try
            {
                Trace.Enter("Synchronize");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_READDEVICE", "Reading from device..."));
                byte[] data;
                data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop)) return;

                // The unassigned list and the UNASSIGNED and SINGLES group lists are cleared
                // before the records refill them.
                UnassignedDeviceECGs.Clear();
                Group.UNASSIGNED.ECGList.Clear();
                Group.SINGLES.ECGList.Clear();

                int offset = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG devECG = mDevItems[i];
                    int type = data[offset];
                    byte subType = data[offset + 1];
                    int groupIndex = Group.ToIndex(data[offset + 2]);
                    int shortAdr = data[offset + 3];
                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Prop);

                    // A record whose group byte maps to no valid group marks the slot
                    // GROUP_MISSING with the unassigned address.
                    if (!Group.IsValid(groupIndex))
                    {
                        devECG.Init();
                        devECG.Type = type;
                        devECG.SubType = subType;
                        devECG.ShortAddress = DevECG.UNASSIGNED_ADDR;
                        devECG.GroupIndex = Group.GROUP_MISSING;
                    }
                    else if (groupIndex == Group.GROUP_UNASSIGNED)
                    {
                        // Records the device reports as unassigned keep the reported address and
                        // go to the unassigned list.
                        devECG.Type = type;
                        devECG.SubType = subType;
                        devECG.ShortAddress = shortAdr;
                        devECG.GroupIndex = groupIndex;
                        ListDeviceEcg(devECG);
                    }
                    else if (isDeviceMaster || keepExisting || theDefaultGroup > 0 && groupIndex == theDefaultGroup - 1)
                    {
                        // A GROUP_SINGLE record links directly to the ECG at the reported address
                        // after removing that ECG from any group. Other groups add the ECG to the
                        // group. An address outside the ECG range leaves the device ECG
                        // unassigned.
                        if (groupIndex == Group.GROUP_SINGLE && shortAdr < DevECG.MAX_ECG_COUNT)
                        {
                            devECG.Type = type;
                            devECG.SubType = subType;
                            devECG.ShortAddress = shortAdr;
                            devECG.GroupIndex = groupIndex;

                            var ecg = mECGItems[devECG.ShortAddress];
                            ecg.UnlinkGroup();
                            ecg.DeviceEcg = devECG;
                            ecg.StateFlag = ECG.CommissioningFlag.Assigned;
                        }
                        else
                        {
                            devECG.Type = type;
                            devECG.SubType = subType;
                            devECG.ShortAddress = shortAdr;
                            devECG.GroupIndex = groupIndex;

                            if (devECG.ShortAddress < DevECG.MAX_ECG_COUNT)
                            {
                                var ecg = mECGItems[devECG.ShortAddress];
                                var grp = mGroupItems[devECG.GroupIndex];
                                ecg.DeviceEcg = devECG;
                                grp.AddECG(ecg);
                                ecg.StateFlag = ECG.CommissioningFlag.Assigned;
                            }
                            else
                            {
                                devECG.Init();
                                devECG.Type = type;
                                devECG.SubType = subType;
                                devECG.ShortAddress = DevECG.UNASSIGNED_ADDR;
                                devECG.GroupIndex = Group.GROUP_UNASSIGNED;
                                ListDeviceEcg(devECG);
                            }
                        }
                    }
                    else
                    {
                        // Local-first path. The device ECG's previous ShortAddress, not the
                        // reported one, locates the ECG it was linked to.
                        ECG etsEcg = null;
                        if (devECG.ShortAddress < DevECG.MAX_ECG_COUNT)
                        {
                            etsEcg = mECGItems[devECG.ShortAddress];
                            if (etsEcg.DeviceEcg == devECG)
                            {
                                if (etsEcg.StateFlag == ECG.CommissioningFlag.Assigned || etsEcg.StateFlag == ECG.CommissioningFlag.PlanAssign)
                                {
                                    // PlanAssign links are kept as planned. Assigned links are
                                    // kept when group, address, type and subtype all match the
                                    // record.
                                    if (etsEcg.StateFlag != ECG.CommissioningFlag.Assigned || (
                                        devECG.GroupIndex == groupIndex &&
                                        devECG.ShortAddress == shortAdr &&
                                        devECG.Type == type &&
                                        devECG.SubType == subType))
                                    {
                                        continue;
                                    }
                                    string confirmMsg = string.Format(XmlLangDictionary.Get("MSGBOX_VALIDATION_ERR", "Validation error on ECG {0}.\nDo you want to overwrite ECG data?"), etsEcg.Number);
                                    theProgressIndicator.LogMessage(confirmMsg);
                                    // Yes overwrites the link with the device values through
                                    // AssignEcg, and No keeps the local link. Cancel marks the ECG
                                    // PlanAssign and ends the record loop, leaving the remaining
                                    // slots as they were; the reconciliation and status reads
                                    // below still run.
                                    var msgResult = theProgressIndicator.ShowMessageBox(confirmMsg, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Warning);
                                    if (msgResult == System.Windows.MessageBoxResult.Cancel)
                                    {
                                        etsEcg.StateFlag = ECG.CommissioningFlag.PlanAssign;
                                        break;
                                    }
                                    else if (msgResult != System.Windows.MessageBoxResult.Yes)
                                    {
                                        continue;
                                    }
                                    devECG.Type = type;
                                    devECG.SubType = subType;
                                    devECG.ShortAddress = shortAdr;
                                    devECG.GroupIndex = groupIndex;
                                    AssignEcg(etsEcg, devECG);
                                    continue;
                                }
                            }
                            else if (!etsEcg.IsAssigned && etsEcg.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                            {
                                // A pending unassignment is kept: the device ECG is listed as
                                // unassigned with the reported address.
                                devECG.Type = type;
                                devECG.SubType = subType;
                                devECG.ShortAddress = shortAdr;
                                devECG.GroupIndex = Group.GROUP_UNASSIGNED;
                                ListDeviceEcg(devECG);
                                continue;
                            }
                        }
                        // In every other case the local device ECG data is discarded, and the
                        // device ECG is listed as unassigned with the reported values.
                        devECG.Init();
                        devECG.Type = type;
                        devECG.SubType = subType;
                        devECG.ShortAddress = shortAdr;
                        devECG.GroupIndex = Group.GROUP_UNASSIGNED;
                        ListDeviceEcg(devECG);
                    }
                }

                // Reconciles ECG flags with the links left by the loop. An Assigned ECG without a
                // matching link, a PlanAssign ECG without a link, and a PlanUnassign ECG that is
                // still linked all end up unlinked and become NotPresent (no type or
                // GROUP_MISSING) or NotAssigned.
                if (!isDeviceMaster)
                {
                    foreach (var itr in mECGItems)
                    {
                        if (itr.StateFlag == ECG.CommissioningFlag.Assigned)
                        {
                            if (!itr.IsAssigned || itr.Index != itr.DeviceEcg.ShortAddress)
                            {
                                itr.DeviceEcg = null;
                                itr.StateFlag = (itr.Type < 0 || itr.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                            }
                        }
                        else if (itr.StateFlag == ECG.CommissioningFlag.PlanAssign)
                        {
                            if (!itr.IsAssigned)
                            {
                                itr.StateFlag = (itr.Type < 0 || itr.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                            }
                        }
                        else if (itr.StateFlag == ECG.CommissioningFlag.PlanUnassign && itr.IsAssigned)
                        {
                            itr.DeviceEcg = null;
                            itr.StateFlag = (itr.Type < 0 || itr.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        }

                        // Any remaining link whose cross reference does not match, or whose device
                        // group index is above GROUP_UNASSIGNED, is dropped the same way.
                        if (itr.IsAssigned)
                        {
                            if (itr.Index != itr.DeviceEcg.ShortAddress || itr.DeviceEcg.GroupIndex > Group.GROUP_UNASSIGNED)
                            {
                                itr.DeviceEcg = null;
                                itr.StateFlag = (itr.Type < 0 || itr.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                            }
                        }
                    }
                }

                offset = 0;
                data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Status)) return;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG devECG = mDevItems[i];
                    DevECG.DeviceStates newState;
                    // Same status decoding as in UpdateStatusData.
                    if (Enum.TryParse(data[offset + 1].ToString(), out newState)) devECG.State = newState;
                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Status);
                }

                data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static)) return;
                offset = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG devECG = mDevItems[i];
                    // Bytes 0–2 form a 24-bit big-endian long address (0x12 0x34 0x56 gives
                    // 0x123456). Bytes 4–5 and 6–7 are little-endian colour temperature limits
                    // (0x10 0x27 gives 10000).
                    devECG.LongAddress = (data[offset] << 0x08 | data[offset + 1]) << 0x08 | data[offset + 2];
                    devECG.MinValue = data[offset + 3];
                    devECG.MinColorTemp = (ushort)((data[offset + 5] << 0x08) | data[offset + 4]);
                    devECG.MaxColorTemp = (ushort)((data[offset + 7] << 0x08) | data[offset + 6]);
                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Static);
                }
            }
            catch (Exception ex)
            {
                theProgressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                IsBusy = false;
            }
            Trace.Leave("Synchronize");
        }

        /// <summary>
        /// Read device static- and property table. Read device status.
        /// </summary>
        public void Upload(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            if (theConnection == null) return;
            IsBusy = true;
            try
            {
                Trace.Enter("Upload");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                // Unlike Synchronize, Upload starts from a full reset and treats the device tables
                // as the only source of data. It then also reloads scenes and templates.
                InitEcgs();
                theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_READDEVICE", "Reading from device..."));
                byte[] data;
                data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop)) return;

                UnassignedDeviceECGs.Clear();
                Group.UNASSIGNED.ECGList.Clear();
                Group.SINGLES.ECGList.Clear();
                int offset = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG devECG = mDevItems[i];
                    int type = data[offset];
                    byte subType = data[offset + 1];
                    int groupIndex = Group.ToIndex(data[offset + 2]);
                    int shortAdr = data[offset + 3];
                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Prop);

                    if (!Group.IsValid(groupIndex))
                    {
                        devECG.Init();
                        devECG.Type = type;
                        devECG.SubType = subType;
                        devECG.ShortAddress = DevECG.UNASSIGNED_ADDR;
                        devECG.GroupIndex = Group.GROUP_MISSING;
                    }
                    else if (Group.IsUnassigned(groupIndex))
                    {
                        // Within this branch, a GROUP_SINGLE record with an in-range address is
                        // linked directly; all other records are listed as unassigned.
                        devECG.Type = type;
                        devECG.SubType = subType;
                        devECG.ShortAddress = shortAdr;
                        devECG.GroupIndex = groupIndex;
                        if (groupIndex == Group.GROUP_SINGLE && devECG.ShortAddress < DevECG.MAX_ECG_COUNT)
                        {
                            var ecg = mECGItems[devECG.ShortAddress];
                            ecg.UnlinkGroup();
                            ecg.DeviceEcg = devECG;
                            ecg.StateFlag = ECG.CommissioningFlag.Assigned;
                        }
                        else
                        {
                            ListDeviceEcg(devECG);
                        }
                    }
                    else
                    {
                        devECG.Type = type;
                        devECG.SubType = subType;
                        devECG.ShortAddress = shortAdr;
                        devECG.GroupIndex = groupIndex;

                        // A grouped record with an in-range address links its ECG and adds it to
                        // that group. An out-of-range address leaves the device ECG unassigned.
                        if (devECG.ShortAddress < DevECG.MAX_ECG_COUNT)
                        {
                            var ecg = mECGItems[devECG.ShortAddress];
                            var grp = mGroupItems[devECG.GroupIndex];
                            ecg.DeviceEcg = devECG;
                            grp.AddECG(ecg);
                            ecg.StateFlag = ECG.CommissioningFlag.Assigned;
                        }
                        else
                        {
                            devECG.Init();
                            devECG.Type = type;
                            devECG.SubType = subType;
                            devECG.ShortAddress = DevECG.UNASSIGNED_ADDR;
                            devECG.GroupIndex = Group.GROUP_UNASSIGNED;
                            ListDeviceEcg(devECG);
                        }
                    }
                }

                // ECGs left without a device ECG are reset, so no planned data survives an upload.
                foreach (var itr in mECGItems)
                {
                    if (itr.DeviceEcg == null) itr.Init();
                }

                offset = 0;
                data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Status)) return;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG devECG = mDevItems[i];
                    DevECG.DeviceStates newState;
                    if (Enum.TryParse(data[offset + 1].ToString(), out newState)) devECG.State = newState;
                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Status);
                }

                data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static)) return;
                offset = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG devECG = mDevItems[i];
                    devECG.LongAddress = (data[offset] << 0x08 | data[offset + 1]) << 0x08 | data[offset + 2];
                    devECG.MinValue = data[offset + 3];
                    devECG.MinColorTemp = (ushort)((data[offset + 5] << 0x08) | data[offset + 4]);
                    devECG.MaxColorTemp = (ushort)((data[offset + 7] << 0x08) | data[offset + 6]);
                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Static);
                }

                // ReadScenes leaves IsBusy true by default and ReadTemplates restores that value,
                // so the finally block below is what clears it.
                ReadScenes(theConnection, theProgressIndicator);
                ReadTemplates(theConnection, theProgressIndicator);
            }
            catch (Exception ex)
            {
                theProgressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                IsBusy = false;
            }
            Trace.Leave("Upload");
        }

        /// <summary>
        /// Triggers the device's easy replacement, waits up to 60 seconds, then synchronizes with
        /// the default options. A failed reply with three bytes is interpreted: codes from
        /// NoEcgFailure to MultipleNewEcgs show their localized description, and other codes
        /// re-read the static ECG data. A missing reply, or one of another length, is reported as a
        /// timeout.
        /// </summary>
        public void EasyReplace(IProgressIndicator theProgressIndicator)
        {
            IsBusy = true;
            try
            {
                Trace.Enter("EasyReplace");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                // execute easy replacement action
                using (var theConnection = mChannelManager.GetConnection(ObjIndex, true))
                {
                    theProgressIndicator.LogMessage(XmlLangDictionary.Get("LOG_EXEC_EASYREPLACE", "Executing easy replacement action"));
                    if (SendCommand(
                        new ETSParameters.CommandProp
                        {
                            Cmd = ETSParameters.DeviceCommand.EasyReplacement,
                            Param1 = 0,
                            Param2 = 0
                        }, theConnection))
                    {
                        byte[] results;
                        // A reply whose first byte is 0xFF also ends the wait with false; results
                        // is then non-null and reaches the three-byte check.
                        if (WaitForResult(theConnection, 60, theProgressIndicator, out results, null))
                        {
                            Synchronize(theConnection, theProgressIndicator);
                        }
                        else if (results != null && results.Length == 3)
                        {
                            var respCode = (ETSParameters.EasyReplaceResponse)results[1];
                            if (respCode >= ETSParameters.EasyReplaceResponse.NoEcgFailure && respCode <= ETSParameters.EasyReplaceResponse.MultipleNewEcgs)
                            {
                                var msg = Utils.GetEnumDescription(respCode);
                                // The enum description serves as both the dictionary key and the
                                // fallback text.
                                theProgressIndicator.ShowMessageBox(XmlLangDictionary.Get(msg, msg), XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                            }
                            else
                            {
                                var data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                                if (data.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static)) return;
                                int offset = 0;
                                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                                {
                                    DevECG devECG = mDevItems[i];
                                    devECG.LongAddress = (data[offset] << 0x08 | data[offset + 1]) << 0x08 | data[offset + 2];
                                    devECG.MinValue = data[offset + 3];
                                    devECG.MinColorTemp = (ushort)((data[offset + 5] << 0x08) | data[offset + 4]);
                                    devECG.MaxColorTemp = (ushort)((data[offset + 7] << 0x08) | data[offset + 6]);
                                    offset += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Static);
                                }
                            }
                        }
                        else
                        {
                            theProgressIndicator.ShowMessageBox(XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."), XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                theProgressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Mirror of the static-data read: each device ECG's ToStaticProperty struct is serialized
        /// in slot order into a fixed buffer and written as MAX_ECG_COUNT elements.
        /// </summary>
        public void WriteEcgStaticData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            Trace.Enter("WriteEcgStaticData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRSTATICDATA", "Write ECG static data"));
            var byteArray = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static)];
            using (var stream = new System.IO.MemoryStream(byteArray))
            {
                foreach (var itr in DevECGs)
                {
                    var data = Utils.ToByteArray(itr.ToStaticProperty());
                    stream.Write(data, 0, data.Length);
                }
            }
            theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, byteArray, DevECG.MAX_ECG_COUNT);
            Trace.Leave("WriteEcgStaticData");
        }

        /// <summary>
        /// Produces the document that Initialize(XmlNode) reads: a root with CanRestore and
        /// descriptive attributes, followed by groups, device ECGs, ECGs, scenes and templates.
        /// Each child element is written by the item's own ToXml. Accessing Scenes and Templates
        /// builds them if they do not exist yet.
        /// </summary>
        public XmlDocument Serialize()
        {
            Trace.Enter("Serialize");

            var xmlDoc = new XmlDocument();
            var mainNode = xmlDoc.CreateElement(XML_ROOTNAME);

            // An empty project name is written when no context or project is available.
            string projectName = mChannelManager.Context != null && mChannelManager.Context.Project != null ? mChannelManager.Context.Project.Name : string.Empty;

            mainNode.SetAttribute(XML_ATTR_CANRESTORE, CanRestore.ToString());
            mainNode.SetAttribute("IndividualAddress", mChannelManager.BaseDevice.IndividualAddressString);
            mainNode.SetAttribute("Project", projectName);
            mainNode.SetAttribute("type", "gc16");
            mainNode.SetAttribute("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            xmlDoc.AppendChild(mainNode);

            var groupsNode = xmlDoc.CreateElement(XML_NODE_GROUPS);
            mainNode.AppendChild(groupsNode);
            foreach (var itr in Groups)
            {
                groupsNode.AppendChild(itr.ToXml(this, xmlDoc));
            }

            var devecgsNode = xmlDoc.CreateElement(XML_NODE_DEVECGS);
            mainNode.AppendChild(devecgsNode);
            foreach (var itr in mDevItems)
            {
                devecgsNode.AppendChild(itr.ToXml(this, xmlDoc));
            }

            var ecgsNode = xmlDoc.CreateElement(XML_NODE_ECGS);
            mainNode.AppendChild(ecgsNode);
            foreach (var itr in ECGs)
            {
                ecgsNode.AppendChild(itr.ToXml(this, xmlDoc));
            }

            var scenesNode = xmlDoc.CreateElement(XML_NODE_SCENES);
            mainNode.AppendChild(scenesNode);
            foreach (var itr in Scenes)
            {
                scenesNode.AppendChild(itr.ToXml(this, xmlDoc));
            }

            if (Templates != null && Templates.Count > 0)
            {
                var templatesNode = xmlDoc.CreateElement(XML_NODE_TEMPLATES);
                mainNode.AppendChild(templatesNode);
                foreach (var itr in Templates)
                {
                    templatesNode.AppendChild(itr.ToXml(this, xmlDoc));
                }
            }

            Trace.Leave("Serialize");
            return xmlDoc;
        }

        /// <summary>
        /// Does nothing while IsInitialized is false; Dispose relies on this check as well.
        /// </summary>
        public void PersistData()
        {
            if (IsInitialized)
                mChannelManager.PersistData(ObjIndex, false);
        }

        /// <summary>
        /// Rewrites the whole configuration to the device in this order: static data and property
        /// table, commissioning in restore mode, scenes, templates, then a device reset. Each step
        /// opens its own connection, with a pause between steps. It stops with a message when an
        /// assigned ECG still has a pending PlanAssign or PlanUnassign flag, and it does nothing
        /// when CanRestore is false.
        /// </summary>
        public void Restore(IProgressIndicator theProgressIndicator)
        {
            if (CanRestore)
            {
                IsBusy = true;
                try
                {
                    foreach (var itr in mECGItems)
                    {
                        if (itr.IsAssigned)
                        {
                            if (itr.StateFlag == ECG.CommissioningFlag.PlanAssign || itr.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                            {
                                theProgressIndicator.ShowMessageBox(XmlLangDictionary.Get("MSGBOX_RESTORE_ABORT", "The configuration contains assignments that have not yet been programmed. Aborting restore..."), XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                                return;
                            }
                        }
                    }
                    using (var connection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        WriteEcgStaticData(connection, theProgressIndicator);
                        WriteEcgPropTable(connection, theProgressIndicator);
                    }
                    System.Threading.Thread.Sleep(1000);
                    using (var connection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        Commissioning(connection, theProgressIndicator, true);
                    }
                    System.Threading.Thread.Sleep(1000);
                    using (var connection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        // With waitOnConfirmation false, WriteScenes clears IsBusy itself. The
                        // dirty flag is reset whether or not the write succeeded.
                        WriteScenes(connection, theProgressIndicator, false);
                        HasDirtyScene = false;
                    }
                    System.Threading.Thread.Sleep(1000);
                    using (var connection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        // Same for templates: IsBusy is released, and the template dirty flag is
                        // cleared regardless of the result.
                        WriteTemplates(connection, theProgressIndicator, false, false);
                        HasDirtyTemplate = false;
                    }
                    System.Threading.Thread.Sleep(2000);
                    theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_DEVRESET", "Reset device..."));
                    // A null connection makes SendCommand open its own; the result is not checked.
                    SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.ResetDevice, Param1 = 0, Param2 = 0 }, null);
                    System.Threading.Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    theProgressIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
                finally
                {
                    IsBusy = false;
                    Trace.Leave("Commissioning");
                }
            }
        }

        /// <summary>
        /// Only turns HasDirtyScene on; a scene becoming clean does not clear it.
        /// </summary>
        void Scene_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if ((sender is Scenes.Scene) && e.PropertyName == "IsDirty" && (sender as Scenes.Scene).IsDirty && !mHasDirtyScene)
                HasDirtyScene = true;
        }

        /// <summary>
        /// Only turns HasDirtyTemplate on; a template becoming clean does not clear it.
        /// </summary>
        void Tpl_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if ((sender is Templates.Tpl) && e.PropertyName == "IsDirty" && (sender as Templates.Tpl).IsDirty && !mHasDirtyTemplate)
                HasDirtyTemplate = true;
        }
    }
}
