// Stand-in for the ETS SDK's bus access (Knx.Ets.Sdk.Network.DeviceManagement) and, behind it, for the
// two-channel DALI gateway device: a plain in-memory device that lets the plug-in's code run, no more.
// Property tables per (object index, property id); elements are GetByteCountForReadAccess(pdt) bytes,
// indices start at 1 and index 0 reads or writes the element count (2 bytes, big-endian); an element
// that only the count made holds zeros.
using System;
using System.Collections.Generic;
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.Project;
using Knx.Ets.Sdk.Utils;

namespace Knx.Ets.Common.Types.Enumerations
{
    /// <summary>KNX property data types.</summary>
    public enum PropType : byte
    {
        VariableLength = 0x10,
        Generic01 = 0x11,
        Generic02 = 0x12,
        Generic03 = 0x13,
        Generic04 = 0x14,
        Generic05 = 0x15,
        Generic06 = 0x16,
        Generic07 = 0x17,
        Generic08 = 0x18,
        Generic09 = 0x19,
        Generic10 = 0x1A
    }
}

namespace Knx.Ets.Sdk.Utils
{
    public static class PropTypeExtensions
    {
        /// <summary>Bytes of one element of that type.</summary>
        public static int GetByteCountForReadAccess(this PropType propType)
        {
            return propType == PropType.VariableLength ? 3 : propType - PropType.Generic01 + 1;
        }
    }
}

namespace Knx.Ets.Sdk.Network
{
    [Flags]
    public enum WriteOptions
    {
        None = 0,
        LinkSegmentation = 1,
        WaitForTpAck = 2
    }

    /// <summary>Reads and writes the properties of one device.</summary>
    public class DeviceManagement : IDisposable
    {
        private const byte CommandPid = 0xDA;
        private const byte CommissionSyncPid = 0xE0;
        private const byte EcgPropPid = 0xCB;
        private const byte PluginSync = 24;

        private readonly Device mDevice;

        /// <summary>The in-memory device answers with or without a connection, so both kinds behave alike.</summary>
        public DeviceManagement(Device device, bool connectionLess)
        {
            mDevice = device;
        }

        public int MaxApduLength { get; } = 254;

        public int MaxUsedApduLength { get; set; }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>The stand-in device has no access protection: any key is taken.</summary>
        public void TryChangeAuthorization(uint key, byte level)
        {
        }

        /// <summary>The elements that exist from <paramref name="start"/> on, at most <paramref name="count"/>.</summary>
        public byte[] ReadProperty(byte objectIndex, byte propertyId, PropType propType, ushort start, ushort count, int size)
        {
            var table = Table(objectIndex, propertyId);
            var result = new List<byte>();
            if (start == 0)
            {
                result.Add((byte)(table.Count >> 8));
                result.Add((byte)table.Count);
                return result.ToArray();
            }
            int elementSize = propType.GetByteCountForReadAccess();
            for (int i = start; i < start + count && i <= table.Count; i++)
            {
                var element = new byte[elementSize];
                Array.Copy(table[i - 1], element, Math.Min(elementSize, table[i - 1].Length));
                result.AddRange(element);
            }
            return result.ToArray();
        }

        /// <summary>Stores <paramref name="count"/> elements from <paramref name="data"/>, growing the table.</summary>
        public void WriteProperty(byte objectIndex, byte propertyId, PropType propType, ushort start, ushort count, byte[] data, object userState, WriteOptions options)
        {
            var table = Table(objectIndex, propertyId);
            if (start == 0)
            {
                int size = (data[0] << 8) | data[1];
                while (table.Count > size) table.RemoveAt(table.Count - 1);
                while (table.Count < size) table.Add(new byte[0]);
                return;
            }
            int elementSize = propType.GetByteCountForReadAccess();
            for (int i = 0; i < count; i++)
            {
                var element = new byte[elementSize];
                Array.Copy(data, i * elementSize, element, 0, Math.Min(elementSize, data.Length - i * elementSize));
                while (table.Count < start + i) table.Add(new byte[elementSize]);
                table[start + i - 1] = element;
            }
            if (propertyId == CommandPid)
            {
                Execute(objectIndex, table[start - 1]);
            }
        }

        /// <summary>Carries out a command as the device does and reports it finished.</summary>
        private void Execute(byte objectIndex, byte[] command)
        {
            if (command[0] == PluginSync)
            {
                var sync = Table(objectIndex, CommissionSyncPid);
                var ecgs = Table(objectIndex, EcgPropPid);
                for (int i = 0; i < sync.Count && i < ecgs.Count; i++)
                {
                    var entry = sync[i];
                    var ecg = ecgs[i];
                    Array.Resize(ref entry, 2);
                    Array.Resize(ref ecg, 4);
                    ecg[3] = entry[0];
                    ecg[2] = entry[1];
                    ecgs[i] = ecg;
                }
            }
            Array.Clear(command, 0, command.Length);
        }

        private List<byte[]> Table(byte objectIndex, byte propertyId)
        {
            if (!mDevice.PropertyTables.TryGetValue((objectIndex, propertyId), out var table))
            {
                table = new List<byte[]>();
                mDevice.PropertyTables[(objectIndex, propertyId)] = table;
            }
            return table;
        }
    }
}
