// 替身: 外部框架 MECF.Framework.Common.SubstrateTrackings (WaferManager, CarrierManager) 与 Aitex.Core.Common (WaferInfo 及枚举) 的替代实现
using System.Collections.Generic;
using System.Linq;
using Aitex.Core.Common;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace Aitex.Core.Common
{
    /// <summary>
    /// 晶圆状态. 0 = 无片 (Empty/NoWafer/Absent/NoExist 同值), 1 = 有片 (Normal/Arrived 同值; DeleteWafer 以 (int)Normal 作片数 1).
    /// EfemEntity.SendMapEvent 把 0..5 译成 MAPDT 字符 0,1,3,7,8,4; 2..5 在本程序中无人写入, 不命名.
    /// </summary>
    public enum WaferStatus
    {
        Empty = 0,
        NoWafer = Empty,
        Absent = Empty,
        NoExist = Empty,
        Normal = 1,
        Arrived = Normal,
    }

    public enum WaferSize
    {
        UNKNOWN = 0,
        WS0,
        W75,
        Wafer300,
    }

    public enum WaferType
    {
        Normal,
    }

    /// <summary>E90 状态; 0 = 尚未设定</summary>
    public enum EnumE90Status
    {
        INPROCESS = 1,
        COMPLETED = 2,
    }

    /// <summary>工艺状态; 0 = 尚未设定</summary>
    public enum EnumWaferProcessStatus
    {
        Running = 1,
        InsideFinished = 2,
    }

    /// <summary>一个槽上的晶圆记录; 空槽的记录 Status = Empty</summary>
    public class WaferInfo
    {
        public WaferStatus Status { get; set; }

        public WaferSize Size { get; set; }

        public WaferType Type { get; set; }

        public bool IsEmpty => Status == WaferStatus.Empty;

        public bool IsChecked { get; set; }

        public EnumE90Status SubstE90Status { get; set; }

        public EnumWaferProcessStatus ProcessState { get; set; }

        public int Station { get; set; }

        public int Slot { get; set; }

        public int OriginStation { get; set; }

        public int OriginSlot { get; set; }

        public int NextStation { get; set; }

        public int NextStationSlot { get; set; }

        public int DestinationStation { get; set; }

        public int DestinationSlot { get; set; }
    }

    /// <summary>using static 的目标 (RobotReset.cs), 未使用成员</summary>
    public static class Switch
    {
    }
}

namespace Aitex.Core.Common.DeviceData
{
    /// <summary>设备数据接口 (SchedulerEfemRobot.MoveItem 实现)</summary>
    public interface IDeviceData
    {
        void Update(IDeviceData data);
    }
}


namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>
    /// 晶圆记录: 按位置 (ModuleName) 与槽保存 WaferInfo. 位置须先 SubscribeLocation; 未登记的位置/越界的槽视为无片, 写操作被拒绝并记日志.
    /// </summary>
    public class WaferManager
    {
        public static WaferManager Instance => Singleton<WaferManager>.Instance;

        readonly object _lock = new object();
        readonly Dictionary<ModuleName, WaferInfo[]> _locations = new Dictionary<ModuleName, WaferInfo[]>();

        public Dictionary<ModuleName, WaferInfo[]> AllLocationWafers
        {
            get
            {
                lock (_lock)
                    return _locations.ToDictionary(x => x.Key, x => (WaferInfo[])x.Value.Clone());
            }
        }

        /// <summary>无持久化数据要载入; 位置由各设备 SubscribeLocation 建立</summary>
        public void Initialize()
        {
        }

        public void SubscribeLocation(string module, int slotCount)
        {
            SubscribeLocation(ModuleHelper.Converter(module), slotCount);
        }

        public void SubscribeLocation(ModuleName module, int slotCount)
        {
            lock (_lock)
            {
                _locations.TryGetValue(module, out var old);
                var slots = new WaferInfo[slotCount];
                for (int i = 0; i < slotCount; i++)
                    slots[i] = old != null && i < old.Length ? old[i] : Empty(module, i);
                _locations[module] = slots;
            }
        }

        static WaferInfo Empty(ModuleName module, int slot)
        {
            return new WaferInfo { Status = WaferStatus.Empty, Station = (int)module, Slot = slot };
        }

        bool Valid(ModuleName module, int slot)
        {
            return _locations.TryGetValue(module, out var slots) && slot >= 0 && slot < slots.Length;
        }

        public bool IsWaferSlotLocationValid(ModuleName module, int slot)
        {
            lock (_lock)
                return Valid(module, slot);
        }

        public WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status)
        {
            return CreateWafer(module, slot, status, WaferSize.UNKNOWN, WaferType.Normal);
        }

        public WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status, WaferSize size)
        {
            return CreateWafer(module, slot, status, size, WaferType.Normal);
        }

        public WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status, WaferType type)
        {
            return CreateWafer(module, slot, status, WaferSize.UNKNOWN, type);
        }

        WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status, WaferSize size, WaferType type)
        {
            lock (_lock)
            {
                if (!Valid(module, slot))
                {
                    LOG.Write($"CreateWafer: {module} slot {slot} is not a wafer location");
                    return null;
                }
                var wafer = new WaferInfo
                {
                    Status = status,
                    Size = size,
                    Type = type,
                    Station = (int)module,
                    Slot = slot,
                    OriginStation = (int)module,
                    OriginSlot = slot,
                    NextStation = (int)module,
                    NextStationSlot = slot,
                    DestinationStation = (int)module,
                    DestinationSlot = slot,
                };
                _locations[module][slot] = wafer;
                return wafer;
            }
        }

        /// <summary>从 slot 起删除 count 个槽上的晶圆</summary>
        public void DeleteWafer(ModuleName module, int slot, int count)
        {
            lock (_lock)
            {
                for (int i = slot; i < slot + count; i++)
                {
                    if (Valid(module, i))
                        _locations[module][i] = Empty(module, i);
                }
            }
        }

        /// <summary>把记录从源槽搬到目标槽; 源槽无片或目标槽有片时不搬</summary>
        public void WaferMoved(ModuleName source, int sourceSlot, ModuleName destination, int destinationSlot, bool log)
        {
            lock (_lock)
            {
                if (!Valid(source, sourceSlot) || !Valid(destination, destinationSlot)
                    || _locations[source][sourceSlot].IsEmpty || !_locations[destination][destinationSlot].IsEmpty)
                {
                    LOG.Write($"WaferMoved: can not move {source}.{sourceSlot + 1} to {destination}.{destinationSlot + 1}");
                    return;
                }
                var wafer = _locations[source][sourceSlot];
                wafer.Station = (int)destination;
                wafer.Slot = destinationSlot;
                _locations[destination][destinationSlot] = wafer;
                _locations[source][sourceSlot] = Empty(source, sourceSlot);
            }
            if (log)
                LOG.Write($"Wafer moved from {source}.{sourceSlot + 1} to {destination}.{destinationSlot + 1}");
        }

        public WaferInfo GetWafer(ModuleName module, int slot)
        {
            lock (_lock)
                return Valid(module, slot) ? _locations[module][slot] : null;
        }

        public WaferInfo[] GetWafers(ModuleName module)
        {
            lock (_lock)
                return _locations.TryGetValue(module, out var slots) ? (WaferInfo[])slots.Clone() : new WaferInfo[0];
        }

        public bool CheckHasWafer(ModuleName module, int slot)
        {
            lock (_lock)
                return Valid(module, slot) && !_locations[module][slot].IsEmpty;
        }

        public bool CheckNoWafer(ModuleName module, int slot)
        {
            return !CheckHasWafer(module, slot);
        }

        public bool CheckNoWafer(string module, int slot)
        {
            return CheckNoWafer(ModuleHelper.Converter(module), slot);
        }

        public bool CheckWafer(ModuleName module, int slot, WaferStatus status)
        {
            lock (_lock)
                return (Valid(module, slot) ? _locations[module][slot].Status : WaferStatus.Empty) == status;
        }

        public WaferSize GetWaferSize(ModuleName module, int slot)
        {
            lock (_lock)
                return Valid(module, slot) ? _locations[module][slot].Size : WaferSize.UNKNOWN;
        }

        public void UpdateWaferProcessStatus(ModuleName module, int slot, EnumWaferProcessStatus status)
        {
            lock (_lock)
            {
                if (Valid(module, slot) && !_locations[module][slot].IsEmpty)
                    _locations[module][slot].ProcessState = status;
            }
        }
    }

    /// <summary>载具记录: 每个载具位置上载具内各槽的晶圆</summary>
    public class CarrierManager
    {
        readonly object _lock = new object();
        readonly Dictionary<string, Dictionary<int, WaferInfo>> _carriers = new Dictionary<string, Dictionary<int, WaferInfo>>();

        public void Initialize()
        {
        }

        /// <summary>登记载具位置; capacity 为可放载具数 (本程序中均为 1)</summary>
        public void SubscribeLocation(string module, int capacity)
        {
            lock (_lock)
                _carriers[module] = new Dictionary<int, WaferInfo>();
        }

        public void RegisterCarrierWafer(string module, int slot, WaferInfo wafer)
        {
            lock (_lock)
            {
                if (!_carriers.TryGetValue(module, out var wafers))
                {
                    LOG.Write($"RegisterCarrierWafer: {module} is not a carrier location");
                    return;
                }
                wafers[slot] = wafer;
            }
        }

        public void UnregisterCarrierWafer(string module, int slot)
        {
            lock (_lock)
            {
                if (_carriers.TryGetValue(module, out var wafers))
                    wafers.Remove(slot);
            }
        }
    }
}
