// SocketServer: EFEM 对上位机的 TCP 服务端, 基于 RAppServer/RAppSession
using briteDor.Devices.EFEM;
using briteDor.tool.Server;
using SuperSocket.SocketBase.Config;

namespace briteDor.tool
{
    /// <summary>
    /// EFEM 服务端: 只在给定 IP 上监听; 会话的连接、断开和每条请求都交给 IServerCallback;
    /// Send 发往最近连上的会话, 自动加结束标记
    /// </summary>
    public class SocketServer
    {
        private readonly IServerCallback _callback;
        private readonly string _endMark;
        private readonly object _locker = new object();
        private RAppServer _server;
        /// <summary>
        /// The session that connected most recently. Send writes only to it, and an earlier session
        /// that is still open gets nothing more from Send.
        /// </summary>
        private RAppSession _session;

        /// <param name="port">默认端口; 实际端口以 Start 传入的为准</param>
        public SocketServer(IServerCallback callback, int port, string endMark)
        {
            _callback = callback;
            _endMark = endMark;
        }

        public bool Start(string ip, int port)
        {
            // Stopping first lets Start be called again to move to a new address. If the new
            // server then fails Setup or Start, false is returned and nothing is left listening,
            // because the old server is already stopped.
            Stop();

            var server = new RAppServer(RAppServer.Encoder, RAppServer.StartMark, _endMark);
            server.NewSessionConnected += OnNewSessionConnected;
            server.SessionClosed += OnSessionClosed;
            server.NewRequestReceived += OnNewRequestReceived;
            if (!server.Setup(new ServerConfig { Ip = ip, Port = port }) || !server.Start())
                return false;

            // The server is stored only once it is listening, so Stop never sees an instance that
            // failed to start.
            lock (_locker)
            {
                _server = server;
            }
            LogObject.Info("EFEM", $"Server listening on {ip}:{port}");
            return true;
        }

        public void Stop()
        {
            RAppServer server;
            lock (_locker)
            {
                server = _server;
                _server = null;
            }
            // The field is cleared under the lock and the server is stopped outside it. A second
            // Stop that runs at the same time finds null and does nothing.
            server?.Stop();
        }

        public bool Send(string message)
        {
            RAppSession session;
            lock (_locker)
            {
                // The session is copied under the lock, so a close that nulls the field cannot do
                // so between the null check and the send.
                session = _session;
            }
            if (session == null)
                return false;

            // The end mark is added here, so callers pass the bare message. For example, "ACK"
            // goes out as "ACK" followed by the end mark.
            byte[] data = RAppServer.Encoder.GetBytes(message + _endMark);
            return session.Send(data, 0, data.Length);
        }

        private void OnNewSessionConnected(RAppSession session)
        {
            lock (_locker)
            {
                // A new connection becomes the send target without closing the session it
                // replaces.
                _session = session;
            }
            _callback.OnConnected(session.SessionID);
        }

        private void OnSessionClosed(RAppSession session)
        {
            lock (_locker)
            {
                // Only the close of the current target clears it. If an older session closes after
                // a newer one has connected, the newer one stays the target.
                if (_session == session)
                    _session = null;
            }
            _callback.OnDisconnected(session.SessionID);
        }

        private void OnNewRequestReceived(RAppSession session, RRequestInfo request)
        {
            // Only Body is passed on, so the callback cannot tell which session sent the request.
            _callback.OnReceived(request.Body);
        }
    }
}
