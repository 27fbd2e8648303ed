using System;
using Knx.Ets.Sdk.Project;
namespace Dali.DcaApp
{
	public class DeviceConnection : IDisposable
	{
		public enum PropertyType
		{
			PropertyTypeNone = 0x00,
			/// <summary>
			///  DCA V3 exchange firmware version
			/// </summary>
			PropertyHawkFirmware = 0x19,
			/// <summary>
			///  DCA V2 exchange firmware version
			/// </summary>
			PropertyFirmware = 0x41,
			/// <summary>
			///  DCA V2 and V3 exchange EVG Prop table
			/// </summary>
			PropertyTypeEVG_Prop = 0xcb,
			/// <summary>
			///  DCA V2 exchange EVG Static table
			/// </summary>
			PropertyTypeEVG_Static = 0xcc,
			/// <summary>
			///  DCA V2 exchange EVG Status table
			/// </summary>
			PropertyTypeEVG_Status = 0xcd,
			/// <summary>
			///  DCA V2 exchange Group Dynamic table (for groups and broadcast)
			/// </summary>
			PropertyTypeGroup_Dyn = 0xce,
			/// <summary>
			///  DCA V2 exchange Group Status table (for groups and broadcast)
			/// </summary>
			PropertyTypeGroup_Status = 0xd0,
			/// <summary>
			///  DCA V2 exchanghe Group Failure table (module failure signals)
			/// </summary>
			PropertyTypeGroup_Failure = 0xd1,
			/// <summary>
			///  DCA V2 exchange Scene Mask table
			/// </summary>
			PropertyTypeScene_Assign = 0xd4,
			/// <summary>
			///  DCA V2 exchange Scene Group-Value table
			/// </summary>
			PropertyTypeScene_GroupValue = 0xd6,
			/// <summary>
			///  DCA V2 exchange command to module
			/// </summary>
			PropertyTypeCommand = 0xda,
			/// <summary>
			///  DCA V2 exchange commissioning properties
			/// </summary>
			PropertyTypeComissionSync = 0xe0,
			/// <summary>
			///  DCA V3 exchange Template Command table
			/// </summary>
			PropertyTypeColourC_Event = 0xe1,
			/// <summary>
			///  DCA V3 exchange Template Assign table
			/// </summary>
			PropertyTypeColourC_Assign = 0xe2,
			/// <summary>
			///  DCA V3 exchange the extended command
			/// </summary>
			PropertyTypeExtCommand = 0xe3,
			/// <summary>
			///  DCA V3 exchange Scene KNX Mapping table
			/// </summary>
			PropertyTypeScene_KnxMap = 0xE4
		}

		const byte BaseObjId = 0x06;

		bool mIsConnected;

		Knx.Ets.Sdk.Project.Device mDevice;

		public DeviceConnection(Knx.Ets.Sdk.Project.Device theDevice, int theIndex = 0x00, Boolean isConnectionLess = false)
		{
			mDevice = theDevice;
			this.ChannelObjId = (byte)(BaseObjId + theIndex);
			this.IsConnectionLess = isConnectionLess;
		}

		/// <summary>
		/// Calculates the size of one element for one PropertyType.
		/// </summary>
		public static int ByteCount(PropertyType type)
		{
			switch (type)
			{
				case PropertyType.PropertyFirmware: return 2;
				case PropertyType.PropertyHawkFirmware: return 3;
				case PropertyType.PropertyTypeEVG_Prop: return 4;
				case PropertyType.PropertyTypeEVG_Static: return 8;
				case PropertyType.PropertyTypeEVG_Status: return 5;
				case PropertyType.PropertyTypeGroup_Dyn: return 6;
				case PropertyType.PropertyTypeGroup_Status: return 8;
				case PropertyType.PropertyTypeGroup_Failure: return 6;
				case PropertyType.PropertyTypeScene_Assign: return 1;
				case PropertyType.PropertyTypeScene_GroupValue: return 8;
				case PropertyType.PropertyTypeScene_KnxMap: return 1;
				case PropertyType.PropertyTypeCommand: return 3;
				case PropertyType.PropertyTypeComissionSync: return 2;
				case PropertyType.PropertyTypeColourC_Event: return 10;
				case PropertyType.PropertyTypeColourC_Assign: return 10;
				case PropertyType.PropertyTypeExtCommand: return 8;
			}
			return 0;
		}

		/// <summary>
		/// Calculates the total size (all elements) for one PropertyType.
		/// </summary>
		public static int ByteCountTotal(PropertyType theType)
		{
			switch (theType)
			{
				case PropertyType.PropertyFirmware: return 2;
				case PropertyType.PropertyHawkFirmware: return 3;
				case PropertyType.PropertyTypeEVG_Prop: return (DevECG.MAX_ECG_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeEVG_Static: return (DevECG.MAX_ECG_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeEVG_Status: return (DevECG.MAX_ECG_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeScene_Assign: return (DeviceWrapper.MAX_SCENES * ByteCount(theType));
				case PropertyType.PropertyTypeScene_GroupValue: return (DeviceWrapper.MAX_SCENES * DevECG.MAX_ECG_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeScene_KnxMap: return (DeviceWrapper.MAX_SCENES * ByteCount(theType));
				case PropertyType.PropertyTypeCommand: return ByteCount(theType);
				case PropertyType.PropertyTypeGroup_Dyn: return ((Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT) * ByteCount(theType));
				case PropertyType.PropertyTypeGroup_Status: return (Group.MAX_GROUP_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeGroup_Failure: return (Group.MAX_GROUP_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeComissionSync: return (DevECG.MAX_ECG_COUNT * ByteCount(theType));
				case PropertyType.PropertyTypeColourC_Event: return (DeviceWrapper.MAX_TPL_COMMANDS * ByteCount(theType));
				case PropertyType.PropertyTypeColourC_Assign: return (DeviceWrapper.MAX_TEMPLATES * ByteCount(theType));
				case PropertyType.PropertyTypeExtCommand: return ByteCount(theType);
			}
			return 0x00;
		}

		/// <summary>
		/// The KNX device of this connection.
		/// </summary>
		/// <value>Valid reference to a Device object or null.</value>
		public Knx.Ets.Sdk.Project.Device Device
		{
			get { return mDevice; }
		}

		public byte ChannelObjId { get; private set; }

		public bool IsConnectionLess { get; protected set; }

		/// <summary>
		/// Connection is established and ready to send/receive data.
		/// </summary>
		/// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
		public virtual bool IsConnected
		{
			get { return mIsConnected; }
			protected set { mIsConnected = value; }
		}

		/// <summary>
		/// Start the process of connecting to the KNX device for more data transfers.
		/// </summary>
		public virtual void Connect()
		{
			mIsConnected = true;
		}

		/// <summary>
		/// Closes the current connection and frees resources related to both the device and the bus.
		/// </summary>
		public virtual void Disconnect()
		{
			mIsConnected = false;
		}

		public virtual byte[] ReadProperty(PropertyType type, ushort count, Boolean Is18)
		{
			return new byte[0];
		}

		/// <summary>
		/// Read <paramref name="count"/> elements of PropertyType <paramref name="type"/> from a connected device.
		/// </summary>
		/// <returns>Response from the device (including index bytes).</returns>
		/// <param name="type">PropertyType of the element.</param>
		/// <param name="count">Number of elements.</param>
		public virtual byte[] ReadProperty(PropertyType type, ushort count)
		{
			return new byte[0];
		}

		/// <summary>
		/// Read <paramref name="count"/> elements of PropertyType <paramref name="type"/> from the devices property table
		/// starting at <paramref name="index"/>.
		/// </summary>
		/// <returns>Response from the device (including index bytes).</returns>
		/// <param name="type">PropertyType of the element.</param>
		/// <param name="index">Start index inside the tables.</param>
		/// <param name="count">Count of elements.</param>
		public virtual byte[] ReadProperty(PropertyType type, ushort index, ushort count)
		{
			return new byte[0];
		}

		/// <summary>
		/// Reads the firmware property from a connected device.
		/// </summary>
		/// <returns>Firmware version of the connected device (major version and minor version).</returns>
		public virtual byte[] ReadFirmwareProperty()
		{
			return new byte[0];
		}

		/// <summary>
		/// Reads the property table size.
		/// </summary>
		/// <returns>Number of elements of PropertyType <paramref name="theProperty"/> inside the device's memory.</returns>
		/// <param name="theProperty">The element type.</param>
		public virtual int ReadPropertyTableSize(PropertyType theProperty)
		{
			return 0x00;
		}

		/// <summary>
		/// Writes the properties table size.
		/// </summary>
		/// <returns>Sucess of operation.</returns>
		/// <param name="theProperty">The element type.</param>
		/// <param name="theSize">New size of the element.</param>
		public virtual bool WritePropertyTableSize(PropertyType theProperty, int theSize)
		{
			return false;
		}

		/// <summary>
		/// Write <paramref name="count"/> elements of PropertyType <paramref name="type"/> to the devices property table.
		/// </summary>
		/// <returns>Sucess of operation.</returns>
		/// <param name="type">PropertyType of the elements.</param>
		/// <param name="value">Data to be written (has to have <paramref name="count"/> elements).</param>
		/// <param name="count">Count of elements to write.</param>
		public virtual bool WriteProperty(PropertyType type, byte[] value, ushort count)
		{
			return false;
		}

		/// <summary>
		/// Write <paramref name="count"/> elements of PropertyType <paramref name="type"/> to the devices property table
		/// at <paramref name="index"/>.
		/// </summary>
		/// <returns>Sucess of operation.</returns>
		/// <param name="type">PropertyType of the elements.</param>
		/// <param name="value">Data to be written (has to have <paramref name="count"/> elements).</param>
		/// <param name="index">Start index of table.</param>
		/// <param name="count">Count of elements to write.</param>
		public virtual bool WriteProperty(PropertyType type, byte[] value, ushort index, ushort count)
		{
			return false;
		}

		/// <summary>
		/// Write <paramref name="count"/> elements of PropertyType <paramref name="type"/> to the devices property table
		/// at <paramref name="index"/> using object id <paramref name="objId"/>.
		/// </summary>
		/// <returns>Success of operation.</returns>
		/// <param name="objId">Object identifier.</param>
		/// <param name="type">PropertyType of the elements.</param>
		/// <param name="value">Data to be written (has to have <paramref name="count"/> elements).</param>
		/// <param name="index">Start index of table.</param>
		/// <param name="count">Count of elements to write.</param>
		public virtual bool WriteProperty(byte objId, PropertyType type, byte[] value, ushort index, ushort count)
		{
			return false;
		}

		public virtual void Dispose()
		{
			mDevice = null;
		}

		/// <summary>
		/// Create an object of type <see cref="DeviceConnection"/> with the given <see cref="Knx.Ets.Sdk.Project.Device"/> object.
		/// </summary>
		/// <returns>Instance of <see cref="DeviceConnection"/>.</returns>
		/// <param name="theDevice">Knx.Ets.Sdk.Project.Device object.</param>
		/// <param name="theIndex">Index of the out goin object.</param>
		/// <param name="isConnectionLess">indictates if the connection is supported by connectionless data transfers.</param>
		public static DeviceConnection CreateDeviceConnection(Knx.Ets.Sdk.Project.Device theDevice, int theIndex, Boolean isConnectionLess = false)
		{
			return new HawkDeviceConnection(theDevice, theIndex, isConnectionLess);
		}
	}
}
