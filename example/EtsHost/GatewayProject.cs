/*
 * Example: plays the ETS host for the plug-in, with stand-ins. Builds a stand-in ETS project with one
 * two-channel DALI gateway: the device and module parameters as ETS would hold them, boxed as the
 * plug-in reads them (ChannelManager, Group, ECG, Tpl), and through the stand-in DeviceManagement the
 * gateway's firmware and the ECGs it found on each channel's DALI line (channel objects 6 and 7).
 */
using System;
using System.Drawing;
using System.Linq;
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.Project;

namespace EtsHost
{
    /// <summary>
    /// The stand-in project with one gateway.
    /// </summary>
    public static class GatewayProject
    {
        private const int ChannelCount = 2;
        private const int GroupCount = 16;
        private const int TemplateCount = 16;
        private const ushort EcgSlots = 64;
        private const byte FirstChannelObject = 6;

        /// <summary>
        /// The ECG modules of each channel as planned in ETS: ECG type (0 fluorescent, 1 emergency, 6 LED,
        /// 8 coloured), group (index 0..15, 16 single, 32 not assigned) and description.
        /// </summary>
        private static readonly (uint Type, uint Group, string Description)[] mEcgModules =
        {
            (6, 0, "Entrance left"),
            (6, 0, "Entrance right"),
            (8, 1, "Meeting room"),
            (0, 16, "Corridor"),
            (6, 32, "Office"),
            (1, 32, "Exit sign"),
            (6, 32, ""),
            (6, 32, "")
        };

        /// <summary>
        /// The descriptions of the first groups of each channel; the others have none.
        /// </summary>
        private static readonly string[] mGroupDescriptions = { "Entrance", "Meeting room" };

        /// <summary>
        /// The ECGs the gateway found on each channel: the 0xCB entry (type, subtype with 0x02 = colour
        /// temperature, group as above, ETS ECG index or 0xFF) and the alarm byte of the 0xCD entry
        /// (0x01 = lamp error). ECGs 0 to 3 are commissioned, 4 and 5 are found but not assigned.
        /// </summary>
        private static readonly byte[][] mFoundEcgs =
        {
            new byte[] { 6, 0x00, 0, 0, 0x00 },
            new byte[] { 6, 0x00, 0, 1, 0x01 },
            new byte[] { 8, 0x02, 1, 2, 0x00 },
            new byte[] { 0, 0x00, 16, 3, 0x00 },
            new byte[] { 6, 0x00, 32, 0xFF, 0x00 },
            new byte[] { 1, 0x00, 32, 0xFF, 0x00 }
        };

        /// <summary>
        /// A project with one gateway that has an individual address, its parameters, modules and tables.
        /// </summary>
        public static Device CreateGateway()
        {
            var lProject = new Project("Example project");
            var lDevice = new Device(lProject)
            {
                Name = "DALI gateway",
                IndividualAddressString = "1.1.10"
            };
            lDevice.Product.VisibleDescription = "Two-channel DALI gateway";

            // The first parameter gives the channel count; the plug-in converts it with Convert.ToUInt16.
            lDevice.ParameterInstanceRefs.Add(new ParameterInstanceRef("DEV-1", "DEV-Number_of_DaliChannels", (uint)ChannelCount));
            // The template modes of channel 1, then of channel 2 under the same names: the plug-in hands the
            // second sixteen to channel 2. 1 = template enabled.
            for (int lChannel = 1; lChannel <= ChannelCount; lChannel++)
            {
                for (int lTemplate = 1; lTemplate <= TemplateCount; lTemplate++)
                {
                    lDevice.ParameterInstanceRefs.Add(new ParameterInstanceRef(
                        "PROP-" + lChannel + "." + lTemplate, "PROP-TEMPLATE_MODE." + lTemplate, 1u));
                }
            }

            for (int lChannel = 1; lChannel <= ChannelCount; lChannel++)
            {
                for (int lNumber = 1; lNumber <= mEcgModules.Length; lNumber++)
                {
                    lDevice.ModuleInstances.Add(CreateEcgModule(lChannel, lNumber));
                }
                for (int lNumber = 1; lNumber <= GroupCount; lNumber++)
                {
                    lDevice.ModuleInstances.Add(CreateGroupModule(lChannel, lNumber));
                }
            }

            WriteGatewayTables(lDevice);
            return lDevice;
        }

        /// <summary>
        /// The module of ECG <paramref name="theNumber"/> (1..64) of channel <paramref name="theChannel"/>.
        /// </summary>
        private static ModuleInstance CreateEcgModule(int theChannel, int theNumber)
        {
            var lEcg = mEcgModules[theNumber - 1];
            var lModule = new ModuleInstance("ModuleECG_" + theChannel, theNumber);
            AddParameter(lModule, "DCE-Name", "ECG " + theNumber);
            AddParameter(lModule, "DCE-Description", lEcg.Description);
            AddParameter(lModule, "DCE-ECGType", lEcg.Type);
            AddParameter(lModule, "DCE-GroupAssign", lEcg.Group);
            AddParameter(lModule, "DCE-EMwithCBat", 0u);
            // ECG colour types: 0 none, 4 colour temperature (the plug-in reads them for type 8 only).
            AddColourParameters(lModule, "DCE", lEcg.Type == 8 ? 4u : 0u);
            return lModule;
        }

        /// <summary>
        /// The module of group <paramref name="theNumber"/> (1..16) of channel <paramref name="theChannel"/>.
        /// </summary>
        private static ModuleInstance CreateGroupModule(int theChannel, int theNumber)
        {
            var lModule = new ModuleInstance("ModuleGRP_" + theChannel, theNumber);
            AddParameter(lModule, "DCA-Name", "Group " + theNumber);
            AddParameter(lModule, "DCA-Description", theNumber <= mGroupDescriptions.Length ? mGroupDescriptions[theNumber - 1] : "");
            // Group colour types: 0 none, 1 colour temperature (group 2 holds the coloured ECG).
            AddColourParameters(lModule, "DCA", theNumber == 2 ? 1u : 0u);
            return lModule;
        }

        /// <summary>
        /// The colour parameters of an ECG or group, boxed as Group and ECG read them: whole numbers as uint
        /// (Group casts the colour type with (uint)), x and y as double, colours as System.Drawing.Color.
        /// </summary>
        private static void AddColourParameters(ModuleInstance theModule, string thePrefix, uint theColourType)
        {
            AddParameter(theModule, thePrefix + "-CC-ColourControlType", theColourType);
            AddParameter(theModule, thePrefix + "-CC-RGBInputTypeU", 1u);
            AddParameter(theModule, thePrefix + "-CC-RGBWInputTypeU", 1u);
            AddParameter(theModule, thePrefix + "-CC-ColourX_Input", 0.3127);
            AddParameter(theModule, thePrefix + "-CC-ColourY_Input", 0.3290);
            AddParameter(theModule, thePrefix + "-CC-ColourRGB", Color.FromArgb(255, 160, 64));
            AddParameter(theModule, thePrefix + "-CC-ColourWhite", 128u);
            AddParameter(theModule, thePrefix + "-CC-TempValueOn", 3000u);
            AddParameter(theModule, thePrefix + "-CC-ColourHue", Color.FromArgb(255, 128, 0));
        }

        /// <summary>
        /// Adds a parameter; its unique id ends in "-" and the name, as the plug-in cuts ids at the last '-'.
        /// </summary>
        private static void AddParameter(ModuleInstance theModule, string theName, object theValue)
        {
            string lUniqueId = theModule.ModuleDef.Name + "." + theModule.ModuleArguments[0].Value + "-" + theName;
            theModule.ParameterInstanceRefs.Add(new ParameterInstanceRef(lUniqueId, theName, theValue));
        }

        /// <summary>
        /// Writes the firmware (object 0, PID 0x19: version 1.4.0) and, per channel, the group status tables
        /// and the 64 entries of the ECG tables 0xCB (4 bytes), 0xCC (8 bytes: long address, minimum level, colour temperatures in
        /// Kelvin, little-endian) and 0xCD (5 bytes: mode, alarm, DALI value, KNX value, dimming curve).
        /// An empty entry has group and ECG index 0xFF and no long address.
        /// </summary>
        private static void WriteGatewayTables(Device theDevice)
        {
            var lDeviceManagement = theDevice.ParentProject.Root.CreateDeviceManagement(theDevice, false);
            lDeviceManagement.WriteProperty(0, 0x19, PropType.Generic02, 1, 1, new byte[] { 0x09, 0x00 }, null, default);
            for (int lChannel = 0; lChannel < ChannelCount; lChannel++)
            {
                byte[] lProp = Enumerable.Repeat((byte)0xFF, EcgSlots * 4).ToArray();
                var lStatic = new byte[EcgSlots * 8];
                var lStatus = new byte[EcgSlots * 5];
                for (int i = 0; i < EcgSlots; i++)
                {
                    int lLongAddress = i < mFoundEcgs.Length ? 0x3A5C00 + 0x100 * lChannel + i : 0xFFFFFF;
                    lStatic[i * 8] = (byte)(lLongAddress >> 16);
                    lStatic[i * 8 + 1] = (byte)(lLongAddress >> 8);
                    lStatic[i * 8 + 2] = (byte)lLongAddress;
                }
                for (int i = 0; i < mFoundEcgs.Length; i++)
                {
                    byte[] lEcg = mFoundEcgs[i];
                    Array.Copy(lEcg, 0, lProp, i * 4, 4);
                    lStatic[i * 8 + 3] = 85;
                    if (lEcg[1] == 0x02)
                    {
                        lStatic[i * 8 + 4] = 2700 & 0xFF;
                        lStatic[i * 8 + 5] = 2700 >> 8;
                        lStatic[i * 8 + 6] = 6500 & 0xFF;
                        lStatic[i * 8 + 7] = 6500 >> 8;
                    }
                    lStatus[i * 5 + 1] = lEcg[4];
                }
                byte lObject = (byte)(FirstChannelObject + lChannel);
                lDeviceManagement.WriteProperty(lObject, 0xCB, PropType.Generic04, 1, EcgSlots, lProp, null, default);
                lDeviceManagement.WriteProperty(lObject, 0xCC, PropType.Generic08, 1, EcgSlots, lStatic, null, default);
                lDeviceManagement.WriteProperty(lObject, 0xCD, PropType.Generic05, 1, EcgSlots, lStatus, null, default);

                // Status: the group tables 0xD0 (8 bytes), 0xCE (6 bytes, groups then ECGs: operating hours
                // and switch count, little-endian) and 0xD1 (6 bytes: ECG, converter and failure counts).
                var lGroupDyn = new byte[(GroupCount + EcgSlots) * 6];
                lGroupDyn[0] = 120;
                lGroupDyn[4] = 42;
                var lGroupFailure = new byte[GroupCount * 6];
                lGroupFailure[0] = 2;
                lGroupFailure[2] = 1;
                lDeviceManagement.WriteProperty(lObject, 0xD0, PropType.Generic08, 1, GroupCount, new byte[GroupCount * 8], null, default);
                lDeviceManagement.WriteProperty(lObject, 0xCE, PropType.Generic06, 1, GroupCount + EcgSlots, lGroupDyn, null, default);
                lDeviceManagement.WriteProperty(lObject, 0xD1, PropType.Generic06, 1, GroupCount, lGroupFailure, null, default);
            }
            lDeviceManagement.Dispose();
        }
    }
}
