/*
 * Drives DeviceConnection and Firmware against the in-memory DeviceManagement, whose property
 * tables sit on the Device and are keyed by object index and property id. Two connections to one
 * device therefore share data, while a different second argument to CreateDeviceConnection sees
 * separate tables. The tests check that written elements and counts come back, that firmware bytes
 * become capability flags, and that a device without an individual address is not connected.
 */
using Dali.DcaApp;
using Knx.Ets.Sdk.Project;
using Xunit;
using PropertyType = Dali.DcaApp.DeviceConnection.PropertyType;

namespace Dali.DcaApp.Tests
{
    public class DeviceConnectionTests
    {
        /// <summary>
        /// The default address makes the root treat the device as reachable; null gives a device
        /// without one, as the refusal test needs.
        /// </summary>
        internal static Device NewGateway(string theAddress = "1.1.10")
        {
            return new Device(new Project("Test")) { IndividualAddressString = theAddress };
        }

        [Fact]
        public void TableWrittenOnAChannelIsReadBackWithItsCount()
        {
            var lDevice = NewGateway();
            using (var lConnection = DeviceConnection.CreateDeviceConnection(lDevice, 1))
            {
                byte[] lEcgs = { 1, 2, 3, 4, 5, 6, 7, 8 };
                // Eight bytes for two elements: each ECG property element here is four bytes.
                Assert.True(lConnection.WriteProperty(PropertyType.PropertyTypeEVG_Prop, lEcgs, 2));

                Assert.Equal(2, lConnection.ReadPropertyTableSize(PropertyType.PropertyTypeEVG_Prop));
                Assert.Equal(lEcgs, lConnection.ReadProperty(PropertyType.PropertyTypeEVG_Prop, 2));
                // Only the second element comes back; the in-memory device returns no element past
                // the table's count instead of padding the read.
                Assert.Equal(new byte[] { 5, 6, 7, 8 }, lConnection.ReadProperty(PropertyType.PropertyTypeEVG_Prop, 2, 5));
            }
            using (var lOther = DeviceConnection.CreateDeviceConnection(lDevice, 0))
            {
                // Index 0 uses another table of the same device, created empty on first access, so
                // the count written through index 1 does not show there.
                Assert.Equal(0, lOther.ReadPropertyTableSize(PropertyType.PropertyTypeEVG_Prop));
            }
        }

        [Fact]
        public void TableSizeWrittenAtIndexZeroSetsTheCount()
        {
            using (var lConnection = DeviceConnection.CreateDeviceConnection(NewGateway(), 0))
            {
                Assert.True(lConnection.WritePropertyTableSize(PropertyType.PropertyTypeGroup_Status, 16));
                Assert.Equal(16, lConnection.ReadPropertyTableSize(PropertyType.PropertyTypeGroup_Status));
                // The count alone creates sixteen empty elements, each read back as eight zero
                // bytes: 16 × 8 = 128.
                Assert.Equal(16 * 8, lConnection.ReadProperty(PropertyType.PropertyTypeGroup_Status, 16).Length);
            }
        }

        [Fact]
        public void FirmwareIsReadIntoItsCapabilities()
        {
            var lDevice = NewGateway();
            // Writes the firmware value straight into the device: PropType 0x12 is Generic02, so
            // this is one two-byte element at start 1.
            lDevice.ParentProject.Root.CreateDeviceManagement(lDevice, false)
                .WriteProperty(0, 0x19, (Knx.Ets.Common.Types.Enumerations.PropType)0x12, 1, 1, new byte[] { 0x09, 0x00 }, null, default);

            var lFirmware = new Firmware();
            using (var lConnection = DeviceConnection.CreateDeviceConnection(lDevice, 0))
            {
                lFirmware.BuildFromArray(lConnection.ReadFirmwareProperty());
            }
            // 0x0900 packs version 1.4.0
            Assert.True(lFirmware.IsValid);
            Assert.True(lFirmware.HasSceneKnxMap);
            Assert.True(lFirmware.HasGroupPreAssign);
            Assert.False(lFirmware.HasSingleEcg);

            Assert.Equal(DeviceConnection.ByteCount(PropertyType.PropertyHawkFirmware), DeviceConnection.ByteCountTotal(PropertyType.PropertyHawkFirmware));
            Assert.Equal(DeviceConnection.ByteCount(PropertyType.PropertyFirmware), DeviceConnection.ByteCountTotal(PropertyType.PropertyFirmware));

            lFirmware.BuildFromArray(new byte[] { 2, 2, 0 });
            Assert.True(lFirmware.HasSingleEcg);
            Assert.True(lFirmware.HasGroupPreAssign);
            lFirmware.BuildFromArray(new byte[] { 1, 3, 0 });
            Assert.False(lFirmware.HasGroupPreAssign);
            lFirmware.Reset();
            Assert.False(lFirmware.IsValid);
            Assert.False(lFirmware.HasSceneKnxMap);
        }

        [Fact]
        public void DeviceWithoutIndividualAddressIsRefused()
        {
            using (var lConnection = new HawkDeviceConnection(NewGateway(null), 0))
            {
                // The exception type is not named; its Reason is read by reflection, and the
                // connection must stay disconnected afterwards.
                var lError = Assert.ThrowsAny<System.Exception>(() => lConnection.Connect());
                Assert.Equal("MissingIndividualId", lError.GetType().GetProperty("Reason").GetValue(lError).ToString());
                Assert.False(lConnection.IsConnected);
            }
        }
    }
}
