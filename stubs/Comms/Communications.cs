// 替身: 外部框架 MECF.Framework.Common.Communications (消息基类、处理器接口、连接管理、异常) 的替代实现
using System;
using System.Collections.Generic;

namespace MECF.Framework.Common.Communications
{
    /// <summary>文本协议消息的基类</summary>
    public class AsciiMessage
    {
    }

    /// <summary>一条命令的处理器: 发送命令并解析回复</summary>
    public interface IHandler
    {
        bool IsBackground { get; }
        int Unit { get; set; }
        bool Execute<T>(ref T communication);
        bool OnMessage(ref AsyncSocket socket, string package, out bool completed);
    }

    /// <summary>寻边器命令处理器的工厂</summary>
    public interface IAlignerHandlerFactory
    {
        IHandler Event();
        IHandler QueryState();
        IHandler Stop();
    }

    public interface IConnection
    {
        string Address { get; }
        bool IsConnected { get; }
        bool Connect();
        bool Disconnect();
    }

    /// <summary>按名称登记各设备的连接</summary>
    public class ConnectionManager
    {
        private readonly Dictionary<string, IConnection> _connections = new Dictionary<string, IConnection>();

        public void Subscribe(string name, IConnection connection)
        {
            lock (_connections)
            {
                _connections[name] = connection;
            }
        }
    }

    public class ExcuteFailedException : Exception
    {
        public ExcuteFailedException(string message) : base(message)
        {
        }
    }

    public class InvalidPackageException : Exception
    {
        public InvalidPackageException(string message) : base(message)
        {
        }
    }

    public class ErrorEventArgs : EventArgs
    {
    }
}
