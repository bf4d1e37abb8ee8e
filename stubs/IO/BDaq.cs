// 替身: 外部库 Automation.BDaq (研华 DAQ 卡驱动) 的替代实现; 这里没有卡: 各控件读写一张静态的内存位映像 (按设备描述区分),
// 输入取自文件 /tmp/jetefem/advantech.di (见 DeviceImage.InputFile), 运行中文件有改动时重新读入, 测试借 DeviceImage 改输入、读输出;
// /tmp/jetefem/advantech.fail 里列出的位读写出错 (见 DeviceImage.FailFile)
using System;
using System.Collections.Generic;
using System.IO;

namespace Automation.BDaq
{
    public enum ErrorCode
    {
        Success = 0,
        /// <summary>
        /// Advantech's ErrorCode enumeration has many more members; this stub defines only Success
        /// and the timeout code that a failing bit returns.
        /// </summary>
        ErrorDeviceIoTimeOut,
    }

    public class DeviceInformation
    {
        public DeviceInformation(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// 卡的位映像: 每个设备 (描述串) 一组输入位与一组输出位, 位号 = 端口 * 8 + 位
    /// </summary>
    public static class DeviceImage
    {
        /// <summary>卡的输入 (机台传感器的状态): 每行 "位号 0|1", '#' 后为注释; 控件选中设备时读入该设备的输入, 此后每次读输入前文件有改动则重读</summary>
        public const string InputFile = "/tmp/jetefem/advantech.di";

        static readonly Dictionary<string, DateTime> _loaded = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, Dictionary<int, byte>> _inputs = new Dictionary<string, Dictionary<int, byte>>();
        static readonly Dictionary<string, Dictionary<int, byte>> _outputs = new Dictionary<string, Dictionary<int, byte>>();

        public static void SetInput(string device, int index, bool value) => Set(_inputs, device, index, (byte)(value ? 1 : 0));

        public static bool GetInput(string device, int index) => Get(_inputs, device, index) != 0;

        public static bool GetOutput(string device, int index) => Get(_outputs, device, index) != 0;

        internal static void LoadInputs(string device)
        {
            if (!File.Exists(InputFile))
                return;
            var time = File.GetLastWriteTimeUtc(InputFile);
            lock (_loaded)
            {
                if (_loaded.TryGetValue(device, out var last) && last == time)
                    return;
                _loaded[device] = time;
            }
            int count = 0;
            foreach (var raw in File.ReadAllLines(InputFile))
            {
                var fields = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2 && int.TryParse(fields[0], out int index) && int.TryParse(fields[1], out int value))
                {
                    SetInput(device, index, value != 0);
                    count++;
                }
            }
            Aitex.Core.RT.Log.LOG.Write($"{device}: {count} inputs read from {InputFile}");
        }

        /// <summary>卡的故障: 每行 "di 位号" 或 "do 位号", 该位的读 (读出 0) 或写 (不写) 返回错误; 每次读写前文件有改动 (或被删) 则重读</summary>
        public const string FailFile = "/tmp/jetefem/advantech.fail";

        static DateTime _failLoaded;
        static HashSet<string> _failing = new HashSet<string>();

        internal static bool Fails(string kind, int index)
        {
            var time = File.Exists(FailFile) ? File.GetLastWriteTimeUtc(FailFile) : DateTime.MinValue;
            lock (_loaded)
            {
                if (time != _failLoaded)
                    _failing = new HashSet<string>(time == DateTime.MinValue ? new string[0] : Array.ConvertAll(File.ReadAllLines(FailFile), line => line.Trim()), StringComparer.OrdinalIgnoreCase);
                _failLoaded = time;
                return _failing.Contains(kind + " " + index);
            }
        }

        internal static byte ReadInput(string device, int index) => Get(_inputs, device, index);

        internal static void WriteOutput(string device, int index, byte value) => Set(_outputs, device, index, value);

        static void Set(Dictionary<string, Dictionary<int, byte>> image, string device, int index, byte value)
        {
            lock (image)
            {
                if (!image.TryGetValue(device, out var bits))
                    image[device] = bits = new Dictionary<int, byte>();
                bits[index] = value;
            }
        }

        static byte Get(Dictionary<string, Dictionary<int, byte>> image, string device, int index)
        {
            lock (image)
                return image.TryGetValue(device, out var bits) && bits.TryGetValue(index, out var value) ? value : (byte)0;
        }
    }

    public class InstantDiCtrl : IDisposable
    {
        DeviceInformation _device;

        public DeviceInformation SelectedDevice
        {
            get => _device;
            set
            {
                _device = value;
                DeviceImage.LoadInputs(value.Description);
            }
        }

        public bool Initialized => SelectedDevice != null;

        /// <summary>
        /// Unlike the library, which reads the port on the card, this stub rereads the input file
        /// when it has changed and returns the bit from the in-memory image; a bit listed in the
        /// fail file reads 0 and gives ErrorDeviceIoTimeOut.
        /// </summary>
        public ErrorCode ReadBit(int port, int bit, out byte data)
        {
            DeviceImage.LoadInputs(SelectedDevice.Description);
            bool fails = DeviceImage.Fails("di", port * 8 + bit);
            data = fails ? (byte)0 : DeviceImage.ReadInput(SelectedDevice.Description, port * 8 + bit);
            return fails ? ErrorCode.ErrorDeviceIoTimeOut : ErrorCode.Success;
        }

        /// <summary>
        /// Empty in this stub; in the library, Cleanup releases the device that the control holds.
        /// </summary>
        public void Cleanup()
        {
        }

        public void Dispose()
        {
        }
    }

    public class InstantDoCtrl : IDisposable
    {
        public DeviceInformation SelectedDevice { get; set; }

        public bool Initialized => SelectedDevice != null;

        /// <summary>
        /// The bit goes to the in-memory output image, not to a card; a bit listed in the fail file
        /// is not written and gives ErrorDeviceIoTimeOut.
        /// </summary>
        public ErrorCode WriteBit(int port, int bit, byte data)
        {
            if (DeviceImage.Fails("do", port * 8 + bit))
                return ErrorCode.ErrorDeviceIoTimeOut;
            DeviceImage.WriteOutput(SelectedDevice.Description, port * 8 + bit, data);
            return ErrorCode.Success;
        }

        public void Cleanup()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>单独的输入卡 (AdvantecIoCard 类型 "di"): 设备名即映像键</summary>
    public class DICard
    {
        const int Bits = 256;
        readonly string _device;

        public DICard(string name, int deviceId)
        {
            _device = name;
        }

        public byte[] DI
        {
            get
            {
                var data = new byte[Bits];
                for (int i = 0; i < Bits; i++)
                    data[i] = DeviceImage.ReadInput(_device, i);
                return data;
            }
        }

        public void Open()
        {
        }
    }

    /// <summary>单独的输出卡 (AdvantecIoCard 类型 "do"): 设备名即映像键</summary>
    public class DOCard
    {
        readonly string _device;

        public DOCard(string name, int deviceId)
        {
            _device = name;
        }

        public void Open()
        {
        }

        public bool Write(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                DeviceImage.WriteOutput(_device, i, data[i]);
            return true;
        }
    }
}
