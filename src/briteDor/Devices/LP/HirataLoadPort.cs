/*
 * Drives a load port over an ASCII serial link and feeds its replies into the base load-port state
 * machine, wafer tracking and the SMIF safety triggers. Base-class hooks such as fStartLoad and
 * fStartExecute send commands through SendMessage. SendMessage prefixes "0000", appends a
 * two-hex-digit checksum and a carriage return, and writes the frame after a 0x01 header byte. The
 * serial callback splits incoming text into lines and queues them under _locker. The periodic
 * OnTimer drains that queue under the same lock and also refreshes placement, presence and the
 * door safety output. Each line goes through HandleAsciiData, which either flags an error or
 * dispatches by reply type to handlers that post completion messages or update clamp, dock, door
 * and slot-map state.
 */
using Aitex.Core.Common;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.tool;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace briteDor.Devices.LP;

internal class HirataLoadPort : LoadPortBaseDevice
{
    private string _lpname = string.Empty;
    private readonly AsyncSerialPort _serial;
    private string _port = string.Empty;
    private PeriodicJob lp_thread;
    private readonly object _locker = new object();
    /// <summary>
    /// Received lines waiting to be parsed. OnAsciiDataReceived fills the list and OnTimer drains
    /// it, both while holding _locker, so the list is never touched by both at once.
    /// </summary>
    private LinkedList<string> _lstAsciiMsgs = new LinkedList<string>();
    private bool _isAsciiMode;
    /// <summary>
    /// Line terminator used both to split received text and to end each sent frame. With an empty
    /// value, OnAsciiDataReceived would queue raw chunks without splitting them.
    /// </summary>
    private string _newLine = "\r";
    /// <summary>
    /// Byte written in front of every outgoing frame, ahead of the ASCII text. It is not included
    /// in the checksum.
    /// </summary>
    private byte _newHeader = 0x01;
    /// <summary>
    /// Set from a status reply when the door is open and the port is docked, and set by a completed
    /// load. A completed unload clears it.
    /// </summary>
    private bool _isLoaded;
    private IoTrigger _lpIsEnable;
    private LoadPortStateEnum _current = LoadPortStateEnum.Initializing;
    private readonly int _timeout = 60000;
    /// <summary>
    /// Cleared when homing starts in fStartInit and set again in fCompleteInit.
    /// </summary>
    public override bool IsHomed { get; set; }
    public override bool IsLoaded => _isLoaded;

    /// <summary>
    /// True only in the Idle state, whereas IsReady also accepts Initializing.
    /// </summary>
    public override bool IsIdle => fsm.State == (int)LoadPortStateEnum.Idle;

    /// <summary>
    /// False when the port failed to open, and SendMessage then refuses to write.
    /// </summary>
    public bool IsConnected => _serial != null && _serial.IsOpen();

    /// <summary>
    /// Cleared when a QueryState action starts and set once a STAS reply has been parsed, so a
    /// caller can poll it for fresh status.
    /// </summary>
    public bool IsQueryComplete { get; set; }

    /// <summary>
    /// Text form of the protrusion sensor from the status reply: "Shading" for '0' and "Lighting"
    /// for '1'. Any other character leaves it unchanged.
    /// </summary>
    public string ProtrusionState { get; set; }

    /// <summary>
    /// Matches any reply that contains "MOV:" followed later by a '/'. HandleAsciiData treats such
    /// a reply as an interlock rejection, with the reason after the slash.
    /// </summary>
    readonly Regex mov_interlock_error = new Regex(@".*MOV:.*\/");
    /// <summary>
    /// Matches any reply containing "ABS:". HandleAsciiData treats it as an abnormal end, with a
    /// two-character code after the slash.
    /// </summary>
    readonly Regex mov_abs_error = new Regex(@".*ABS:.*");
    /// <summary>
    /// Captures the text between a '/' and the next ';', for example "A1" from "X:CMD/A1;".
    /// </summary>
    readonly Regex catch_After_param = new Regex(@"(?<=\/)(.+?)(?=\;)");
    /// <summary>
    /// Captures the shortest text after the first ':' up to a '/', ',' or ';', for example "STAS"
    /// in "0000GET:STAS;".
    /// </summary>
    readonly Regex catch_command = new Regex(@"(?<=\:)(.+?)(?=[\/,\;])");
    /// <summary>
    /// Captures the text after the first "0000" up to the next ':', for example "GET" in
    /// "0000GET:STAS;". OnEventHappened switches on this value.
    /// </summary>
    readonly Regex catch_command_type = new Regex(@"(?<=0000)(.+?)(?=\:)");


    /// <summary>
    /// Opens the serial port and starts the polling job at construction. A failed open is only
    /// logged: the device still exists, but IsConnected stays false and every send is refused.
    /// </summary>
    public HirataLoadPort(string module, string lpname, string scRoot, RobotBaseDevice robot,
        IoTrigger[] LPTriggers) : base(module, lpname, robot, null)
    {
        Module = module;
        Name = lpname;

        _lpname = lpname;

        _isAsciiMode = true;

        // The port name comes from the configuration key LoadPort.<lpname>.PortName, for example
        // LoadPort.LP1.PortName.
        _port = SC.GetStringValue("LoadPort." + _lpname + ".PortName");

        // Settings are 9600 baud, 8 data bits, no parity and one stop bit, in ASCII mode with a
        // carriage-return line ending.
        _serial = new AsyncSerialPort(_port, 9600, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One, _newLine, _isAsciiMode);
        _serial.OnDataChanged += OnAsciiDataReceived;
        _serial.OnBinaryDataChanged += OnBinaryDataChanged;
        _serial.OnErrorHappened += OnErrorHappened;
        // The door starts as Closed, so the first OnTimer pass drives the SMIF safety trigger low
        // until a status reply says otherwise.
        DoorState = FoupDoorState.Closed;
        if (_serial.Open())
        {
            LOG.Write(_lpname + "连接成功");
        }
        else
        {
            LOG.Write(_lpname + "连接失败");
        }
        // Periodic job that calls OnTimer with a period of 10. OnTimer is where queued replies get
        // parsed.
        lp_thread = new PeriodicJob(10, OnTimer, _lpname + "->OnTimer", true, true);

        // Registers 25 wafer slots and one carrier slot under the port name. It then deletes any
        // wafer in slots 0 to 24, so tracking starts empty until a slot map is read.
        Singleton<WaferManager>.Instance.SubscribeLocation(_lpname, 25);
        Singleton<CarrierManager>.Instance.SubscribeLocation(_lpname, 1);
        for (int i = 0; i < 25; i++)
        {
            Singleton<WaferManager>.Instance.DeleteWafer(ModuleHelper.Converter(_lpname), i, 1);
        }
    }

    protected override void SubscribeDataVariable()
    {

    }
    private void OnBinaryDataChanged(byte[] data)
    {

    }
    /// <summary>
    /// Runs on each tick of the periodic job. Holding _locker for the whole pass keeps the serial
    /// callback from adding lines while the queue is being drained.
    /// </summary>
    bool OnTimer()
    {
        lock (_locker)
        {
            // Mirrors the door state to the SMIF safety trigger on every tick: an open door sets
            // it, and Closed or Error clears it. Only ports named LP1 and LP2 have a trigger.
            if (DoorState == FoupDoorState.Open)
            {
                if (Name == "LP1")
                    DeviceModel.TrigSafetytoSMIF1.SetTrigger(true, out _);
                if (Name == "LP2")
                    DeviceModel.TrigSafetytoSMIF2.SetTrigger(true, out _);
            }
            else
            {
                if (Name == "LP1")
                    DeviceModel.TrigSafetytoSMIF1.SetTrigger(false, out _);
                if (Name == "LP2")
                    DeviceModel.TrigSafetytoSMIF2.SetTrigger(false, out _);
            }


            // Refreshes carrier placement and presence from the inputs. A port with any other name
            // keeps its previous values.
            switch (Name)
            {
                case "LP1":
                    _isPlaced = DeviceModel.LP1Placement.Value;
                    _isPresent = DeviceModel.LP1Presence.Value;
                    break;
                case "LP2":
                    _isPlaced = DeviceModel.LP2Placement.Value;
                    _isPresent = DeviceModel.LP2Presence.Value;
                    break;
                default:
                    break;
            }
            // Parses every queued line in arrival order.
            if (_isAsciiMode)
            {
                while (_lstAsciiMsgs.Count > 0)
                {
                    var message = _lstAsciiMsgs.First.Value;
                    _lstAsciiMsgs.RemoveFirst();
                    HandleAsciiData(message);
                }
            }
            else
            {

            }
        }

        return true;

    }

    /// <summary>
    /// Classifies one reply line, checking in this order: a non-"00" status code at characters 1
    /// and 2, a MOV reply with a slash, an ABS reply, and otherwise a normal event. The first three
    /// cases log an error, post ErrorEvent and set IsError. The last case dispatches through
    /// OnEventHappened and returns without flagging anything.
    /// </summary>
    private void HandleAsciiData(string ReceiveMsg)
    {
        if (string.IsNullOrEmpty(ReceiveMsg))
            return;
        System.Diagnostics.Trace.WriteLine(_lpname + "收到的msg" + ReceiveMsg);
        LogObject.Info(_lpname, "Communication " + _port + " Receive Message:" + ReceiveMsg.Replace(_newLine, ""));
        // Characters at indices 1 and 2 hold a status code, and "00" means accepted. For example,
        // a line whose second and third characters are "04" is logged as "Interlock".
        if (ReceiveMsg.Substring(1, 2) != "00")
        {
            string text = string.Empty;
            switch (ReceiveMsg.Substring(1, 2))
            {
                case "01":
                    text = "Check sum error";
                    break;
                case "02":
                    text = "Command error";
                    break;
                case "04":
                    text = "Interlock";
                    break;
                case "05":
                    text = "Alarm occurring";
                    break;
                case "06":
                    text = "Command processing";
                    break;
                case "07":
                    text = "Mode error";
                    break;
                case "08":
                    text = "Mapping error";
                    break;
                default:
                    text = "Unknown Error";
                    break;
            }
            LogObject.Error(_lpname, "Received Error Message:" + text);
        }
        else if (mov_interlock_error.IsMatch(ReceiveMsg))
        {
            // This test comes before the ABS test, so a reply containing both "MOV:" and a '/' is
            // logged here as an interlock. It is never decoded as an ABS code. The reason logged
            // is the raw text between '/' and ';'.
            LogObject.Error(_lpname, $"MOV:" + catch_command.Match(ReceiveMsg).Value + " received the error:"
                                                        + catch_After_param.Match(ReceiveMsg).Value);
        }
        else if (mov_abs_error.IsMatch(ReceiveMsg))
        {
            // The code after the slash is read as two characters. The first picks a group (1 and 2
            // timeouts, 4 mapping or mode, 7 sensors, A carrier and wafer, B host, C parameter, E
            // fan and voltage, F dock hand) and the second picks the item within it. For example,
            // "A1" gives "Wafer protrusion".
            var param = string.Empty;
            if (!string.IsNullOrEmpty(catch_After_param.Match(ReceiveMsg).Value))
                param = catch_After_param.Match(ReceiveMsg).Value;
            // A reply with nothing between '/' and ';' gets the generic unknown-error log.
            if (string.IsNullOrEmpty(param))
            {
                LogObject.Error(_lpname, $"MOV:" + catch_command.Match(ReceiveMsg).Value + " failed for the Unknown error");
            }
            else
            {
                var str = "";
                // Reads both param[0] and param[1], so the code has to be at least two characters
                // long.
                switch (param[0])
                {
                    case '1':
                        switch (param[1])
                        {
                            case '0':
                                str = "Clamp time over";
                                break;
                            case '1':
                                str = "Unclamp time over";
                                break;
                            case '2':
                                str = "Dock time over";
                                break;
                            case '3':
                                str = "Undock time over";
                                break;
                            case '4':
                                str = "Latch time over";
                                break;
                            case '5':
                                str = "Unlatch time over";
                                break;
                            case '6':
                                str = "Vacuum time over";
                                break;
                            case '7':
                                str = "Vacuum release time over";
                                break;
                            case '8':
                                str = "Door open time over";
                                break;
                            case '9':
                                str = "Door close time over";
                                break;
                            case 'A':
                                str = "Mapping forward time over";
                                break;
                            case 'B':
                                str = "Mapping return time over";
                                break;
                            case 'F':
                                str = "communication error(3 times of resending)";
                                break;
                        }
                        break;
                    case '2':
                        switch (param[1])
                        {
                            case '0':
                                str = "Home return time over";
                                break;
                            case '1':
                                str = "Loading time over";
                                break;
                            case '2':
                                str = "Unloading time over";
                                break;
                            case '3':
                                str = "Positioning time over";
                                break;
                            case '8':
                                str = "Door open/close position movement time over";
                                break;
                            case '9':
                                str = "Mapping start position movement time over";
                                break;
                            case 'A':
                                str = "Mapping end position movement time over";
                                break;
                            case 'B':
                                str = "Load position movement time over";
                                break;
                        }
                        break;
                    case '4':
                        switch (param[1])
                        {
                            case '0':
                                str = "Mapping data error";
                                break;
                            case '1':
                                str = "Mode select error";
                                break;
                        }
                        break;
                    case '7':
                        switch (param[1])
                        {
                            case '0':
                                str = "Clamp sensor error";
                                break;
                            case '1':
                                str = "Dock sensor error";
                                break;
                            case '2':
                                str = "Latch sensor error";
                                break;
                            case '3':
                                str = "Door sensor error";
                                break;
                            case '4':
                                str = "Mapping sensor error";
                                break;
                            case '7':
                                str = "Elevator axis sensor error";
                                break;
                        }
                        break;
                    case 'A':
                        switch (param[1])
                        {
                            case '0':
                                str = "Wafer drop";
                                break;
                            case '1':
                                str = "Wafer protrusion";
                                break;
                            case '2':
                                str = "FOUP mount error";
                                break;
                            case '3':
                                str = "FOUP mount error";
                                break;
                            case '5':
                                str = "Air pressure drop";
                                break;
                        }
                        break;
                    case 'B':
                        switch (param[1])
                        {
                            case '0':
                                str = "Host error";
                                break;
                        }
                        break;
                    case 'C':
                        switch (param[1])
                        {
                            case '0':
                                str = "Parameter error";
                                break;
                        }
                        break;
                    case 'E':
                        switch (param[1])
                        {
                            case '0':
                                str = "FAN stop alarm";
                                break;
                            case '3':
                                str = "Voltage drop";
                                break;
                        }
                        break;
                    case 'F':
                        switch (param[1])
                        {
                            case 'E':
                                str = "Dock hand pinch error";
                                break;
                        }
                        break;
                }
                // A pair with no table entry, for example "1C", leaves str empty and is logged
                // with its raw code instead.
                if (string.IsNullOrEmpty(str))
                {
                    LogObject.Error(_lpname, $"MOV:" + catch_command.Match(ReceiveMsg).Value + " failed for the Unknown error " + param);
                }
                else
                {
                    LogObject.Error(_lpname, $"MOV:" + catch_command.Match(ReceiveMsg).Value + " failed for the error " + param + ":" + str);
                }
            }
        }
        else
        {
            // Not an error: the line goes to the command dispatcher, and the error flagging below
            // is skipped.
            OnEventHappened(ReceiveMsg);
            return;
        }
        // Every error branch ends here. The state machine receives ErrorEvent, and IsError stays
        // set until fMonitorReset clears it.
        CheckToPostMessage(LoadPortMsg.ErrorEvent);
        IsError = true;
    }

    /// <summary>
    /// Uses the same two-character code table as the ABS branch of HandleAsciiData: param[0] picks
    /// the group and param[1] the item. An unknown pair returns an empty reason; for example, "E3"
    /// gives "Voltage drop". OnStasRead calls it for the alarm code in a status reply.
    /// </summary>
    private void FindErrorReason(string param, out string reason)
    {
        reason = string.Empty;
        switch (param[0])
        {
            case '1':
                switch (param[1])
                {
                    case '0':
                        reason = "Clamp time over";
                        break;
                    case '1':
                        reason = "Unclamp time over";
                        break;
                    case '2':
                        reason = "Dock time over";
                        break;
                    case '3':
                        reason = "Undock time over";
                        break;
                    case '4':
                        reason = "Latch time over";
                        break;
                    case '5':
                        reason = "Unlatch time over";
                        break;
                    case '6':
                        reason = "Vacuum time over";
                        break;
                    case '7':
                        reason = "Vacuum release time over";
                        break;
                    case '8':
                        reason = "Door open time over";
                        break;
                    case '9':
                        reason = "Door close time over";
                        break;
                    case 'A':
                        reason = "Mapping forward time over";
                        break;
                    case 'B':
                        reason = "Mapping return time over";
                        break;
                    case 'F':
                        reason = "communication error(3 times of resending)";
                        break;
                }
                break;
            case '2':
                switch (param[1])
                {
                    case '0':
                        reason = "Home return time over";
                        break;
                    case '1':
                        reason = "Loading time over";
                        break;
                    case '2':
                        reason = "Unloading time over";
                        break;
                    case '3':
                        reason = "Positioning time over";
                        break;
                    case '8':
                        reason = "Door open/close position movement time over";
                        break;
                    case '9':
                        reason = "Mapping start position movement time over";
                        break;
                    case 'A':
                        reason = "Mapping end position movement time over";
                        break;
                    case 'B':
                        reason = "Load position movement time over";
                        break;
                }
                break;
            case '4':
                switch (param[1])
                {
                    case '0':
                        reason = "Mapping data error";
                        break;
                    case '1':
                        reason = "Mode select error";
                        break;
                }
                break;
            case '7':
                switch (param[1])
                {
                    case '0':
                        reason = "Clamp sensor error";
                        break;
                    case '1':
                        reason = "Dock sensor error";
                        break;
                    case '2':
                        reason = "Latch sensor error";
                        break;
                    case '3':
                        reason = "Door sensor error";
                        break;
                    case '4':
                        reason = "Mapping sensor error";
                        break;
                    case '7':
                        reason = "Elevator axis sensor error";
                        break;
                }
                break;
            case 'A':
                switch (param[1])
                {
                    case '0':
                        reason = "Wafer drop";
                        break;
                    case '1':
                        reason = "Wafer protrusion";
                        break;
                    case '2':
                        reason = "FOUP mount error";
                        break;
                    case '3':
                        reason = "FOUP mount error";
                        break;
                    case '5':
                        reason = "Air pressure drop";
                        break;
                }
                break;
            case 'B':
                switch (param[1])
                {
                    case '0':
                        reason = "Host error";
                        break;
                }
                break;
            case 'C':
                switch (param[1])
                {
                    case '0':
                        reason = "Parameter error";
                        break;
                }
                break;
            case 'E':
                switch (param[1])
                {
                    case '0':
                        reason = "FAN stop alarm";
                        break;
                    case '3':
                        reason = "Voltage drop";
                        break;
                }
                break;
            case 'F':
                switch (param[1])
                {
                    case 'E':
                        reason = "Dock hand pinch error";
                        break;
                }
                break;
        }
    }
    /// <summary>
    /// Splits a reply into its type and its command name; for example, "0000INF:ORGN;" gives INF
    /// and ORGN. SET goes to SetEndAnalysis, and GET goes to GetEndAnalysis with the data between
    /// '/' and ';'. MOV goes to MovCanExecute, and INF, marking the end of an operation, goes to
    /// MovOPEnd. Any other type is ignored.
    /// </summary>
    private void OnEventHappened(string receiveMsg)
    {
        var command_name_type = catch_command_type.Match(receiveMsg).Value;
        var command_name = catch_command.Match(receiveMsg).Value;

        switch (command_name_type)
        {
            case "SET":
                SetEndAnalysis(command_name);
                break;
            case "GET":
                GetEndAnalysis(command_name, catch_After_param.Match(receiveMsg).Value);
                break;
            case "MOV":
                MovCanExecute(command_name);
                break;
            case "INF":
                MovOPEnd(command_name);
                break;
        }
    }
    /// <summary>
    /// Only the RSET acknowledgement is acted on. It posts ReceiveResetEvent to the reset sequence
    /// started by fStartReset.
    /// </summary>
    private void SetEndAnalysis(string command_name)
    {
        switch (command_name)
        {
            case "RSET":
                CheckToPostMessage(LoadPortMsg.ReceiveResetEvent);
                break;
        }
    }
    private void MovCanExecute(string command_name)
    {

    }
    /// <summary>
    /// Turns an INF completion into state-machine messages. ORGN completes homing, FPMU completes
    /// unloading, and the clamp and dock commands post a DelayMessage with a text label. FPML posts
    /// no message here; it sends GET:MAPR instead, and that reply is what runs OnSlotMapRead.
    /// </summary>
    private void MovOPEnd(string command_name)
    {

        switch (command_name)
        {
            case "ORGN":
                CheckToPostMessage(LoadPortMsg.HomeComplete);
                break;
            case "FPML":
                SendMessage("GET:MAPR;");//自动执行MAP
                break;
            case "FPMU":
                CheckToPostMessage(LoadPortMsg.SmUnloadComplete);
                break;
            case "FCOP":
                CheckToPostMessage(LoadPortMsg.DelayMessage, "Unclamp over");
                break;
            case "FCCL":
                CheckToPostMessage(LoadPortMsg.DelayMessage, "Clamp over");
                break;
            case "FDOC":
                CheckToPostMessage(LoadPortMsg.DelayMessage, "Dock over");
                break;
            case "FUDC":
                CheckToPostMessage(LoadPortMsg.DelayMessage, "Undock over");
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// STAS status replies update clamp, door, dock and alarm state. MAPR replies update wafer
    /// tracking, and MapComplete is posted only when the state machine is currently in Mapping.
    /// </summary>
    private void GetEndAnalysis(string command_name, string command_parameter)
    {
        switch (command_name)
        {
            case "STAS":
                OnStasRead(command_parameter);
                break;
            case "MAPR":
                OnSlotMapRead(command_parameter);
                if (CurrentState == LoadPortStateEnum.Mapping)
                {
                    CheckToPostMessage(LoadPortMsg.MapComplete);
                }
                break;
        }
    }
    /// <summary>
    /// Decodes the status string by character position: 4 and 5 are the alarm code, 7 the clamp, 10
    /// the door, 11 protrusion and 13 the dock. A '?' maps to the Error state of that item, and the
    /// string needs at least 14 characters. _isLoaded is true only when index 10 is '0' (door open)
    /// and index 13 is '1' (docked).
    /// </summary>
    private void OnStasRead(string command_parameter)
    {
        _isLoaded = command_parameter[10] == '0' && command_parameter[13] == '1';

        // Index 6 is read, but every case leaves state unchanged.
        switch (command_parameter[6])
        {
            case '0':
                break;
            case '1':
                break;
            case '2':
                break;
        }
        switch (command_parameter[7])
        {
            case '0':
                ClampState = FoupClampState.Open;
                break;
            case '1':
                ClampState = FoupClampState.Close;
                break;
            case '?':
                ClampState = FoupClampState.Error;
                break;
            default:
                break;
        }
        // The door result also drives the SMIF safety trigger here. OnTimer rewrites the trigger
        // from DoorState on its next tick.
        switch (command_parameter[10])
        {
            case '0':
                DoorState = FoupDoorState.Open;
                if (Module == "LP1")
                    DeviceModel.TrigSafetytoSMIF1.SetTrigger(true, out _);
                if (Module == "LP2")
                    DeviceModel.TrigSafetytoSMIF2.SetTrigger(true, out _);
                break;
            case '1':
                DoorState = FoupDoorState.Closed;
                if (Module == "LP1")
                    DeviceModel.TrigSafetytoSMIF1.SetTrigger(false, out _);
                if (Module == "LP2")
                    DeviceModel.TrigSafetytoSMIF2.SetTrigger(false, out _);
                break;
            case '?':
                DoorState = FoupDoorState.Error;
                if (Module == "LP1")
                    DeviceModel.TrigSafetytoSMIF1.SetTrigger(false, out _);
                if (Module == "LP2")
                    DeviceModel.TrigSafetytoSMIF2.SetTrigger(false, out _);
                break;
            default:
                break;
        }
        switch (command_parameter[11])
        {
            case '0':
                ProtrusionState = "Shading";
                break;
            case '1':
                ProtrusionState = "Lighting";
                break;
            default:
                break;
        }
        switch (command_parameter[13])
        {
            case '0':
                DockState = FoupDockState.UnDock;
                break;
            case '1':
                DockState = FoupDockState.Docked;
                break;
            case '?':
                DockState = FoupDockState.Error;
                break;
            default:
                break;
        }
        // Set before the alarm check, so a status reply that carries an alarm still counts as a
        // finished query.
        IsQueryComplete = true;
        // Any index 4 other than '0' means an alarm, and characters 4 and 5 form the code. For
        // example, '7' followed by '0' gives "Clamp sensor error", which is logged and posted as
        // ErrorEvent.
        if (command_parameter[4] != '0')
        {
            var new_param = "";
            new_param += command_parameter[4];
            new_param += command_parameter[5];
            FindErrorReason(new_param, out string reason);
            LogObject.Error(_lpname, reason);
            CheckToPostMessage(LoadPortMsg.ErrorEvent);
            return;
        }


    }
    /// <summary>
    /// Applies a slot map where character i is slot i counted from zero; logs show i+1. '0' removes
    /// the wafer and its carrier registration, and '1' to '5' each create and register a normal 300
    /// mm wafer. '2' to '5' also log crossed, thick, thin or position faults, and other characters
    /// leave the slot as it was. For example, "1020" fills slots 0 and 2, empties 1 and 3, and sets
    /// MapError because slot 2 is crossed.
    /// </summary>
    public override void OnSlotMapRead(string slotMap)
    {
        // When this runs from a reply, OnTimer already holds _locker. C# locks are reentrant on
        // the same thread, so taking it again does not block.
        lock (_locker)
        {
            int crossedCount = 0;
            for (int i = 0; i < slotMap.Length; i++)
            {
                WaferInfo waferInfo = null;
                LogObject.Info(_lpname, $"Slot:{i}:{slotMap[i]}");
                switch (slotMap[i])
                {
                    case '0':
                        Singleton<WaferManager>.Instance.DeleteWafer(LPModuleName, i, 1);
                        Singleton<CarrierManager>.Instance.UnregisterCarrierWafer(Name, i);
                        break;
                    case '1':
                        waferInfo = Singleton<WaferManager>.Instance.CreateWafer(LPModuleName, i, WaferStatus.Normal, WaferSize.Wafer300);
                        Singleton<CarrierManager>.Instance.RegisterCarrierWafer(Name, i, waferInfo);
                        break;
                    case '2':
                        waferInfo = Singleton<WaferManager>.Instance.CreateWafer(LPModuleName, i, WaferStatus.Normal, WaferSize.Wafer300);
                        Singleton<CarrierManager>.Instance.RegisterCarrierWafer(Name, i, waferInfo);
                        crossedCount++;
                        LogObject.Error(Name, $"Slot {i + 1}: occur Crossed");
                        break;
                    case '3':
                        waferInfo = Singleton<WaferManager>.Instance.CreateWafer(LPModuleName, i, WaferStatus.Normal, WaferSize.Wafer300);
                        Singleton<CarrierManager>.Instance.RegisterCarrierWafer(Name, i, waferInfo);
                        LogObject.Warning(Name, $"Slot {i + 1}: Thickness is too Thick");
                        break;
                    case '4':

                        waferInfo = Singleton<WaferManager>.Instance.CreateWafer(LPModuleName, i, WaferStatus.Normal, WaferSize.Wafer300);
                        Singleton<CarrierManager>.Instance.RegisterCarrierWafer(Name, i, waferInfo);
                        LogObject.Warning(Name, $"Slot {i + 1}: Thickness is too Thin");
                        break;
                    case '5':
                        waferInfo = Singleton<WaferManager>.Instance.CreateWafer(LPModuleName, i, WaferStatus.Normal, WaferSize.Wafer300);
                        Singleton<CarrierManager>.Instance.RegisterCarrierWafer(Name, i, waferInfo);
                        LogObject.Error(Name, $"Slot {i + 1}: Position error”");
                        break;
                }
            }
            // Only crossed slots ('2') set MapError. Thick, thin and position faults only log.
            if (crossedCount == 0)
            {
                MapError = false;
            }
            else
            {
                MapError = true;
            }
            // Marks the carrier as mapped even when MapError is set. IsEnableTransferWafer
            // requires this flag.
            _isMapped = true;
        }
    }

    public override WaferSize GetCurrentWaferSize()
    {
        return WaferSize.Wafer300;
    }

    /// <summary>
    /// Runs on the serial callback. Splits the text on the line terminator, drops empty pieces and
    /// queues each line with the terminator put back. For example, "ab\rcd\r" queues "ab\r" and
    /// "cd\r".
    /// </summary>
    private void OnAsciiDataReceived(string oneLineMessage)
    {
        lock (_locker)
        {
            if (string.IsNullOrEmpty(_newLine))
            {
                _lstAsciiMsgs.AddLast(oneLineMessage);
                return;
            }

            string[] lines = oneLineMessage.Split(_newLine.ToCharArray());

            foreach (var line in lines)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    _lstAsciiMsgs.AddLast(line + _newLine);
                }
            }
        }
    }
    /// <summary>
    /// Builds and writes one command frame: "0000" plus the message, then the last two hex digits
    /// of the sum of all character codes, then '\r', all preceded by the header byte. For example,
    /// "0000GET:STAS;" sums to 848, which is 0x350, so the bytes sent are 0x01 followed by
    /// "0000GET:STAS;50\r". The four '0' characters alone add 192, so the hex sum always has at
    /// least two digits. Returns false, after logging, for an empty message, an unopened port or a
    /// failed write.
    /// </summary>
    public bool SendMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            LogObject.Warning(_lpname, "试图发送空消息");
            return false;
        }
        if (IsConnected)
        {
            message = "0000" + message;
            int sum = 0;
            foreach (var ch in message.ToCharArray())
            {
                // Parsing the hex form of a character code back as hex yields the code itself, so
                // this adds each character's numeric value.
                sum += int.Parse(Convert.ToInt32(ch).ToString("X"), System.Globalization.NumberStyles.HexNumber);
            }
            var temp_checksum = sum.ToString("X");
            message += temp_checksum[temp_checksum.Length - 2].ToString() + temp_checksum[temp_checksum.Length - 1].ToString() + _newLine;
            LogObject.Info(_lpname, "Communication " + _port + " Send Message:" + message.Replace(_newLine, ""));
            // Encoding.Default turns the text into bytes. The commands sent here are plain ASCII,
            // so each character becomes one byte.
            int length = System.Text.Encoding.Default.GetBytes(message).Length;
            byte[] bytes = System.Text.Encoding.Default.GetBytes(message);
            // One extra byte is reserved at the front for the header, and the text bytes are
            // copied in from index 1.
            byte[] frame = new byte[length + 1];
            frame[0] = _newHeader;
            bytes.CopyTo(frame, 1);
            if (_serial.Write(frame))
            {
                return true;
            }
            else
            {
                LogObject.Error(_lpname, "Send Message failed.");
                return false;

            }
        }
        else
        {
            LogObject.Error(_lpname, "尚未建立连接或初始化！");
            return false;
        }
    }
    /// <summary>
    /// Serial errors are only logged. They neither set IsError nor post ErrorEvent.
    /// </summary>
    private void OnErrorHappened(string error)
    {
        LogObject.Error(_lpname, "Connect Error for:" + error);
    }
    /// <summary>
    /// Maps the action name in param[0] to a move or status command and returns without waiting.
    /// For the clamp and dock moves, the later INF reply posts the matching DelayMessage. MapWafer
    /// and unknown names send nothing. An exception, such as a missing param[0], makes the method
    /// return false.
    /// </summary>
    protected override bool fStartExecute(object[] param)
    {
        try
        {
            switch (param[0].ToString())
            {
                case "Unclamp":
                    lock (_locker)
                    {
                        SendMessage("MOV:FCOP;");
                    }
                    break;
                case "Clamp":
                    lock (_locker)
                    {
                        SendMessage("MOV:FCCL;");
                    }
                    break;
                case "Dock":
                    lock (_locker)
                    {
                        SendMessage("MOV:FDOC;");
                    }
                    break;
                case "Undock":
                    lock (_locker)
                    {
                        SendMessage("MOV:FUDC;");
                    }
                    break;
                case "MapWafer":
                    break;
                // Clears IsQueryComplete first, so a caller waiting on the flag sees it turn true
                // once the next STAS reply is parsed.
                case "QueryState":
                    IsQueryComplete = false;
                    lock (_locker)
                    {
                        SendMessage("GET:STAS;");
                    }
                    break;
                default:
                    break;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Clears IsBusy and reports the action finished as soon as it is called, without checking any
    /// device reply.
    /// </summary>
    protected override bool fMonitorExecuting(object[] param)
    {
        IsBusy = false;
        LogObject.Info(_lpname, param[0].ToString() + " excuted over");
        return true;
    }
    /// <summary>
    /// Starts homing with ORGN. The INF ORGN reply posts HomeComplete, after which fCompleteInit
    /// marks the port homed.
    /// </summary>
    protected override bool fStartInit(object[] param)
    {
        IsHomed = false;
        SendMessage("MOV:ORGN;");
        return true;
    }
    protected override bool fCompleteInit(object[] param)
    {
        IsHomed = true;
        lock (_locker)
        {
            // The status query refreshes clamp, door and dock state after homing.
            SendMessage("GET:STAS;");
        }
        return true;
    }
    /// <summary>
    /// Sends RSET. Its SET acknowledgement posts ReceiveResetEvent, and fMonitorReset then clears
    /// the flags.
    /// </summary>
    protected override bool fStartReset(object[] param)
    {
        lock (_locker)
        {
            SendMessage("SET:RSET;");
        }
        return true;
    }
    protected override bool fMonitorReset(object[] param)
    {
        // Clears the map and error flags set by OnSlotMapRead and HandleAsciiData.
        MapError = false;
        IsError = false;
        IsBusy = false;
        return true;
    }
    /// <summary>
    /// Sends FPML. Its INF reply triggers the slot-map request described in MovOPEnd.
    /// </summary>
    protected override bool fStartLoad(object[] param)
    {
        lock (_locker)
        {
            SendMessage("MOV:FPML;");
        }
        return true;
    }
    /// <summary>
    /// Sets the loaded state locally without waiting for a STAS reply: docked, clamped, door open,
    /// and the safety trigger raised for LP1 or LP2.
    /// </summary>
    protected override bool fCompleteLoad(object[] param)
    {
        IsBusy = false;
        _isLoaded = true;
        DockState = FoupDockState.Docked;
        ClampState = FoupClampState.Close;
        DoorState = FoupDoorState.Open;
        if (Name == "LP1")
            DeviceModel.TrigSafetytoSMIF1.SetTrigger(true, out _);
        if (Name == "LP2")
            DeviceModel.TrigSafetytoSMIF2.SetTrigger(true, out _);
        return true;
    }
    /// <summary>
    /// Sends FPMU. Its INF reply posts SmUnloadComplete.
    /// </summary>
    protected override bool fStartUnload(object[] param)
    {
        lock (_locker)
        {
            SendMessage("MOV:FPMU;");
        }
        return true;
    }
    /// <summary>
    /// Sets the unloaded state locally: undocked, clamp reported as Close, door closed, and the
    /// safety trigger cleared for LP1 or LP2.
    /// </summary>
    protected override bool fMonitorUnload(object[] param)
    {
        IsBusy = false;
        _isLoaded = false;
        DockState = FoupDockState.UnDock;
        ClampState = FoupClampState.Close;
        DoorState = FoupDoorState.Closed;
        if (Name == "LP1")
            DeviceModel.TrigSafetytoSMIF1.SetTrigger(false, out _);
        if (Name == "LP2")
            DeviceModel.TrigSafetytoSMIF2.SetTrigger(false, out _);
        return true;
    }
    /// <summary>
    /// Carrier-ID write and read are accepted without sending any device command.
    /// </summary>
    protected override bool fStartWrite(object[] param)
    {
        return true;
    }
    protected override bool fStartRead(object[] param)
    {
        return true;
    }

    /// <summary>
    /// Wafer transfer needs presence, placement, loaded, ready and mapped all true. Otherwise the
    /// reason starts with the current state and adds one sentence per false condition. For example,
    /// with only the map missing it reads "The State of LP1 is ... . The state of Mapped is False."
    /// </summary>
    public override bool IsEnableTransferWafer(out string reason)
    {
        reason = "";
        if (_isPresent && _isPlaced && _isLoaded && IsReady() && _isMapped)
        {
            return true;
        }
        reason += $"The State of {_lpname} is {State}. ";
        reason += !_isPresent ? $"The state of Present is {_isPresent}." : "";
        reason += !_isPlaced ? $"The state of Placed is {_isPlaced}." : "";
        reason += !_isLoaded ? $"The state of Loaded is {_isLoaded}." : "";
        reason += !IsReady() ? $"The state of Ready is {IsReady()}." : "";
        reason += !_isMapped ? $"The state of Mapped is {_isMapped}." : "";
        return false;

    }

    /// <summary>
    /// Initializing also counts as ready, so load and transfer checks can pass while the port is
    /// still initializing.
    /// </summary>
    public override bool IsReady()
    {
        return fsm.State == (int)LoadPortStateEnum.Idle || fsm.State == (int)LoadPortStateEnum.Initializing;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: no carrier placed, then
    /// carrier already docked, then not ready.
    /// </summary>
    public override bool IsEnableLoad(out string reason)
    {
        if (!_isPlaced)
        {
            reason = "No carrier placed";
            return false;
        }
        else if (_isDocked)
        {
            reason = "Carrier is docked";
            return false;
        }
        else if (!IsReady())
        {
            reason = "Not Ready";
            return false;
        }
        reason = "";
        return true;
    }
}
