/*
 * Drives a pre-aligner over a line-based TCP link by wrapping each command in an AlignerHandler.
 * Home hands a HOME handler to the base class's execute, and AlignerHandlerFactory supplies the
 * base class with handlers for ERR reports, STAT queries and STOP. Each handler writes its command
 * plus PreAligner.delimiter, then judges incoming lines in OnMessage, claiming only lines about
 * its own command. Lines that start with the command word carry a hex error code, which becomes
 * the device's ErrorCode and sets Status to Error or Idle.
 */
using System;
using MECF.Framework.Common.Communications;

namespace briteDor.Devices.PA
{
    /// <summary>
    /// 具体预对准器, TCP 文本协议 (每行以 "\r" 结束): 命令 "HOME" / "STAT" / "STOP";
    /// 回复 "ACK:CMD" 接受, "NAK:CMD/code" 拒绝, 动作结束 "INF:CMD" 或 "ABS:CMD/code", "STAT/code" 当前错误码 (十六进制, 0000 无),
    /// 主动上报 "ERR/code". 错误码 >= 2EB0 为错误 (见 Error); 动作结束后基类查询状态 (STAT) 取错误码.
    /// </summary>
    public class TcpPreAligner : PreAligner
    {
        public TcpPreAligner(string module, string name, string address) : base(module, name, name, name, address)
        {
            _factory = new AlignerHandlerFactory(this);
        }

        public override bool Initialize()
        {
            bool result = base.Initialize();
            Aitex.Core.RT.Log.LOG.Write(IsConnected ? $"{Name}: connected {Address}" : $"{Name}: can not connect {Address}");
            return result;
        }

        public override bool Home(out string reason)
        {
            // Status is set before sending; a later STAT or ERR line replaces it with Error or
            // Idle.
            Status = PAStatus.Home;
            // Background is true, so the ACK alone does not complete HOME; a later non-ACK line
            // such as INF, ABS or NAK does.
            return execute(new AlignerHandler(this, "HOME", true), out reason);
        }
    }

    class AlignerHandlerFactory : IAlignerHandlerFactory
    {
        private readonly PreAligner _device;

        public AlignerHandlerFactory(PreAligner device)
        {
            _device = device;
        }

        public IHandler Event() => new AlignerHandler(_device, "ERR", false);

        public IHandler QueryState() => new AlignerHandler(_device, "STAT", false);

        public IHandler Stop() => new AlignerHandler(_device, "STOP", false);
    }

    /// <summary>一条命令: 发出命令行, 认领该命令的回复 ("TYPE:CMD[/code]", 或 "CMD/code" 形式的 STAT 回复与 ERR 上报)</summary>
    class AlignerHandler : IHandler
    {
        private readonly PreAligner _device;
        private readonly string _command;

        public AlignerHandler(PreAligner device, string command, bool background)
        {
            _device = device;
            _command = command;
            IsBackground = background;
        }

        public bool IsBackground { get; }

        public int Unit { get; set; }

        public bool Execute<T>(ref T communication)
        {
            return communication is AsyncSocket socket && socket.Write(_command + PreAligner.delimiter);
        }

        public bool OnMessage(ref AsyncSocket socket, string package, out bool completed)
        {
            completed = false;
            var fields = package.Trim().Split(':', '/');
            if (fields[0] == _command && fields.Length > 1)
            {
                // Trace: STAT/2EB0 gives 0x2EB0 = 11952, which counts as Error, while STAT/0000
                // gives 0 and Idle.
                _device.ErrorCode = Convert.ToInt32(fields[1], 16);
                _device.Status = _device.ErrorCode >= 0x2EB0 ? PreAligner.PAStatus.Error : PreAligner.PAStatus.Idle;
                completed = true;
                return true;
            }
            // Splitting on ':' and '/' turns "ACK:HOME" into [ACK, HOME] and "NAK:HOME/0123" into
            // [NAK, HOME, 0123]; only lines whose second field is this command are claimed.
            if (fields.Length < 2 || fields[1] != _command)
                return false;
            // A non-background command (STOP, STAT, ERR) completes on its ACK; HOME waits for its
            // end line.
            completed = fields[0] != "ACK" || !IsBackground;
            return true;
        }
    }
}
