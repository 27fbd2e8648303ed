// Stand-in for the ETS host program's project model (Knx.Ets.Sdk.Project): the host is not rebuilt,
// this holds only the members the plug-in calls, plus constructors for the example and the tests.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Knx.Ets.Sdk.Network;

namespace Knx.Ets.Sdk
{
    /// <summary>Base of the objects of an ETS project.</summary>
    public class DomObject
    {
    }
}

namespace Knx.Ets.Sdk.Project
{
    /// <summary>An ETS project with its devices and the add-ins' project data.</summary>
    public class Project : DomObject
    {
        public Project(string name)
        {
            Name = name;
            Root = new ProjectRoot();
        }

        public string Name { get; }

        public ProjectRoot Root { get; }

        public AddinDataCollection AddinData { get; } = new AddinDataCollection();
    }

    /// <summary>The project's root: the access to the bus.</summary>
    public class ProjectRoot
    {
        /// <summary>A device can be reached when it has an individual address.</summary>
        public bool IsConnectionAvailable(Device device)
        {
            return device != null && device.HasIndividualAddress;
        }

        public DeviceManagement CreateDeviceManagement(Device device, bool connectionLess)
        {
            return new DeviceManagement(device, connectionLess);
        }
    }

    /// <summary>Named byte blocks that the add-ins keep in the project.</summary>
    public class AddinDataCollection
    {
        private readonly Dictionary<string, DeviceBinaryData> mItems = new Dictionary<string, DeviceBinaryData>();

        /// <summary>The item of that name, null when missing.</summary>
        public DeviceBinaryData this[string name]
        {
            get { return mItems.TryGetValue(name, out var item) ? item : null; }
        }

        public DeviceBinaryData Add(string name)
        {
            var item = new DeviceBinaryData(name);
            mItems[name] = item;
            return item;
        }
    }

    public class Product
    {
        public string VisibleDescription { get; set; }
    }

    /// <summary>A KNX device of the project, with its parameters, modules and binary data.</summary>
    public class Device : DomObject
    {
        public Device(Project parentProject)
        {
            ParentProject = parentProject;
        }

        public string Name { get; set; }

        public Product Product { get; } = new Product();

        public Project ParentProject { get; }

        public string IndividualAddressString { get; set; }

        public bool HasIndividualAddress
        {
            get { return !string.IsNullOrEmpty(IndividualAddressString); }
        }

        public int ReadMaxApduLength { get; set; } = 55;

        public List<ParameterInstanceRef> ParameterInstanceRefs { get; } = new List<ParameterInstanceRef>();

        public List<ModuleInstance> ModuleInstances { get; } = new List<ModuleInstance>();

        public DeviceBinaryDataCollection BinaryDatas { get; } = new DeviceBinaryDataCollection();

        /// <summary>The property tables of the device stand-in behind DeviceManagement.</summary>
        internal Dictionary<(byte, byte), List<byte[]>> PropertyTables { get; } = new Dictionary<(byte, byte), List<byte[]>>();
    }

    public class DeviceBinaryData
    {
        public DeviceBinaryData(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public byte[] Data { get; set; }
    }

    /// <summary>The device's binary data; the indexer throws for a missing name.</summary>
    public class DeviceBinaryDataCollection
    {
        private readonly List<DeviceBinaryData> mItems = new List<DeviceBinaryData>();

        public DeviceBinaryData this[string name]
        {
            get { return mItems.First(item => item.Name == name); }
        }

        public int Count
        {
            get { return mItems.Count; }
        }

        public DeviceBinaryData Add(string name)
        {
            var item = new DeviceBinaryData(name);
            mItems.Add(item);
            return item;
        }

        public void Delete(DeviceBinaryData item)
        {
            mItems.Remove(item);
        }
    }

    public class ParameterRef
    {
        public string Name { get; set; }
    }

    /// <summary>A parameter of a device or module; setting Value raises PropertyChanged.</summary>
    public class ParameterInstanceRef : INotifyPropertyChanged
    {
        private object mValue;

        public ParameterInstanceRef(string uniqueId, string name, object value)
        {
            UniqueId = uniqueId;
            ParameterRef = new ParameterRef { Name = name };
            mValue = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string UniqueId { get; }

        public ParameterRef ParameterRef { get; }

        public bool IsActive { get; set; } = true;

        public object Value
        {
            get { return mValue; }
            set
            {
                mValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }

    public class ModuleDef
    {
        public string Name { get; set; }
    }

    public class ModuleArgument
    {
        public object Value { get; set; }
    }

    /// <summary>An instance of a module (one ECG or group of a channel) with its arguments and parameters.</summary>
    public class ModuleInstance
    {
        public ModuleInstance(string moduleDefName, long argument)
        {
            ModuleDef = new ModuleDef { Name = moduleDefName };
            ModuleArguments.Add(new ModuleArgument { Value = argument });
        }

        public ModuleDef ModuleDef { get; }

        public List<ModuleArgument> ModuleArguments { get; } = new List<ModuleArgument>();

        public List<ParameterInstanceRef> ParameterInstanceRefs { get; } = new List<ParameterInstanceRef>();
    }
}
