// 替身: 第三方库 SuperSocket (Common / SocketBase / SocketBase.Config / SocketBase.Protocol) 的替代实现: 小型 TCP 服务端
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.Common
{
    public static class BinaryUtil
    {
        /// <summary>在 source[offset, offset + length) 中查找 mark, 返回其起始下标, 找不到返回 -1</summary>
        public static int SearchMark(this IList<byte> source, int offset, int length, byte[] mark)
        {
            for (int i = offset; i + mark.Length <= offset + length; i++)
            {
                int j = 0;
                while (j < mark.Length && source[i + j] == mark[j])
                    j++;
                if (j == mark.Length)
                    return i;
            }
            return -1;
        }
    }
}

namespace SuperSocket.SocketBase.Config
{
    /// <summary>监听地址与端口</summary>
    public class ServerConfig
    {
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}

namespace SuperSocket.SocketBase.Protocol
{
    public interface IRequestInfo
    {
        string Key { get; }
    }

    /// <summary>每个会话一个过滤器: 从字节流中切出完整请求, 未完整的部分留待下次</summary>
    public interface IReceiveFilter<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        /// <summary>
        /// Returns every complete request in the chunk as a list; SuperSocket's Filter instead
        /// returns one request and reports leftover bytes through an out rest parameter.
        /// </summary>
        List<TRequestInfo> Filter(byte[] data, int offset, int length);
    }

    public interface IReceiveFilterFactory<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        IReceiveFilter<TRequestInfo> CreateFilter();
    }
}

namespace SuperSocket.SocketBase
{
    /// <summary>TCP 服务端: 监听、接受连接, 为每个连接建一个会话并转发其请求</summary>
    public class AppServer<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        public event Action<TAppSession> NewSessionConnected;
        /// <summary>
        /// Passes only the session, whereas SuperSocket's SessionClosed also passes a CloseReason.
        /// </summary>
        public event Action<TAppSession> SessionClosed;
        public event Action<TAppSession, TRequestInfo> NewRequestReceived;

        private readonly IReceiveFilterFactory<TRequestInfo> _receiveFilterFactory;
        private readonly Dictionary<string, TAppSession> _sessions = new Dictionary<string, TAppSession>();
        private ServerConfig _config;
        private TcpListener _listener;

        public AppServer(IReceiveFilterFactory<TRequestInfo> receiveFilterFactory)
        {
            _receiveFilterFactory = receiveFilterFactory;
        }

        public bool Setup(ServerConfig config)
        {
            // Only stores the config and always returns true, whereas SuperSocket's Setup
            // validates the config and can return false.
            _config = config;
            return true;
        }

        public bool Start()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Parse(_config.Ip), _config.Port);
                // 重启时端口上可能还有 TIME_WAIT 的旧连接
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                _listener = listener;
                new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "AppServer " + _config.Ip + ":" + _config.Port }.Start();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            TAppSession[] sessions;
            lock (_sessions)
            {
                sessions = _sessions.Values.ToArray();
            }
            foreach (var session in sessions)
                session.Close();
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    var session = new TAppSession();
                    session.Initialize(this, client, _receiveFilterFactory.CreateFilter());
                    lock (_sessions)
                    {
                        _sessions[session.SessionID] = session;
                    }
                    NewSessionConnected?.Invoke(session);
                    session.StartReceive();
                }
            }
            catch (Exception)
            {
                // 监听已停止
            }
        }

        internal void OnRequestReceived(TAppSession session, TRequestInfo request)
        {
            NewRequestReceived?.Invoke(session, request);
        }

        internal void OnSessionClosed(TAppSession session)
        {
            lock (_sessions)
            {
                _sessions.Remove(session.SessionID);
            }
            SessionClosed?.Invoke(session);
        }
    }

    /// <summary>一个客户端连接: 读线程把字节流交给过滤器, 切出的请求交给服务端</summary>
    public class AppSession<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        public string SessionID { get; private set; }

        private AppServer<TAppSession, TRequestInfo> _server;
        private TcpClient _client;
        private IReceiveFilter<TRequestInfo> _filter;
        private readonly object _sendLocker = new object();
        private int _closed;

        internal void Initialize(AppServer<TAppSession, TRequestInfo> server, TcpClient client, IReceiveFilter<TRequestInfo> filter)
        {
            SessionID = Guid.NewGuid().ToString();
            _server = server;
            _client = client;
            _filter = filter;
        }

        internal void StartReceive()
        {
            new Thread(ReceiveLoop) { IsBackground = true, Name = "AppSession " + SessionID }.Start();
        }

        public bool Send(byte[] data, int offset, int length)
        {
            try
            {
                lock (_sendLocker)
                {
                    // Writes synchronously under a lock and, on failure, closes the session and
                    // returns false; SuperSocket queues outgoing data, and its Send returns
                    // nothing.
                    _client.GetStream().Write(data, offset, length);
                }
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1)
                return;
            _client.Close();
            _server.OnSessionClosed((TAppSession)this);
        }

        /// <summary>处理请求时抛出的异常; 默认关闭会话</summary>
        protected virtual void HandleException(Exception e)
        {
            // Closes without logging, unlike SuperSocket, whose default logs the error before
            // closing.
            Close();
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[4096];
            try
            {
                var stream = _client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (var request in _filter.Filter(buffer, 0, count))
                    {
                        try
                        {
                            _server.OnRequestReceived((TAppSession)this, request);
                        }
                        catch (Exception ex)
                        {
                            HandleException(ex);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 连接已断开
            }
            Close();
        }
    }
}
