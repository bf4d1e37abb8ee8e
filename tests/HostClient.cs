/*
 * Plays the host side of a text protocol over TCP. Send appends the ";\r" terminator. Read splits
 * the received ASCII text on that terminator and returns the first message with the wanted prefix,
 * dropping the others. Text after the last terminator stays in _buffer for the next Read. Sessions
 * call Handshake right after connecting, to answer the program's READY/COMM message.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace briteDor.Tests
{
    /// <summary>上位机一侧: 连到程序的 EFEM 服务, 完成 READY/COMM 握手, 收发以 ";\r" 结尾的消息</summary>
    public sealed class HostClient : IDisposable
    {
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        /// <summary>
        /// Received text not yet split into messages, including any partial message after the last
        /// terminator.
        /// </summary>
        readonly StringBuilder _buffer = new StringBuilder();

        public HostClient(int port = 13000)
        {
            _client = new TcpClient("127.0.0.1", port);
            _stream = _client.GetStream();
        }

        public void Send(string message)
        {
            // For example, "ACK:READY/COMM" goes out as the bytes of "ACK:READY/COMM;\r".
            var data = Encoding.ASCII.GetBytes(message + ";\r");
            _stream.Write(data, 0, data.Length);
        }

        /// <summary>读到以 prefix 开头的一条消息 (不含结尾标记)</summary>
        public string Read(string prefix, int timeoutMs = 10000)
        {
            // Complete messages already buffered are drained first; only then are more bytes read.
            // An empty prefix matches any message.
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                var text = _buffer.ToString();
                int end;
                while ((end = text.IndexOf(";\r", StringComparison.Ordinal)) >= 0)
                {
                    var line = text.Substring(0, end);
                    text = text.Substring(end + 2);
                    // The buffer is rewritten after each message, so a dropped message is never
                    // returned by a later call.
                    _buffer.Clear().Append(text);
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                        return line;
                }
                // The 200 ms receive timeout makes Read throw IOException when nothing arrives;
                // catching it lets the loop recheck the overall timeout.
                _client.ReceiveTimeout = 200;
                var chunk = new byte[1024];
                try
                {
                    int n = _stream.Read(chunk, 0, chunk.Length);
                    _buffer.Append(Encoding.ASCII.GetString(chunk, 0, n));
                }
                catch (System.IO.IOException)
                {
                }
            }
            // Reached when timeoutMs passes without a matching message; any messages that did not
            // match were discarded on the way.
            throw new TimeoutException("no message " + prefix);
        }

        public void Handshake()
        {
            Read("INF:READY/COMM");
            Send("ACK:READY/COMM");
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
