using Dali.Localization;
using Knx.Ets.Common.Types;
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Dialogs;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.Project;
using Knx.Ets.Sdk.Utils;
using System;

namespace Dali.DcaApp
{
    /// <summary>
    /// This class can be used to access DALI devices that are connected via BCU. 
    /// It simplifies the access to device properties, with the given information of a DALI ECG.
    /// </summary>
    public class HawkDeviceConnection : DeviceConnection
    {
        /// <summary>
        /// Constructor of a HawkDeviceConnection.
        /// </summary>
        /// <param name="theDevice">The ets project device that has to be addressed</param>
        /// <param name="theIndex">Index of DALI ECG in selected Device</param>
        /// <param name="isConnectionLess">determines if KNX communication should be uses as connectionless</param>
        public HawkDeviceConnection(Device theDevice, int theIndex, bool isConnectionLess = false)
                : base(theDevice, theIndex, isConnectionLess)
        {

        }

        private DeviceManagement mDeviceManagement;

        /// <summary>
        /// Connect to the device with underlying device characteristics
        /// </summary>
        public override void Connect()
        {
            try
            {
                if (mDeviceManagement == null)
                {
                    var hasConnection = false;
                    IsConnected = false;
                    if (Device.HasIndividualAddress)
                    {
                        var projectRoot = Device.ParentProject.Root;

                        if (projectRoot.IsConnectionAvailable(Device))
                        {
                            mDeviceManagement = projectRoot.CreateDeviceManagement(Device, IsConnectionLess);

                            if(mDeviceManagement != null)
                            {
                                hasConnection = true;
                            }
                        }
                    }
                    if (!hasConnection)
                    {
                        DcaException.Kind reason = Device.HasIndividualAddress ? DcaException.Kind.MissingInterface : DcaException.Kind.MissingIndividualId;
                        throw new DcaException(reason);
                    }
                }

                if (!IsConnected)
                {
                    try
                    {
                        mDeviceManagement.Connect();
                        ushort bufferSize = (ushort)Math.Min(Device.ReadMaxApduLength, mDeviceManagement.MaxApduLength);
                        if (bufferSize > 0 )
                        {
                            mDeviceManagement.MaxUsedApduLength = bufferSize;
                        }

                        IsConnected = true;
                    }
                    catch (Exception ex)
                    {
                        if (!(ex is NotSupportedException || ex is UnauthorizedAccessException))
                        {
                            throw;
                        }
                        var retryCount = 1;

                        if (ex is NotSupportedException)
                        {
                            mDeviceManagement.Disconnect();
                            mDeviceManagement.Dispose();
                            mDeviceManagement = Device.ParentProject.Root.CreateDeviceManagement(Device, false);
                            IsConnectionLess = false;
                        }
                        while (retryCount >= 0)
                        {
                            if (ex is UnauthorizedAccessException)
                            {
                                UIAction.DoInvoke(() =>
                                {
                                    mDeviceManagement.TryChangeAuthorization(resolveBcuKey.Invoke(), 0x00);
                                });
                            }

                            try
                            {
                                mDeviceManagement.Connect();
                                ushort bufferSize = (ushort)Math.Min(Device.ReadMaxApduLength, mDeviceManagement.MaxApduLength);
                                if (bufferSize > 0)
                                {
                                    mDeviceManagement.MaxUsedApduLength = bufferSize;
                                }
                            }
                            catch (UnauthorizedAccessException authEx)
                            {
                                ex = authEx;
                                --retryCount;
                                continue;
                            }
                            IsConnected = true;
                            break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                if (mDeviceManagement != null)
                {
                    mDeviceManagement.Dispose();
                    mDeviceManagement = null;
                }
                this.IsConnected = false;
                throw new DcaException((ex as DcaException != null) ? (ex as DcaException).Reason : DcaException.Kind.MissingIndividualId, XmlLangDictionary.Get("ERR_CONNECTION_FAILED", "Device connection failed!\nPlease check physical address of device"), ex);
            }
        }

        private Func<UInt32> resolveBcuKey = () =>
        {
            var dialog = new BcuKeyDialog();
            var result = dialog.ShowDialog();
            if ((result.HasValue) && result.Value)
            {
                return dialog.BcuKey;
            }
            return 0xFFFFFFFF;
        };

        /// <summary>
        /// Disconnect connection from device with underlying DALI information
        /// </summary>
        public override void Disconnect()
        {
            mDeviceManagement.Disconnect();
            this.IsConnected = false;
        }


        private static PropType DataType(DeviceConnection.PropertyType type)
        {
            switch (type)
            {
                case DeviceConnection.PropertyType.PropertyHawkFirmware: return PropType.Generic02;
                case DeviceConnection.PropertyType.PropertyFirmware: return PropType.Generic03;
                case DeviceConnection.PropertyType.PropertyTypeComissionSync: return PropType.Generic02;
                case DeviceConnection.PropertyType.PropertyTypeEVG_Prop: return PropType.Generic04;
                case DeviceConnection.PropertyType.PropertyTypeEVG_Static: return PropType.Generic08;
                case DeviceConnection.PropertyType.PropertyTypeEVG_Status: return PropType.Generic05;
                case DeviceConnection.PropertyType.PropertyTypeGroup_Dyn: return PropType.Generic06;
                case DeviceConnection.PropertyType.PropertyTypeGroup_Status: return PropType.Generic08;
                case DeviceConnection.PropertyType.PropertyTypeGroup_Failure: return PropType.Generic06;
                case DeviceConnection.PropertyType.PropertyTypeScene_Assign: return PropType.Generic01;
                case DeviceConnection.PropertyType.PropertyTypeScene_GroupValue: return PropType.Generic08;
                case DeviceConnection.PropertyType.PropertyTypeScene_KnxMap: return PropType.Generic01;
                case DeviceConnection.PropertyType.PropertyTypeCommand: return PropType.Generic03;
                case DeviceConnection.PropertyType.PropertyTypeColourC_Event: return PropType.Generic10;
                case DeviceConnection.PropertyType.PropertyTypeColourC_Assign: return PropType.Generic10;
                case DeviceConnection.PropertyType.PropertyTypeExtCommand: return PropType.Generic08;
            }

            return PropType.VariableLength;
        }

        /// <summary>
        /// Function to read the dca application firmware info of the device
        /// </summary>
        /// <returns>dca application firmware info</returns>
        public override byte[] ReadFirmwareProperty()
        {
            return ReadProperty(0x00, PropertyType.PropertyHawkFirmware, 1, 1);

        }


        /// <summary>
        /// Function to read the table size of the given property.
        /// </summary>
        /// <param name="theProperty">Type of the property</param>
        /// <returns>The table size that was read from the device</returns>
        public override int ReadPropertyTableSize(DeviceConnection.PropertyType theProperty)
        {
            if (!IsConnected)
            {
                Connect();

                if ((mDeviceManagement == null) || (!IsConnected))
                {
                    throw new Exception("Read Property: Device Management: Connection failed.");
                }
            }
            var dataType = PropType.Generic02;
            var bytesToRead = dataType.GetByteCountForReadAccess();
            var result = mDeviceManagement.ReadProperty(ChannelObjId, (byte)theProperty, dataType, 0x00, 1, bytesToRead);
            if(result != null && result.Length == 2)
            {
                return (result[0] << 8) | result[1];
            }
            return 0;
        }

        /// <summary>
        /// Function to read a property with given information at the first index.
        /// </summary>
        /// <param name="type">Type of the property</param>
        /// <param name="count">Count of elements to be read</param>
        /// <returns>The array of bytes that was read by the device</returns>
        public override byte[] ReadProperty(DeviceConnection.PropertyType type, ushort count)
        {
            return ReadProperty(ChannelObjId, type, 1, count);
        }

        /// <summary>
        /// Function to read a property with given information at the given index.
        /// </summary>
        /// <param name="type">Type of the property</param>
        /// <param name="index">Index of object instance</param>
        /// <param name="count">Count of elements to be read</param>
        /// <returns>The array of bytes that was read by the device</returns>
        public override byte[] ReadProperty(DeviceConnection.PropertyType type, ushort index, ushort count)
        {
            return ReadProperty(ChannelObjId, type, index, count);

        }

        /// <summary>
        /// Function to read a property of with the specific object ObjIndex at the given index.
        /// </summary>
        /// <param name="objIndex">Index of the device </param>
        /// <param name="type">Type of the property</param>
        /// <param name="index">Index of object instance</param>
        /// <param name="count">Count of elements to be read</param>
        /// <returns>The array of bytes that was read by the device</returns>
        public byte[] ReadProperty(byte objIndex, DeviceConnection.PropertyType type, ushort index, ushort count)
        {
            if (!IsConnected)
            {
                Connect();

                if ((mDeviceManagement == null) || (!IsConnected))
                {
                    throw new Exception("Read Property: Device Management: Connection failed.");
                }
            }
            var dataType = DataType(type);
            var bytes = dataType.GetByteCountForReadAccess();
            return mDeviceManagement.ReadProperty(objIndex, (byte)type, dataType, index, count, bytes);
        }

        /// <summary>
        /// Function to write the table size of the given property to the device.
        /// </summary>
        /// <param name="type">Type of property to write</param>
        /// <param name="size">Table size to write onto the device</param>
        /// <returns>Written successfully? yes/no</returns>
        public override bool WritePropertyTableSize(DeviceConnection.PropertyType type, int size)
        {
            if(!IsConnected)
            {
                Connect();

                if ((mDeviceManagement == null) || (!IsConnected))
                {
                    throw new Exception("Write Property: Device Management: Connection failed.");
                }
            }
            byte[] bytes = new byte[2];
            bytes[0] = (byte)((size & 0xFF00) >> 8);
            bytes[1] = (byte)(size & 0xFF);
            mDeviceManagement.WriteProperty(ChannelObjId, (byte)type, PropType.Generic02, 0x00, 1, bytes, null, default(WriteOptions));
            return true;
        }

        /// <summary>
        /// Function to write a property with the given data array, to the device with a default count and a default index.
        /// </summary>
        /// <param name="type">Type of property to write</param>
        /// <param name="bytes">Data to write onto the device</param>
        /// <param name="count">Count of elements to be written</param>
        /// <returns>Written successfully? yes/no</returns>
        public override bool WriteProperty(DeviceConnection.PropertyType type, byte[] bytes, ushort count)
        {
            return WriteProperty(ChannelObjId, type, bytes, count);
        }

        /// <summary>
        /// Function to write a property with the given data array, to the device with the given count and the given index.
        /// </summary>
        /// <param name="type">Type of property to write</param>
        /// <param name="bytes">Data to write onto the device</param>
        /// <param name="index">Index to specify the array element to be written</param>
        /// <param name="count">Count of elements to be written</param>
        /// <returns>Written successfully? yes/no</returns>
        public override bool WriteProperty(DeviceConnection.PropertyType type, byte[] bytes, ushort index, ushort count)
        {
            return WriteProperty(ChannelObjId, type, bytes, index, count);
        }

        /// <summary>
        /// Function to write a property with the given data array, to the device with a default count and a default index.
        /// </summary>
        /// <param name="objIndex">ObjIndex to write</param>
        /// <param name="type">Type of property to write</param>
        /// <param name="bytes">Data to write onto the device</param>
        /// <param name="count">Count of elements to be written</param>
        /// <returns>Written successfully? yes/no</returns>
        public bool WriteProperty(byte objIndex, DeviceConnection.PropertyType type, byte[] bytes, ushort count)
        {
            return WriteProperty(objIndex, type, bytes, 1, count);
        }

        /// <summary>
        /// Function to write a property with the given data array, to the device with the given parameters: 
        /// </summary>
        /// <param name="objId">ObjIndex to write</param>
        /// <param name="type">Type of property to write</param>
        /// <param name="bytes">Data to write onto the device</param>
        /// <param name="index">Index to specify the array element to be written</param>
        /// <param name="count">Count of elements to be written</param>
        /// <returns>Written successfully? yes/no</returns>
        public override bool WriteProperty(byte objId, DeviceConnection.PropertyType type, byte[] bytes, ushort index, ushort count)
        {
            if (!IsConnected)
            {
                Connect();

                if ((mDeviceManagement == null) || (!IsConnected))
                {
                    throw new Exception("Write Property: Device Management: Connection failed.");
                }
            }
            mDeviceManagement.WriteProperty(objId, (byte)type, DataType(type), index, count, bytes, null, WriteOptions.LinkSegmentation | WriteOptions.WaitForTpAck);
            return true;
        }

        /// <summary>
        /// Overridden function to close the device connection.
        /// </summary>
        public override void Dispose()
        {
            if (IsConnected)
            {
                Disconnect();
            }

            if (mDeviceManagement != null)
            {
                mDeviceManagement.Dispose();
                mDeviceManagement = null;
            }

            base.Dispose();
        }
    }
}
