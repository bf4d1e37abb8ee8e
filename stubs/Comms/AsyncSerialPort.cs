// 替身: 外部框架 MECF.Framework.Common.Communications.AsyncSerialPort 的替代实现
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// 异步串口: 以设备文件打开端口 (Mono 的 SerialPort 不接受 socat 的伪终端),
    /// 打开前用 stty 把终端设为 raw; 读线程收到数据后触发事件
    /// </summary>
    public class AsyncSerialPort
    {
        public event Action<string> OnDataChanged;
        public event Action<byte[]> OnBinaryDataChanged;
        public event Action<string> OnErrorHappened;

        private readonly string _portName;
        private readonly string _sttyArgs;
        private readonly bool _isAsciiMode;
        private readonly LineBuffer _lines;
        private readonly object _writeLocker = new object();
        private FileStream _reader;
        private FileStream _writer;

        public AsyncSerialPort(string name, int baudRate, int dataBits, Parity parity, StopBits stopBits, string newline, bool isAsciiMode)
        {
            _portName = name;
            _isAsciiMode = isAsciiMode;
            _lines = new LineBuffer(newline);
            string parityArgs = parity == Parity.None ? "-parenb" : parity == Parity.Odd ? "parenb parodd" : "parenb -parodd";
            string stopArgs = stopBits == StopBits.Two ? "cstopb" : "-cstopb";
            _sttyArgs = $"-F {name} raw -echo {baudRate} cs{dataBits} {parityArgs} {stopArgs}";
        }

        public bool IsOpen()
        {
            return _reader != null && _writer != null;
        }

        public bool Open()
        {
            try
            {
                // 设置终端为 raw 模式; 失败 (例如不是终端) 时仍尝试打开
                using (var stty = Process.Start(new ProcessStartInfo("stty", _sttyArgs) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    stty.WaitForExit(5000);
                }
                // 读写各用一个流, 避免读线程与写线程共用 FileStream 的缓冲区
                _reader = new FileStream(_portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                _writer = new FileStream(_portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                new Thread(ReadLoop) { IsBackground = true, Name = "AsyncSerialPort " + _portName }.Start();
                return true;
            }
            catch (Exception ex)
            {
                CloseStreams();
                OnErrorHappened?.Invoke(_portName + ": " + ex.Message);
                return false;
            }
        }

        public bool Write(byte[] data)
        {
            try
            {
                lock (_writeLocker)
                {
                    _writer.Write(data, 0, data.Length);
                    _writer.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                OnErrorHappened?.Invoke(_portName + ": " + ex.Message);
                return false;
            }
        }

        private void ReadLoop()
        {
            var reader = _reader;
            var buffer = new byte[1024];
            try
            {
                while (true)
                {
                    int count = reader.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                        throw new IOException("port closed");
                    if (!_isAsciiMode)
                    {
                        var data = new byte[count];
                        Array.Copy(buffer, data, count);
                        OnBinaryDataChanged?.Invoke(data);
                        continue;
                    }
                    foreach (var line in _lines.Push(Encoding.ASCII.GetString(buffer, 0, count)))
                        OnDataChanged?.Invoke(line);
                }
            }
            catch (ThreadAbortException)
            {
                // 进程退出
            }
            catch (Exception ex)
            {
                CloseStreams();
                OnErrorHappened?.Invoke(_portName + ": " + ex.Message);
            }
        }

        private void CloseStreams()
        {
            _reader?.Dispose();
            _writer?.Dispose();
            _reader = null;
            _writer = null;
        }
    }
}
