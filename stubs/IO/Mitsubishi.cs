// 替身: 外部框架 MECF.Framework.RT.Core.IoProviders 的三菱 MC 协议部分 (MCProtocol, MCSocket, MelsecElement) 的替代实现, 3E 二进制帧
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Aitex.Core.RT.Log;

namespace MECF.Framework.RT.Core.IoProviders
{
    /// <summary>
    /// MC 协议 3E 帧 (二进制): 请求头 11 字节 (副头 0x0050, 网络号, PC 号, IO 号, 站号, 数据长度, CPU 监视定时器),
    /// 批量命令 10 字节 (命令, 子命令, 3 字节起始地址, 软元件代码, 点数); 响应头 11 字节 (副头 0x00D0 … 结束代码)
    /// </summary>
    public static class MCProtocol
    {
        public const int MC_CPU_MONITOR_TIMER = 4;
        public const int MC_QHEADER_COMMAND_SIZE = 11;
        public const int MC_QHEADER_RESPONSE_SIZE = 11;
        public const int MC_BATCH_COMMAND_SIZE = 10;
        public const int JUNK_SIZE = 2;
        public const int ShortSize = 2;

        public enum MC_COMMAND : ushort
        {
            Read = 0x0401,
            Write = 0x1401,
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MC_COMMAND_HEADER
        {
            public ushort ProtocolID;
            public byte NetworkID;
            public byte StationID;
            public ushort RequestIONumber;
            public byte RequestStationNumber;
            public ushort RequestDataLen;
            public ushort CPUMonitorTimer;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class MC_BATCH_COMMAND
        {
            public ushort Command;
            public ushort SubCommand;
            public ushort HeadAddr;
            public byte Reserved;
            public byte DeviceCode;
            public ushort DevicePoints;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MC_RESPONSE_HEADER
        {
            public ushort ProtocolId;
            public byte NetworkID;
            public byte StationID;
            public ushort RequestIONumber;
            public byte RequestStationNumber;
            public ushort ResponseDataLen;
            public ushort CompleteCode;
        }

        public static byte[] Struct2Bytes(object value)
        {
            var bytes = new byte[Marshal.SizeOf(value)];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        public static T ToStruct<T>(byte[] bytes)
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        public static byte[] Ushort2Byte(ushort[] data)
        {
            var bytes = new byte[data.Length * ShortSize];
            for (int i = 0; i < data.Length; i++)
            {
                bytes[i * ShortSize] = (byte)(data[i] & 0xFF);
                bytes[i * ShortSize + 1] = (byte)(data[i] >> 8);
            }
            return bytes;
        }
    }
}

namespace MECF.Framework.RT.Core.IoProviders.Mitsubishis
{
    /// <summary>三菱软元件名 -> 二进制软元件代码</summary>
    public class MelsecElement
    {
        static readonly Dictionary<string, int> _codes = new Dictionary<string, int>
        {
            { "X", 0x9C }, { "Y", 0x9D }, { "M", 0x90 }, { "L", 0x92 }, { "F", 0x93 }, { "B", 0xA0 },
            { "D", 0xA8 }, { "W", 0xB4 }, { "R", 0xAF }, { "ZR", 0xB0 },
        };

        public int m_nBinCode;

        public static MelsecElement ChooseMelsecElement(string name)
        {
            return new MelsecElement { m_nBinCode = _codes[name.ToUpper()] };
        }
    }

    /// <summary>
    /// MC 协议 TCP 客户端: 一问一答; 未连接时写操作先重连 (至多每秒一次), 读到一整帧 (按响应头里的数据长度) 为止, 超时或断开则关闭连接
    /// </summary>
    public class MCSocket
    {
        const int Timeout = 1000;

        Socket _socket;
        string _ip;
        int _port;
        string _localIp;
        DateTime _lastTry = DateTime.MinValue;

        public bool Connected => _socket != null && _socket.Connected;

        public void Open(string ip, int port, string localIp)
        {
            _ip = ip;
            _port = port;
            _localIp = localIp;
            Connect();
        }

        public void Close()
        {
            _socket?.Close();
            _socket = null;
        }

        public bool Write(byte[] data, int length)
        {
            if (!Connected && (DateTime.Now - _lastTry).TotalMilliseconds >= 1000)
                Connect();
            if (!Connected)
                return false;
            try
            {
                _socket.Send(data, 0, length, SocketFlags.None);
                return true;
            }
            catch (SocketException ex)
            {
                LOG.Write($"MC {_ip}:{_port} send failed: {ex.Message}");
                Close();
                return false;
            }
        }

        public int Read(byte[] buffer)
        {
            if (!Connected)
                return 0;
            try
            {
                const int head = 9;
                if (!Receive(buffer, 0, head))
                    return 0;
                int length = BitConverter.ToUInt16(buffer, 7);
                if (!Receive(buffer, head, length))
                    return 0;
                return head + length;
            }
            catch (SocketException ex)
            {
                LOG.Write($"MC {_ip}:{_port} receive failed: {ex.Message}");
                Close();
                return 0;
            }
        }

        bool Receive(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = _socket.Receive(buffer, offset, count, SocketFlags.None);
                if (n <= 0)
                {
                    Close();
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }

        void Connect()
        {
            _lastTry = DateTime.Now;
            Close();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                ReceiveTimeout = Timeout,
                SendTimeout = Timeout,
                NoDelay = true,
            };
            try
            {
                if (!string.IsNullOrEmpty(_localIp))
                    socket.Bind(new IPEndPoint(IPAddress.Parse(_localIp), 0));
                var result = socket.BeginConnect(IPAddress.Parse(_ip), _port, null, null);
                if (result.AsyncWaitHandle.WaitOne(Timeout) && socket.Connected)
                {
                    socket.EndConnect(result);
                    _socket = socket;
                    LOG.Write($"MC {_ip}:{_port} connected");
                    return;
                }
                socket.Close();
            }
            catch (SocketException ex)
            {
                LOG.Write($"MC {_ip}:{_port} connect failed: {ex.Message}");
                socket.Close();
            }
        }
    }
}
