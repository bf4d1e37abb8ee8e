// RorzeRobot751: Rorze RR751 EFEM 机器人驱动 (TCP 文本协议)
using System;
using System.Linq;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Modules.Robot
{
    /// <summary>
    /// Rorze RR751 驱动. 地址取 SC "{scRoot}.{name}.Address" ("ip:port"). 每行以 "\r" 结束:
    /// 命令 "oTRB1.CMD[(p1,p2..)]"; 回复 "aTRB1.CMD" 接受, "nTRB1.CMD:code" 不识别, "cTRB1.CMD:code" 拒绝,
    /// "eTRB1.CMD:AB[,data]" 动作结束 (AB = 手臂 1/2 上有无晶圆, MAPP 的 data 为槽位图).
    /// 命令: HOME, LOAD/UNLD/EXCH(station,slot,arm), GOTO(station,slot,arm,PICK|PLACE), CLMP/UCLM(arm), MAPP(station),
    /// WCHK(arm), SSPD(n), STOP, RSTA; station 为模块名, slot 从 1 起, arm 1 = Blade1, 2 = Blade2, 3 = 双臂.
    /// </summary>
    public class RorzeRobot751 : RobotBaseDevice
    {
        /// <summary>
        /// Every command is sent as unit 1, and replies for any other unit number are logged and
        /// ignored.
        /// </summary>
        const int UnitNo = 1;
        const string NewLine = "\r";

        /// <summary>
        /// Guards _current and socket writes; OnDataChanged takes the same lock, so a reply is
        /// never matched against a half-updated command.
        /// </summary>
        readonly object _locker = new object();
        /// <summary>
        /// Index 0 is arm 1 (Blade1) and index 1 is arm 2; both are refreshed from the first two
        /// characters of every end reply.
        /// </summary>
        readonly bool[] _bladeWafer = new bool[2];
        string _address;
        AsyncSocket _socket;
        /// <summary>
        /// The command whose final reply is awaited, or null if none. An ACK leaves it set; a NAK,
        /// cancel or end reply clears it. STOP is never stored here.
        /// </summary>
        string _current;
        /// <summary>
        /// Station of the last MAPP command, used to label the slot map, because the reply names
        /// only the command.
        /// </summary>
        ModuleName _mapStation;

        /// <summary>机器人扫描一个工位后给出槽位图: (工位, 每槽一字符, 0 无片 / 1 有片, 第 1 槽在前)</summary>
        public event Action<ModuleName, string> OnSlotMapRead;

        /// <summary>
        /// No socket is opened here; InitializeRobot must run first, or every Send logs and returns
        /// false.
        /// </summary>
        public RorzeRobot751(string module, string name, string scRoot, IoSensor[] sensors, IoTrigger[] triggers)
            : base(module, name, scRoot, 2)
        {
        }

        /// <summary>读地址并连接; 连不上时在下一条命令前重连</summary>
        public void InitializeRobot()
        {
            _address = SC.GetStringValue($"{ScRoot}.{Name}.Address");
            _socket = new AsyncSocket(_address, NewLine);
            _socket.OnDataChanged += OnDataChanged;
            // A failed connect is only logged; Write tries to connect again before the next
            // command.
            if (!_socket.Connect(_address))
                LOG.Write($"{Name}: can not connect {_address}");
            else
                LOG.Write($"{Name}: connected {_address}");
        }

        public override RobotArmWaferStateEnum GetWaferState(RobotArmEnum arm)
        {
            // The arm's integer value indexes the two-element array, so only 0 and 1 are in range.
            return _bladeWafer[(int)arm] ? RobotArmWaferStateEnum.Present : RobotArmWaferStateEnum.Absent;
        }

        static string Arm(object hand)
        {
            // Converts a Hand to the protocol's 1-based arm number: value 0 gives "1" and value 1
            // gives "2".
            return ((int)(Hand)hand + 1).ToString();
        }

        bool Send(string command, params object[] data)
        {
            var msg = new RorzeRobot751Message
            {
                UNo = UnitNo,
                Command = command,
                Data = data.Select(d => d.ToString()).ToArray(),
            };
            // For example, Send("SSPD", 5) gives tag_order + "TRB1.SSPD(5)\r", and Send("HOME")
            // gives tag_order + "TRB1.HOME\r" with no brackets.
            string text = RorzeRobot751ProtocolTag.tag_order + "TRB" + msg.UNo + "." + msg.Command
                + (msg.Data.Length > 0 ? "(" + string.Join(",", msg.Data) + ")" : "") + NewLine;
            lock (_locker)
            {
                if (_socket == null)
                {
                    LOG.Write($"{Name}: not initialized, can not send {command}");
                    return false;
                }
                // Set before writing so a reply that arrives right after the write finds it. STOP
                // is left out, so replies to STOP itself are ignored.
                if (command != "STOP")
                    _current = command;
                if (Write(text))
                {
                    LOG.Write($"{Name} send {text.TrimEnd()}");
                    return true;
                }
                _current = null;
                LOG.Write($"{Name}: can not send {command} to {_address}");
                return false;
            }
        }

        /// <summary>写一行; 连接断开 (对方关闭或从未连上) 时重连一次再写</summary>
        bool Write(string text)
        {
            bool connected;
            try
            {
                // Any exception from IsConnected counts as disconnected.
                connected = _socket.IsConnected;
            }
            catch (Exception)
            {
                connected = false;
            }
            if (connected && _socket.Write(text))
                return true;
            // One reconnect and one write; returns false if either fails.
            return _socket.Connect(_address) && _socket.Write(text);
        }

        /// <summary>解析一行回复: "xTRB1.CMD[:data]"</summary>
        static RorzeRobot751Message Parse(string line, out string tag)
        {
            tag = null;
            line = line.Trim();
            int dot = line.IndexOf('.');
            // Trace for "aTRB1.HOME": the dot is at 5, "TRB" is at 1..3 and unit "1" gives 1, so
            // the tag is "a", and with no colon the result is Command HOME and Data [""]. Lines
            // shorter than six characters or with the dot before index 5 are rejected.
            if (line.Length < 6 || dot < 5 || !line.Substring(1, 3).Equals("TRB") || !int.TryParse(line.Substring(4, dot - 4), out int uno))
                return null;
            tag = line.Substring(0, 1);
            // The colon is searched for from the dot onward. "eTRB1.MAPP:00,1101" gives Command
            // MAPP, Data ["00", "1101"] and EvData "00,1101".
            int colon = line.IndexOf(':', dot);
            string data = colon < 0 ? "" : line.Substring(colon + 1);
            var msg = new RorzeRobot751Message
            {
                UNo = uno,
                Command = colon < 0 ? line.Substring(dot + 1) : line.Substring(dot + 1, colon - dot - 1),
                Data = data.Split(','),
            };
            if (tag == RorzeRobot751ProtocolTag.response_event)
                msg.EvData = data;
            else
                msg.ErrorCode = data;
            return msg;
        }

        void OnDataChanged(string line)
        {
            var msg = Parse(line, out string tag);
            if (msg == null || msg.UNo != UnitNo)
            {
                LOG.Write($"{Name} unknown reply {line.TrimEnd()}");
                return;
            }
            LOG.Write($"{Name} receive {line.TrimEnd()}");
            string data = msg.Data[0];
            // Blade flags update from any end reply, even one not for _current; "10" means a wafer
            // on arm 1 and none on arm 2.
            if (tag == RorzeRobot751ProtocolTag.response_event && data.Length >= 2)
            {
                _bladeWafer[0] = data[0] == '1';
                _bladeWafer[1] = data[1] == '1';
            }
            lock (_locker)
            {
                // Replies to any command other than _current stop here, including late replies
                // after fStop has cleared it.
                if (msg.Command != _current)
                    return;
                // An ACK keeps _current, so the later end reply still matches.
                if (tag == RorzeRobot751ProtocolTag.response_ack)
                    return;
                // Cleared inside the lock, so only the first final reply of a command is acted on.
                _current = null;
            }
            switch (tag)
            {
                case RorzeRobot751ProtocolTag.response_nak:
                    PostMsg(RobotActionEnum.Failed, $"{msg.Command} not accepted, code {msg.ErrorCode}");
                    break;
                case RorzeRobot751ProtocolTag.response_cancel:
                    PostMsg(RobotActionEnum.Failed, $"{msg.Command} cancelled, code {msg.ErrorCode}");
                    break;
                case RorzeRobot751ProtocolTag.response_event:
                    // A MAPP end reply needs the map after the comma. The map goes to
                    // OnSlotMapRead before ActionDone is posted, so listeners have it before the
                    // action completes.
                    if (msg.Command == "MAPP")
                    {
                        if (msg.Data.Length < 2)
                        {
                            PostMsg(RobotActionEnum.Failed, $"map of {_mapStation} missing");
                            return;
                        }
                        OnSlotMapRead?.Invoke(_mapStation, msg.Data[1]);
                    }
                    PostMsg(RobotActionEnum.ActionDone);
                    break;
            }
        }

        /// <summary>
        /// Init sends HOME and Reset sends RSTA; ResetToReady, Clear and Error send nothing and
        /// report success.
        /// </summary>
        protected override bool fStartInit(object[] param) => Send("HOME");

        protected override bool fReset(object[] param) => Send("RSTA");

        protected override bool fResetToReady(object[] param) => true;

        protected override bool fClear(object[] param) => true;

        protected override bool fError(object[] param) => true;

        protected override bool fStop(object[] param)
        {
            // Clearing first makes the pending command's later replies fall through, so neither
            // ActionDone nor Failed is posted for it.
            lock (_locker)
                _current = null;
            return Send("STOP");
        }

        /// <summary>param: {ModuleName station, int slot (从 0), Hand hand, ...}</summary>
        protected override bool fStartPickWafer(object[] param) => Send("LOAD", param[0], (int)param[1] + 1, Arm(param[2]));

        protected override bool fStartPlaceWafer(object[] param) => Send("UNLD", param[0], (int)param[1] + 1, Arm(param[2]));

        protected override bool fStartSwapWafer(object[] param) => Send("EXCH", param[0], (int)param[1] + 1, Arm(param[2]));

        protected override bool fStartGoTo(object[] param)
        {
            // Any position other than GOTO_PICK is sent as PLACE.
            string position = (RobotPostionEnum)param[3] == RobotPostionEnum.GOTO_PICK ? "PICK" : "PLACE";
            return Send("GOTO", param[0], (int)param[1] + 1, Arm(param[2]), position);
        }

        protected override bool fStartGrip(object[] param) => Send("CLMP", Arm(param[0]));

        protected override bool fStartUnGrip(object[] param) => Send("UCLM", Arm(param[0]));

        protected override bool fStartMapWafer(object[] param)
        {
            // Stored before sending so the reply can be credited to this station.
            _mapStation = (ModuleName)param[0];
            return Send("MAPP", _mapStation);
        }

        /// <summary>只支持 ("CheckWaferIsPresence", int blade (0/1), int interval)</summary>
        protected override bool fStartReadData(object[] param)
        {
            // Blade 0/1 becomes WCHK 1/2; any other read request is logged and refused.
            if (param.Length < 2 || param[0] as string != "CheckWaferIsPresence")
            {
                LOG.Write($"{Name}: read data {(param.Length > 0 ? param[0] : "")} not supported");
                return false;
            }
            return Send("WCHK", Convert.ToInt32(param[1]) + 1);
        }

        /// <summary>只支持 ("Speed", int speed)</summary>
        protected override bool fStartSetParameters(object[] param)
        {
            if (param.Length < 2 || param[0] as string != "Speed")
                return false;
            return Send("SSPD", Convert.ToInt32(param[1]));
        }

        /// <summary>
        /// Transfer and the separate extend and retract moves return false, so they are refused at
        /// start.
        /// </summary>
        protected override bool fStartTransferWafer(object[] param) => false;

        protected override bool fStartExtendForPick(object[] param) => false;

        protected override bool fStartExtendForPlace(object[] param) => false;

        protected override bool fStartRetractFromPick(object[] param) => false;

        protected override bool fStartRetractFromPlace(object[] param) => false;
    }
}
