/*
 * Manages one or more DALI channels of an ETS device, each held as a DeviceWrapper in
 * DaliChannels. The constructor creates channel 0, adds further channels from a channel-count
 * parameter and routes template parameters to their channel. Initialize then restores each channel
 * from its XML backup blob and links ECG and group module parameters, after which IsBusy drops to
 * false. Upload, PersistData and ClearXML write channel state back into the device's binary-data
 * store, using the same per-channel blob key as the loader. A failed initialisation, or reading
 * ActiveChannel with no valid channel, sets mInitFailed, which stops all later persistence.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using Dali.Diagnostics;
using Dali.Localization;
using Knx.Ets.Sdk.Project;

namespace Dali.DcaApp
{

    public class ChannelManager : CommonViewModel
    {
        /// <summary>
        /// Module kinds recognised from an ETS module definition name. GetModuleTypeOf parses the
        /// part before the last underscore into this enum, and a name that does not parse becomes
        /// ModuleUnknown.
        /// </summary>
        public enum EtsModuleType
        {
            ModuleUnknown,
            ModuleGRP,
            ModuleECG,
            ModuleMD
        }
        private readonly Device mEtsDevice;
        /// <summary>
        /// Index into DaliChannels of the channel used by ActiveChannel, Upload and the
        /// GetConnection overload that takes only a bool.
        /// </summary>
        private int mActiveChannelIdx;
        private ushort mPort;
        /// <summary>
        /// Filled lazily by GetFirmware from the controller's firmware property.
        /// </summary>
        private Firmware mFirmware;
        private readonly ContextItem mContextItem;
        /// <summary>
        /// Set when initialisation fails or when ActiveChannel finds no valid channel. Once it is
        /// true, PersistData(DeviceWrapper) writes nothing.
        /// </summary>
        private bool mInitFailed;
        private bool mIsBusy;
        private bool mCanRestore;
        /// <summary>
        /// Cached result of the connection check. IsConnectionAvailable re-queries only while it is
        /// false, and GetConnection resets it on a DcaException.
        /// </summary>
        private bool mIsConnectionAvailable;
        private Trace mTrace;

        public static readonly ushort MAX_EFFECTS = 16;
        public static readonly ushort MAX_SCENES = 16;
        /// <summary>
        /// Also caps the template number accepted from parameter names, and the count of
        /// TEMPLATE_MODE parameters kept on channel 0 before the rest are routed to channel 1.
        /// </summary>
        public static readonly ushort MAX_TEMPLATES = 16;
        public static readonly ushort MAX_TPL_COMMANDS = 300;
        public static readonly ushort MAX_EFFECT_STEPS = 500;
        public static readonly ushort DEFAULT_KNX_PORT = 3671;

        public static readonly string XML_ROOTNAME = "device";
        public static readonly string XML_NODE_GROUPS = "groups";
        public static readonly string XML_NODE_DEVECGS = "devecgs";
        public static readonly string XML_NODE_ECGS = "ecgs";
        public static readonly string XML_NODE_SCENES = "scenes";
        public static readonly string XML_NODE_TEMPLATES = "templates";
        public static readonly string XML_ATTR_CANRESTORE = "CanRestore";

        public static readonly string BACKUP_STORE = "DaliGC16-Backup-Store";

        public ChannelManager(Device theDevice, ContextItem theContext)
        {
            // Stays busy until LinkModuleParameter finishes during Initialize.
            mIsBusy = true;
            mIsConnectionAvailable = false;
            InitialisationDone = false;
            mEtsDevice = theDevice;
            mContextItem = theContext;

            // Prefers the device's own name, then the product's visible description. Without a
            // device, a localised 'N/A' is shown.
            DisplayName = (mEtsDevice != null
                ? (!string.IsNullOrEmpty(mEtsDevice.Name) ? mEtsDevice.Name : mEtsDevice.Product.VisibleDescription)
                : XmlLangDictionary.Get("TEXT_NA", "N/A"));

            mPort = DEFAULT_KNX_PORT;
            mCanRestore = false;
            mInitFailed = false;

            // Prepare DALI channel #1
            DaliChannels = new List<DeviceWrapper>();
            DaliChannels.Add(new DeviceWrapper(this, 0));
            mActiveChannelIdx = 0;

            NumOfEcgs = DevECG.MAX_ECG_COUNT;
            // Only the first parameter instance is checked for the channel count. If its name
            // matches the device-prefix and NUMDALI pattern, its value is the total number of
            // channels; for example, a value of 2 adds channel 1 beside channel 0. Any other first
            // parameter leaves a single channel.
            var param = mEtsDevice.ParameterInstanceRefs[0];
            var paramName = param.ParameterRef.Name;
            if (paramName.StartsWith(ETSParameters.ETS_DEV_PREFIX)
                && paramName.EndsWith(ETSParameters.ETS_PARAM_NUMDALI))
            {
                // Detect other DALI channels
                int max = Convert.ToUInt16(param.Value);
                for (int r = 1; r < max; r++)
                {
                    DaliChannels.Add(new DeviceWrapper(this, r));
                }
            }

            // Link templates for all available DALI channel(s)
            int dciTemplateCounter = 0;
            // A parameter may name its channel with a leading digit, which is 1-based. For
            // example, '2' selects channel index 1 and is stripped before the prefix check.
            // Parameters without a digit belong to channel 0.
            foreach (ParameterInstanceRef iParam in mEtsDevice.ParameterInstanceRefs)
            {
                int nchannel = 0;

                var nam = iParam.ParameterRef.Name;
                Trace.WriteLine("Checking parameter: " + nam + "=" + iParam.Value);

                if (char.IsDigit(nam[0]))
                {
                    nchannel = nam[0] - '0' - 1;
                    nam = nam.Substring(1);
                }
                // Parameters for channels that do not exist, or without the property prefix, are
                // ignored.
                if (nchannel >= DaliChannels.Count ||
                    !nam.StartsWith(ETSParameters.ETS_PROP_PREFIX))
                {
                    continue;
                }

                string num;
                // The template number is the text after the last dot. Names with no dot after the
                // first character, or with nothing after it, are skipped.
                var lastIdx = nam.LastIndexOf('.');
                if (lastIdx <= 0 || (num = nam.Substring(lastIdx + 1).TrimEnd()).Length <= 0)
                {
                    continue;
                }

                int idx;
                // Only template numbers from 1 to MAX_TEMPLATES are accepted.
                if (int.TryParse(num, out idx) && 0 < idx && idx <= MAX_TEMPLATES)
                {
                    if (nam.Substring(ETSParameters.ETS_PROP_PREFIX.Length).StartsWith("TEMPLATE_MODE"))
                    {
                        // The counter is shared across all channels, not kept per channel.
                        dciTemplateCounter++;

                        // Once more than MAX_TEMPLATES TEMPLATE_MODE parameters have been counted
                        // and a second channel exists, further channel-0 parameters go to channel
                        // 1. For example, the 17th counted one lands on channel 1, keeping its own
                        // parsed template number.
                        if (nchannel == 0 && dciTemplateCounter > MAX_TEMPLATES && DaliChannels.Count > 1)
                        {
                            nchannel = 1;
                        }

                        DaliChannels[nchannel].AddTemplateParameter(idx, iParam);
                    }
                }
            }
        }

        public Device BaseDevice
        {
            get { return mEtsDevice; }
        }

        public bool InitialisationDone { get; private set; }

        public List<DeviceWrapper> DaliChannels { get; private set; }

        /// <summary>
        /// Returns null instead of throwing when the list is gone or the index is out of range. As
        /// a side effect it then sets mInitFailed, which disables persistence.
        /// </summary>
        public DeviceWrapper ActiveChannel
        {
            get
            {
                DeviceWrapper retVal = null;
                if (DaliChannels == null || mActiveChannelIdx >= DaliChannels.Count)
                {
                    mInitFailed = true;
                }
                else
                {
                    retVal = DaliChannels[mActiveChannelIdx];
                }
                return retVal;
            }
        }
        public int ActiveChannelIdx
        {
            get { return mActiveChannelIdx; }

            set
            {
                // Out-of-range or unchanged values are silently ignored. A real change raises a
                // notification for ActiveChannel, not for ActiveChannelIdx.
                if (value != mActiveChannelIdx && 0 <= value && value < DaliChannels.Count)
                {
                    mActiveChannelIdx = value;
                    NotifyPropertyChanged(() => ActiveChannel);
                }
            }
        }

        public ContextItem Context
        {
            get { return mContextItem; }
        }

        public bool IsConnectionAvailable
        {
            get
            {
                // A positive result is cached, while a negative one is re-evaluated on every read.
                // The device must have an individual address, and the project's connection check
                // must also succeed.
                if (!mIsConnectionAvailable)
                {
                    mIsConnectionAvailable = mEtsDevice.HasIndividualAddress
                        && mContextItem.Project.Root.IsConnectionAvailable(mEtsDevice);
                }
                return mIsConnectionAvailable;
            }
        }
        public string DeviceName { get; private set; }

        public ushort Port
        {
            get { return mPort; }
        }
        public ushort NumOfEcgs { get; internal set; }

        public bool CanRestore
        {
            get { return mCanRestore; }
            private set
            {
                if (value != mCanRestore)
                {
                    mCanRestore = value;
                    NotifyPropertyChanged(() => CanRestore);
                }
            }
        }
        public bool IsBusy
        {
            get { return mIsBusy; }
            private set
            {
                if (value != mIsBusy)
                {
                    mIsBusy = value;
                    NotifyPropertyChanged(() => IsBusy);
                }
            }
        }
        public bool IsMultiChannel => DaliChannels.Count > 1;

        /// <summary>
        /// True only once the firmware has been read and reports no templates. Before GetFirmware
        /// succeeds, this stays false.
        /// </summary>
        public bool HasNoTemplates => mFirmware.IsValid && !mFirmware.HasTemplates;

        /// <summary>
        /// Connects to the active channel's index.
        /// </summary>
        public DeviceConnection GetConnection(bool useConnectionLess)
        {
            return GetConnection(mActiveChannelIdx, useConnectionLess);
        }
        public DeviceConnection GetConnection(int theChannelIndex = 0, bool useConnectionLess = false)
        {
            try
            {
                return DeviceConnection.CreateDeviceConnection(mEtsDevice,
                    theChannelIndex,
                    useConnectionLess);
            }
            catch (DcaException e)
            {
                // Clears the cached availability so the next IsConnectionAvailable read queries
                // the project again.
                mIsConnectionAvailable = false;
                throw e;
            }
        }

        public Firmware GetFirmware(DeviceConnection theConnection = null)
        {
            // Firmware is read only while it is not yet valid. Later calls return the cached value
            // without opening any connection.
            if (!mFirmware.IsValid)
            {
                // Without a caller connection, a connectionless one for the active channel is
                // opened here and disposed in finally, even when the read throws. A
                // caller-supplied connection is left open.
                bool doClose = (theConnection == null);
                if (doClose)
                {
                    theConnection = GetConnection(true);
                }
                if (theConnection != null)
                {
                    try
                    {
                        mFirmware.BuildFromArray(theConnection.ReadFirmwareProperty());
                    }
                    finally
                    {
                        if (doClose)
                        {
                            theConnection.Dispose();
                        }
                    }
                }
            }
            return mFirmware;
        }   
        /// <summary>
        /// Created on first use, so a tracer exists only once something is logged.
        /// </summary>
        private Trace Trace => mTrace ?? (mTrace = new Trace(@"DcaApp", @"DaliController G16-2", true));

        /// <summary>
        /// Collection-view filter that hides ETS parameter references which are not active.
        /// </summary>
        private void OnParameterRefViewSourceOnFilter(object sender, FilterEventArgs args)
        {
            var param = (ParameterInstanceRef)args.Item;
            // Are Ets ParameterRef active?
            args.Accepted = param.IsActive;
        }

        /// <summary>
        /// Adds a group parameter to a channel. A second copy is added to channel 1 with the same
        /// group index when all three hold: the channel returns a different non-null parameter, the
        /// call targets channel 0 of a multi-channel device, and both UniqueIds share the text
        /// before the last '-' (for example, 'X-5' and 'X-7' share 'X').
        /// </summary>
        private void LinkGroupParameter(int theChannelIndex,
            int theGroupIndex, ParameterInstanceRef theParameter, string theName)
        {
            var name = Utils.ExtractParamName(theName);
            var modParam = DaliChannels[theChannelIndex].AddGroupParameter(theGroupIndex, name, theParameter);
            // propagate to next channel, if defined
            if ((modParam != null && modParam != theParameter)
                && theChannelIndex == 0 && DaliChannels.Count > 1
                && theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-'))
                   == modParam.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')))
            {
                // double GRP channels, due to double channel count
                DaliChannels[theChannelIndex + 1].AddGroupParameter(theGroupIndex, name, theParameter);
            }
        }
        /// <summary>
        /// Applies the same duplication rule as LinkGroupParameter, but to ECG parameters through
        /// AddEcgParameter.
        /// </summary>
        private void LinkEcgParameter(int theChannelIndex,
            int theEcgIndex, ParameterInstanceRef theParameter, string theName)
        {
            var name = Utils.ExtractParamName(theName);
            var modParam = DaliChannels[theChannelIndex].AddEcgParameter(theEcgIndex, name, theParameter);
            // propagate to next channel, if defined
            if ((modParam != null && modParam != theParameter)
                && (theChannelIndex == 0 && DaliChannels.Count > 1)
                && theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-'))
                == modParam.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')))
            {
                // double GRP channels, due to double channel count
                DaliChannels[theChannelIndex + 1].AddEcgParameter(theEcgIndex, name, theParameter);
            }
        }

        #region override members
        private bool mIsDisposed;

        /// <summary>
        /// Guarded by mIsDisposed, so wrappers are disposed only once. Afterwards DaliChannels is
        /// null and ActiveChannel returns null.
        /// </summary>
        public override void Dispose()
        {
            if (mIsDisposed || DaliChannels == null)
            {
                return;
            }

            mIsDisposed = true;

            foreach (var device in DaliChannels)
            {
                device.Dispose();
            }
            DaliChannels.Clear();
            DaliChannels = null;

            base.Dispose();
        }
        #endregion

        /// <summary>
        /// Initialize all available DALI channel(s) with related property values			</summary>
        /// <param name="theDevice">DALI channel</param>
        private void InitDevice(DeviceWrapper theDevice, IProgressIndicator theIndicator)
        {
            try
            {
                // Builds the blob key for the channel. Channel 0 uses BACKUP_STORE alone, and
                // channel n appends '.n', so index 2 gets '.2'. PersistData and ClearXML build the
                // same key.
                string propPath = DeviceWrapper.BACKUP_STORE
                             + (theDevice.ObjIndex > 0 ? "." + theDevice.ObjIndex.ToString() : string.Empty);

                DeviceBinaryData binaryDatas = null;
                // A failed lookup is only logged, so a channel without a backup still ends up
                // initialised with its defaults.
                try
                {
                    binaryDatas = BaseDevice.BinaryDatas[propPath];
                }
                catch
                {
                    theIndicator.LogMessage("Error occured when retrieving the blob field " + propPath);
                }
                if (binaryDatas != null)
                {
                    var theData = binaryDatas.Data;
                    if (theData != null)
                    {
                        var doc = new XmlDocument();
                        // The blob holds UTF-16 XML, matching the Encoding.Unicode bytes written
                        // by PersistData.
                        var xml = System.Text.Encoding.Unicode.GetString(theData);
                        doc.InnerXml = xml;
                        theDevice.Initialize(doc.DocumentElement, theIndicator);
                    }
                }
                // Reached only when loading succeeded or no data existed. On an exception the
                // channel stays uninitialised, so a later Initialize retries it.
                theDevice.IsInitialized = true;
            }
            catch (Exception ex)
            {
                // Load or parse errors are shown to the user and clear this channel's CanRestore.
                // The caller then carries on with the other channels.
                theIndicator.ShowMessageBox(
                    ex.Message, XmlLangDictionary.Get(@"DIALOG_CAPTION_ERROR", @"Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                theDevice.CanRestore = false;
            }
        }
        /// <summary>
        /// Initialize all available DALI channel(s) with property values from ETS			</summary>
        /// <remarks>
        /// - Retrieve all Ets owned DaliController channel properties from ETS database<br/>
        /// - Create DALI channel and inherited object tree(s)<br/>
        /// - Initialize all newly created object tree(s) with about the related DALI device
        /// </remarks>
        public void Initialize(IProgressIndicator theIndicator)
        {
            //*** We have to much to do in the 1st step, therefore we do it step-by-step:
            // 1st get the DALI channel schema, next read the channel values.
            bool dataExist = (BaseDevice.BinaryDatas.Count > 0);
            if (DaliChannels != null)
            {
                try
                {
                    // Channels that are already initialised are skipped, so calling Initialize
                    // again only loads channels that failed before.
                    foreach (DeviceWrapper theDevice in DaliChannels)
                    {
                        if (!theDevice.IsInitialized)
                        {
                            // When the device has no blobs at all, channels are just marked
                            // initialised without reading anything.
                            if (dataExist)
                            {
                                InitDevice(theDevice, theIndicator);
                            }
                            else
                            {
                                theDevice.IsInitialized = true;
                            }
                        }
                    }
                    // Module parameters are linked on every call, after channel loading. This also
                    // clears IsBusy.
                    LinkModuleParameter();
                }
                catch (Exception)
                {
                    // Marks the failure so that no PersistData call overwrites the stored blobs
                    // with incomplete state.
                    mInitFailed = true;
                    theIndicator.ShowMessageBox(
                        XmlLangDictionary.Get(@"MSGBOX_TEXT_INITERROR", "Fatal Initialisation Error.\nPlease close this DCA window and restart.\nThe configuration data are not valid!"),
                        XmlLangDictionary.Get(@"DIALOG_CAPTION_ERROR", @"Error"),
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            // Set even after a failure, or when the channels were already disposed.
            InitialisationDone = true;
        }

        /// <summary>
        /// Splits the module definition name at its last underscore, reading a trailing digit as a
        /// 1-based channel. For example, 'ModuleECG_2' yields type ModuleECG and channel 1. Without
        /// an underscore, the whole name is parsed and the channel is 0. A trailing '0' gives
        /// channel -1, which LinkModuleParameter skips.
        /// </summary>
        private EtsModuleType GetModuleTypeOf(ModuleInstance theModuleInstance, out int theChannel)
        {
            var index = theModuleInstance.ModuleDef.Name.LastIndexOf('_');
            var name = index > 0
                ? theModuleInstance.ModuleDef.Name.Substring(0, index)
                : theModuleInstance.ModuleDef.Name;
            theChannel = 0;
            if (!string.IsNullOrEmpty(name))
            {
                if (index > 0 && char.IsDigit(theModuleInstance.ModuleDef.Name[theModuleInstance.ModuleDef.Name.Length - 1]))
                {
                    theChannel = theModuleInstance.ModuleDef.Name[theModuleInstance.ModuleDef.Name.Length - 1] - '0' - 1;
                }
                EtsModuleType type;
                if (Enum.TryParse(name, out type))
                {
                    return type;
                }
            }
            return EtsModuleType.ModuleUnknown;
        }

        /// <summary>
        /// ECG and group modules take their 1-based index from the last module argument, whose
        /// value must be a boxed long for the unboxing cast. Other module types return 0, which
        /// LinkModuleParameter treats as a reason to skip the module.
        /// </summary>
        private UInt16 GetModuleIndex(ModuleInstance theModuleInstance, EtsModuleType theType)
        {
            if (theType == EtsModuleType.ModuleECG || theType == EtsModuleType.ModuleGRP)
            {
                return (UInt16)(long)theModuleInstance.ModuleArguments[theModuleInstance.ModuleArguments.Count - 1].Value;
            }
            return 0;
        }

        /// <summary>
        /// theIndex is 1-based, hence the '- 1' when picking the ECG or group. ECG modules link
        /// parameters with the DCE prefix. Group modules link those with the DCA prefix, plus one
        /// RGBW input-type parameter matched case-insensitively. The target item's InitProperties
        /// runs after all its parameters are linked.
        /// </summary>
        private void ParseModuleParameters(int theChannel, ModuleInstance theModule, UInt16 theIndex, EtsModuleType theType)
        {
            string paramName;
            if (theType == EtsModuleType.ModuleECG)
            {
                foreach (ParameterInstanceRef ecgParam in theModule.ParameterInstanceRefs)
                {
                    paramName = ecgParam.ParameterRef.Name;
                    Trace.WriteLine("Checking ECG parameter: " + paramName + "=" + ecgParam.Value);
                    if (paramName.StartsWith(ETSParameters.ETS_DCE_PREFIX))
                    {
                        LinkEcgParameter(theChannel, theIndex, ecgParam, paramName);
                    }
                }
                DaliChannels[theChannel].ECGs[theIndex - 1].InitProperties();
            }
            else if (theType == EtsModuleType.ModuleGRP)
            {
                foreach (ParameterInstanceRef grpParam in theModule.ParameterInstanceRefs)
                {
                    paramName = grpParam.ParameterRef.Name;
                    Trace.WriteLine("Checking GRP parameter: " + paramName + "=" + grpParam.Value);
                    if (paramName.StartsWith(ETSParameters.ETS_DCA_PREFIX))
                    {
                        LinkGroupParameter(theChannel, theIndex, grpParam, paramName);
                    }
                    else if (paramName.Equals("GRP1-CC-RGBWInputTypeU", StringComparison.InvariantCultureIgnoreCase))
                    {
                        LinkGroupParameter(theChannel, theIndex, grpParam, paramName);
                    }
                }
                DaliChannels[theChannel].Groups[theIndex - 1].InitProperties();
            }
        }

        /// <summary>
        /// Walks every module instance of the device. A failure in one module, such as a channel
        /// index beyond DaliChannels or a failing argument cast, is traced and the loop moves on to
        /// the next. IsBusy is cleared once all modules are done.
        /// </summary>
        private void LinkModuleParameter()
        {
            foreach (ModuleInstance moduleInstance in mEtsDevice.ModuleInstances)
            {
                try
                {
                    int channel = -1;
                    EtsModuleType moduleType = GetModuleTypeOf(moduleInstance, out channel);
                    if (channel < 0 || moduleType == EtsModuleType.ModuleUnknown)
                    {
                        continue;
                    }
                    UInt16 moduleIndex = GetModuleIndex(moduleInstance, moduleType);
                    if (moduleIndex == 0)
                    {
                        continue;
                    }

                    ParseModuleParameters(channel, moduleInstance, moduleIndex, moduleType);
                }
                catch
                {
                    Trace.WriteLine("ERROR retrieving module parameter: " + moduleInstance.ModuleDef.Name);
                }
            }
            IsBusy = false;
        }
        #region Data write-back to ETS

        /// <summary>
        /// Upload the configuration blob to the connected DALI controller				</summary>
        /// <param name="theIndicator">Interface to show a ProgressBar.</param>
        public void Upload(IProgressIndicator theIndicator)
        {
            // Only the active channel is uploaded, over a connectionless connection for its index.
            var theDevice = ActiveChannel;
            var hadConnect = false;
            try
            {
                using (DeviceConnection theConnect = GetConnection(theDevice.ObjIndex, useConnectionLess: true))
                {
                    // Records that a connection was opened. A later failure then clears
                    // CanRestore, while a failure to connect leaves it unchanged.
                    hadConnect = true;
                    theDevice.Upload(theConnect, theIndicator);
                    // After a successful upload, the channel's state is stored in ETS so it can be
                    // restored.
                    theDevice.CanRestore = true;
                    PersistData(theDevice);
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(
                    ex.Message, XmlLangDictionary.Get(@"DIALOG_CAPTION_ERROR", @"Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                if (hadConnect)
                {
                    theDevice.CanRestore = false;
                }
            }
        }
        /// <summary>
        /// Persists only initialised channels, so channels whose backup never loaded keep their
        /// stored blob.
        /// </summary>
        public void PersistData()
        {
            foreach (DeviceWrapper theDevice in DaliChannels)
            {
                if (theDevice.IsInitialized)
                {
                    PersistData(theDevice);
                }
            }
        }
        /// <summary>
        /// An index past the end is ignored. doForce writes a channel even when it is not marked
        /// initialised.
        /// </summary>
        public void PersistData(int theObjIndex, bool doForce = false)
        {
            DeviceWrapper activeDevice = DaliChannels.Count > theObjIndex
                ? DaliChannels[theObjIndex] 
                : null;
            if (activeDevice != null && (doForce || activeDevice.IsInitialized))
            {
                PersistData(activeDevice);
            }
        }
        /// <summary>
        /// Does nothing after a failed initialisation. Otherwise it serialises the channel to XML
        /// and stores it as UTF-16 bytes under the per-channel key. The blob entry is created when
        /// the lookup throws or returns null.
        /// </summary>
        public void PersistData(DeviceWrapper theDevice)
        {
            if (!mInitFailed)
            {
                // Concatenating the char '.' with the index string gives the same key as the
                // string "." used in InitDevice.
                string theProp = DeviceWrapper.BACKUP_STORE + (theDevice.ObjIndex > 0 ? '.' + theDevice.ObjIndex.ToString() : string.Empty);
                XmlDocument theXml = theDevice.Serialize();
                DeviceBinaryData binaryDatas = null;
                try
                {
                    binaryDatas = BaseDevice.BinaryDatas[theProp];
                }
                catch
                {
                }
                if (binaryDatas == null)
                {
                    binaryDatas = BaseDevice.BinaryDatas.Add(theProp);
                }
                binaryDatas.Data = System.Text.Encoding.Unicode.GetBytes(theXml.InnerXml);
            }
        }
        
        #endregion

        /// <summary>
        /// Resets every channel: its blob is deleted, the wrapper is cleared, and the cleared state
        /// is written back with doForce, which recreates the blob. An error on one channel is
        /// shown, and the next channel is still processed. Initialize runs afterwards to reload and
        /// relink.
        /// </summary>
        internal void ClearXML(IProgressIndicator theIndicator)
        {
            if (DaliChannels != null)
            {
                foreach (DeviceWrapper theDevice in DaliChannels)
                {
                    try
                    {
                        string thePath = DeviceWrapper.BACKUP_STORE + (theDevice.ObjIndex > 0 ? '.' + theDevice.ObjIndex.ToString() : string.Empty);
                        DeviceBinaryData binaryDatas = null;
                        try
                        {
                            binaryDatas = BaseDevice.BinaryDatas[thePath];
                        }
                        catch
                        {
                        }
                        if (binaryDatas != null)
                        {
                            BaseDevice.BinaryDatas.Delete(binaryDatas);
                        }
                        theDevice.Clear();

                        PersistData(theDevice.ObjIndex, doForce: true);
                    }
                    catch (Exception ex)
                    {
                        theIndicator.ShowMessageBox(
                            ex.Message, XmlLangDictionary.Get(@"DIALOG_CAPTION_ERROR", @"Error"),
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                Initialize(theIndicator);
            }
        }
    }
}
