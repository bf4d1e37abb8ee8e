// 替身: 外部框架 Aitex.Core.RT.Device (DEVICE, BaseDevice, IDevice, DeviceManagerBase, DeviceDefineManager, DeviceEntity) 的替代实现
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;

namespace Aitex.Core.RT.Device
{
    public delegate bool? DeviceOperationFunc(out string reason, int time, object[] param);

    public interface IDevice
    {
        bool Initialize();
        void Monitor();
        void Reset();
        void Terminate();
    }

    /// <summary>设备与设备操作的全局登记处</summary>
    public static class DEVICE
    {
        static readonly ConcurrentDictionary<string, object> _devices = new ConcurrentDictionary<string, object>();
        static readonly ConcurrentDictionary<string, DeviceOperationFunc> _operations = new ConcurrentDictionary<string, DeviceOperationFunc>();

        public static T GetDevice<T>(string name) where T : class
        {
            return name != null && _devices.TryGetValue(name, out var device) ? device as T : null;
        }

        public static void Register(string name, DeviceOperationFunc operation)
        {
            _operations[name] = operation;
        }

        public static bool Do(string name, int time, bool wait, params object[] args)
        {
            if (!_operations.TryGetValue(name, out var operation))
            {
                LOG.Write($"device operation {name} not registered");
                return false;
            }
            bool? result = operation(out string reason, time, args);
            if (!string.IsNullOrEmpty(reason))
                LOG.Write(reason);
            return result == true;
        }

        internal static void Add(string name, object device)
        {
            _devices[name] = device;
        }
    }

    public class BaseDevice
    {
        public BaseDevice()
        {
        }

        public BaseDevice(string module, string name, string display, string deviceId)
        {
            Module = module;
            Name = name;
            Display = display;
            DeviceID = deviceId;
        }

        public string Module { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        public string DeviceID { get; set; }

        /// <summary>节点属性 attr 给出 IO 名 (ioModule 非空时加前缀 "ioModule.")</summary>
        protected DIAccessor ParseDiNode(string attr, XmlElement node, string ioModule)
        {
            string name = IoName(attr, node, ioModule);
            if (name == null)
                return null;
            var accessor = IO.GetDi(name);
            if (accessor == null)
                LOG.Write($"{Name}: DI {name} ({attr}) not defined");
            return accessor;
        }

        protected DOAccessor ParseDoNode(string attr, XmlElement node, string ioModule)
        {
            string name = IoName(attr, node, ioModule);
            if (name == null)
                return null;
            var accessor = IO.GetDo(name);
            if (accessor == null)
                LOG.Write($"{Name}: DO {name} ({attr}) not defined");
            return accessor;
        }

        static string IoName(string attr, XmlElement node, string ioModule)
        {
            string name = node.GetAttribute(attr);
            if (string.IsNullOrEmpty(name))
                return null;
            return string.IsNullOrEmpty(ioModule) ? name : ioModule + "." + name;
        }
    }

    /// <summary>
    /// 设备管理: 按 DeviceModelNew.xml 建立设备 (分组元素的 classType 给类型名, 每个子元素一台设备, 构造参数 (module, node, ioModule)),
    /// 登记到 DEVICE, 调用派生类的 Initialize(), 再逐台 Initialize(), 之后周期调用各台 Monitor()
    /// </summary>
    public abstract class DeviceManagerBase
    {
        internal static DeviceManagerBase Current;

        readonly List<object> _devices = new List<object>();
        readonly Dictionary<string, object> _byName = new Dictionary<string, object>();
        readonly HashSet<object> _failed = new HashSet<object>();
        PeriodicJob _monitorJob;

        public bool Initialize(string modelFile, string type, ModuleName module, string ioModule, bool monitor)
        {
            Current = this;
            var doc = new XmlDocument();
            doc.Load(modelFile.Replace('\\', '/'));
            foreach (XmlElement group in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type deviceType = IoProviderManager.FindType(group.GetAttribute("classType"));
                if (deviceType == null)
                {
                    LOG.Write($"device class {group.GetAttribute("classType")} not found");
                    continue;
                }
                foreach (XmlElement node in group.ChildNodes.OfType<XmlElement>())
                {
                    try
                    {
                        Add(Activator.CreateInstance(deviceType, module.ToString(), node, ioModule), group.Name);
                    }
                    catch (Exception ex)
                    {
                        LOG.Write($"device {node.GetAttribute("id")} not created: {(ex.InnerException ?? ex).Message}");
                    }
                }
            }

            Initialize();

            foreach (var device in Snapshot())
                device.Initialize();

            if (monitor)
                _monitorJob = new PeriodicJob(50, OnMonitor, "DeviceManager", true);
            return true;
        }

        public virtual bool Initialize()
        {
            return true;
        }

        public object GetDevice(string name)
        {
            lock (_devices)
                return _byName.TryGetValue(name, out var device) ? device : null;
        }

        public void AddCustomDevice(object device, string group, Type type)
        {
            Add(device, group);
        }

        internal void ResetDevices()
        {
            foreach (var device in Snapshot())
                device.Reset();
        }

        void Add(object device, string group)
        {
            string name = Property(device, "Name") ?? group;
            string module = Property(device, "Module");
            lock (_devices)
            {
                _devices.Add(device);
                _byName[name] = device;
            }
            DEVICE.Add(name, device);
            if (!string.IsNullOrEmpty(module))
                DEVICE.Add(module + "." + name, device);
        }

        static string Property(object device, string name)
        {
            return device.GetType().GetProperty(name)?.GetValue(device)?.ToString();
        }

        List<IDevice> Snapshot()
        {
            lock (_devices)
                return _devices.OfType<IDevice>().ToList();
        }

        bool OnMonitor()
        {
            foreach (var device in Snapshot())
            {
                try
                {
                    device.Monitor();
                }
                catch (Exception ex)
                {
                    if (_failed.Add(device))
                        LOG.Write(ex);
                }
            }
            return true;
        }
    }

    /// <summary>DeviceDefine.xml: 根元素下每个子元素一个键, 文本为值</summary>
    public class DeviceDefineManager : Singleton<DeviceDefineManager>
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public void Initialize(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file.Replace('\\', '/'));
            foreach (XmlElement item in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                _values[item.Name] = item.InnerText.Trim();
        }

        public T? GetValue<T>(string key) where T : struct
        {
            if (!_values.TryGetValue(key, out var text))
                return null;
            return (T)Convert.ChangeType(text, typeof(T));
        }

        public string GetValue(string key)
        {
            return _values.TryGetValue(key, out var text) ? text : null;
        }
    }

    /// <summary>设备实体: 收到 MSG.Reset 时复位全部设备</summary>
    public class DeviceEntityT<T> : Entity where T : class
    {
        public enum MSG
        {
            Reset,
        }

        public DeviceEntityT()
        {
            fsm = new StateMachine<DeviceEntityT<T>>("DeviceEntity", 0, 50);
            AnyStateTransition(MSG.Reset, fReset, FSM_STATE.SAME);
        }

        bool fReset(object[] param)
        {
            DeviceManagerBase.Current?.ResetDevices();
            return true;
        }
    }

    public class DeviceEntity : DeviceEntityT<DeviceManagerBase>
    {
        public static DeviceEntity Instance => Singleton<DeviceEntity>.Instance;
    }
}
