// 替身 (占位): 外部设备 OcrReader / OmronRfidReader / OmronBarcodeReader / Ffu / EquipmentMonitor / SimpleBuffer 的简易替代.
// 手头没有这些设备的协议资料, 只有调用方用到的成员; 读码器接受命令, 忙 0.2 秒, 不产生 ID, RFID 读出写入过的 ID, FFU 设定不会成功.
using Aitex.Core.RT.Log;
using MECF.Framework.Common.SubstrateTrackings;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders
{
    /// <summary>晶圆 ID 读码器 (占位, 无协议资料): 接受命令, 忙 0.2 秒后完成, 不产生 ID</summary>
    public class OcrReader
    {
        System.DateTime _busyUntil;

        public bool Busy => System.DateTime.UtcNow < _busyUntil;

        public bool Read(out string reason) => Accept("Read", out reason);

        public bool Read(bool isLaserMark1, out string reason) => Accept("Read", out reason);

        public bool LoadJob(string jobName, out string reason) => Accept("LoadJob " + jobName, out reason);

        public bool Online(bool online, out string reason) => Accept("Online " + online, out reason);

        bool Accept(string command, out string reason)
        {
            reason = string.Empty;
            LOG.Write($"WIDReader stand-in: {command}");
            _busyUntil = System.DateTime.UtcNow.AddMilliseconds(200);
            return true;
        }
    }
}


namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.CarrierIdReaders.OmronRFID
{
    /// <summary>载具 RFID 读写器 (占位, 无协议资料): 记住写入的 ID, 读出写入过的 ID</summary>
    public class OmronRfidReader
    {
        string _carrierId;

        public bool Read(out string reason)
        {
            reason = _carrierId ?? "no carrier ID written";
            return _carrierId != null;
        }

        public bool Write(string carrierId, out string reason)
        {
            reason = string.Empty;
            _carrierId = carrierId;
            return true;
        }
    }
}

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.CarrierIdReaders.OmronBarcode
{
    /// <summary>载具条码读码器 (占位; src 只作 GetDevice 的类型)</summary>
    public class OmronBarcodeReader
    {
    }
}

namespace Aitex.Core.RT.Device.Unit
{
    /// <summary>风机过滤单元 (占位, 无 MemoBus 协议资料): 设定速度不会成功, SpeedSet1/2 保持 false</summary>
    public class Ffu
    {
        public static bool SpeedSet1 { get; protected set; }

        public static bool SpeedSet2 { get; protected set; }

        public string Module { get; }

        public string Name { get; }

        public string DeviceId { get; }

        public string PortName { get; }

        public Ffu(string module, string name, string deviceId, string portName)
        {
            Module = module;
            Name = name;
            DeviceId = deviceId;
            PortName = portName;
        }

        public bool StartAndSetSpeed(int speed)
        {
            LOG.Write($"{Name}: FFU stand-in has no driver, speed {speed} not set");
            return false;
        }
    }

    /// <summary>设备监视 (占位; src 只创建并登记)</summary>
    public class EquipmentMonitor
    {
    }
}

namespace Aitex.Core.RT.Device
{
    /// <summary>简易缓存位: 在 WaferManager 中登记同名位置, 槽数取 DeviceDefine 的 BufferSlot</summary>
    public class SimpleBuffer
    {
        public string Name { get; }

        public SimpleBuffer(string name)
        {
            Name = name;
            WaferManager.Instance.SubscribeLocation(name, DeviceDefineManager.Instance.GetValue<int>("BufferSlot") ?? 0);
        }
    }
}
