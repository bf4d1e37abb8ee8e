// 替身: 外部框架 MECF.Framework.Common.Communications.AsyncSocket 的替代实现
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// TCP 客户端: 地址为 "ip:port"; 读线程累积文本, 按结束符切行后触发 OnDataChanged; 连不上、写失败或连接断开时触发 OnErrorHappened
    /// </summary>
    public class AsyncSocket : IDisposable
    {
        public event Action<string> OnDataChanged;

        public event Action<ErrorEventArgs> OnErrorHappened;

        private readonly string _newline;
        private readonly object _locker = new object();
        private TcpClient _client;

        public AsyncSocket(string address, string newline)
        {
            _newline = newline;
        }

        public bool IsConnected
        {
            get
            {
                var client = _client;
                return client != null && client.Connected;
            }
        }

        public bool Connect(string address)
        {
            lock (_locker)
            {
                _client?.Close();
                _client = null;
                try
                {
                    int colon = address.LastIndexOf(':');
                    var client = new TcpClient();
                    client.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
                    _client = client;
                    new Thread(() => ReadLoop(client)) { IsBackground = true, Name = "AsyncSocket " + address }.Start();
                    return true;
                }
                catch (Exception)
                {
                    OnErrorHappened?.Invoke(new ErrorEventArgs());
                    return false;
                }
            }
        }

        public bool Write(string message)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(message);
                lock (_locker)
                {
                    _client.GetStream().Write(data, 0, data.Length);
                }
                return true;
            }
            catch (Exception)
            {
                OnErrorHappened?.Invoke(new ErrorEventArgs());
                return false;
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                _client?.Close();
                _client = null;
            }
        }

        private void ReadLoop(TcpClient client)
        {
            var lines = new LineBuffer(_newline);
            var buffer = new byte[1024];
            try
            {
                var stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (var line in lines.Push(Encoding.ASCII.GetString(buffer, 0, count)))
                        OnDataChanged?.Invoke(line);
                }
            }
            catch (Exception)
            {
            }
            client.Close();
            if (client == _client)
                OnErrorHappened?.Invoke(new ErrorEventArgs());
        }
    }
}
