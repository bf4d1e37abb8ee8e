/*
 * Runs a TCP server that exchanges colon and slash separated text lines with a host, driven by a
 * state machine with Init, Listening and Connected states. Socket callbacks become state machine
 * messages through CheckToPostMsg, so receiving, sending and session changes are acted on only in
 * states whose transition table lists them. In Connected, each received line is parsed into a
 * command type, a command name and arguments. The factory turns it into a task, which is executed
 * and kept in an active list that a periodic timer action polls for its reply. The same timer
 * action first repeats a ready handshake until the host acknowledges it, then reports changes in
 * packed signal-status words built from load port, E84, load lock, sensor and signal tower states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.Devices;
using briteDor.Devices.EFEM;
using briteDor.Devices.EFEM.Task;
using briteDor.tool;
using Common.DataCenter;
using Common.OP;

using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Modules.EFEMs
{
    /// <summary>
    /// Serves as the state machine entity and as the callback target of its own SocketServer; one
    /// shared instance is reached through Instance.
    /// </summary>
    public class EfemEntity : Entity, IServerCallback
    {
        /// <summary>
        /// Each value is posted as an integer event code. Online and Offline are accepted in every
        /// state; the others only where BuildTransitionTable registers them.
        /// </summary>
        public enum MSG
        {
            Online,
            Offline,
            NewSessionConnected,
            Listening,
            Reset,
            Error,
            Disconnect,
            ReceiveData,
            SendData
        }

        /// <summary>
        /// The numeric values double as fsm state ids, which Subscribe, CheckToPostMsg and Check
        /// cast back to these names for display.
        /// </summary>
        public enum ServerState
        {
            Init,
            Listening,
            Connected
        }

        /// <summary>
        /// Created in the constructor with this entity as callback and ";\r" as the message
        /// terminator. FsmEnterInit or Reset starts it; Term or the finalizer stops it.
        /// </summary>
        private SocketServer _socket = null;
        /// <summary>
        /// Holds tasks whose Execute succeeded. ACK lines are routed to matching entries,
        /// MonitorRunningTask removes finished ones, and each new session clears the list.
        /// </summary>
        private List<ITaskT> _activeTaskList = new List<ITaskT>();
        private TaskFactory _factory = new TaskFactory();
        /// <summary>
        /// Id of the latest session; FsmDisconnect compares the disconnecting session against it.
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// Restarted on entering Init and after each ready message; FsmMonitor compares its elapsed
        /// time with Server.SendReadyInterval.
        /// </summary>
        private DeviceTimer _sendReadyTimer = new DeviceTimer();

        private Dictionary<ModuleName, RD_TRIG> _trigLpPresent = new Dictionary<ModuleName, RD_TRIG>();
        private List<ModuleName> LPs;
        private List<string> LLs;

        /// <summary>
        /// Last word pair sent for each protocol name such as "P1" or "SYS", so MonitorSigStatEvent
        /// sends a pair only when either half has changed.
        /// </summary>
        private Dictionary<string, Tuple<uint, uint>> _sigData = new Dictionary<string, Tuple<uint, uint>>();

        /// <summary>
        /// Filled by SetEfemData. MonitorSigStatEvent indexes it directly, so every module it
        /// reports must be registered here before events are monitored.
        /// </summary>
        private Dictionary<ModuleName, EfemModuleStatus> _efemModuleStatus = new Dictionary<ModuleName, EfemModuleStatus>();

        public static EfemEntity Instance => Singleton<EfemEntity>.Instance;

        public string Name { get; set; }

        public string GetFsmState => fsm.State.ToString();

        /// <summary>
        /// Set true only when "ACK:READY/COMM" arrives and cleared on every new session; while
        /// false, SendMessage drops everything except the ready message.
        /// </summary>
        public bool IsCommunicationOk { get; set; }

        /// <summary>
        /// Changed only by FsmSetOnline and FsmSetOffline; also reported as bit 0x2000 of the first
        /// system signal word.
        /// </summary>
        public bool IsOnlineMode { get; private set; }

        /// <summary>
        /// Toggled by SetSystemHold and SetSystemUnHold and published as System.IsHold.
        /// </summary>
        bool IsSystemHold { get; set; }

        public EfemEntity()
        {
            Name = "Efem";
            IsOnlineMode = false;

            // Load port and load lock names are copied from DeviceManager at construction, and one
            // RD_TRIG is created per load port.
            LPs = new List<ModuleName>(Singleton<DeviceManager>.Instance.LpNames);
            foreach (var module in LPs)
                _trigLpPresent[module] = new RD_TRIG();
            LLs = new List<string>(Singleton<DeviceManager>.Instance.LLNames);

            // Falls back to port 13000 and logs an error when System.EfemPortNumber is not
            // configured; FsmEnterInit and Reset read that key again when they start the socket.
            int portNumber = 13000;
            if (!SC.ContainsItem("System.EfemPortNumber"))
                LogObject.Error("EFEM", $"Not define System.EfemPortNumber");
            else portNumber = SC.GetValue<int>("System.EfemPortNumber");
            _socket = new SocketServer(this, portNumber, ";\r");

            // Starts in Init, whose enter action in the table opens the listening socket.
            fsm = new StateMachine<EfemEntity>(Name, (int)ServerState.Init, 50);
            BuildTransitionTable();

            // Runs last because the published getters read fsm.State, which needs the machine
            // created above.
            Subscribe();
        }

        /// <summary>
        /// Creates a fresh status record for each installed module, discarding any earlier
        /// initialized flags; this must run before MonitorSigStatEvent looks modules up.
        /// </summary>
        public void SetEfemData()
        {
            var modules = GetInstallModules();
            foreach (var m in modules)
            {
                _efemModuleStatus[m] = new EfemModuleStatus(m);
            }
        }

        /// <summary>
        /// A fixed list that does not depend on configuration; it includes System, LP1 and LP2, the
        /// modules that GetSigStatData reports.
        /// </summary>
        public IEnumerable<ModuleName> GetInstallModules()
        {
            return new List<ModuleName>()
            {
                ModuleName.System,
                ModuleName.Robot,
                ModuleName.Aligner,
                ModuleName.LP1,
                ModuleName.LP2,
                ModuleName.LP3,
                ModuleName.LP4,
                ModuleName.LoadLockA,
                ModuleName.LoadLockB,
            };
        }

        /// <summary>
        /// Ignored for modules that SetEfemData did not register; MonitorSigStatEvent skips modules
        /// whose flag is false.
        /// </summary>
        public void SetInitialize(ModuleName module, bool initialized)
        {
            if (!_efemModuleStatus.ContainsKey(module))
                return;
            _efemModuleStatus[module].IsInitialized = initialized;
        }

        private void Subscribe()
        {
            // Reflects only the Connected state, not whether the ready handshake has completed.
            DATA.Subscribe("Efem.IsCommunicationReady", () => fsm.State == (int)ServerState.Connected, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("System.IsHold", () => IsSystemHold, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("System.IsOnlineMode", () => IsOnlineMode, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("System.ServerStatus", () => ((ServerState)fsm.State).ToString());

            DATA.Subscribe("Server.Status", () => ((ServerState)fsm.State).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // Returns true without action when already online, and true with only a warning while
            // a route is running; it returns false only when the current state refuses the Online
            // message.
            OP.Subscribe("Online", (string cmd, object[] param) =>
            {
                Trace.WriteLine("执行Online");
                if (IsOnlineMode)
                {
                    return true;
                }
                if (Singleton<RouteManager1>.Instance.IsRunning)
                {
                    EV.PostWarningLog("EFEM", "Server", $"System is busy, can not switch to online.");
                    return true;
                }

                // IsOnlineMode is set by FsmSetOnline when the state machine handles the posted
                // message, not here.
                if (CheckToPostMsg(MSG.Online))
                {
                    LogObject.Info("EFEM", $"Switch to Online Mode.The Address is {SC.GetStringValue("System.EfemServerLocalIp")}:{SC.GetValue<int>("System.EfemPortNumber")}.");
                    return true;
                }

                LogObject.Warning("EFEM", $"Cannot Switch to Online Mode.");
                return false;
            });

            // Returns true on every path, including when the Offline message cannot be posted.
            OP.Subscribe("Offline", (string cmd, object[] param) =>
            {
                if (!IsOnlineMode)
                {
                    return true;
                }

                if (CheckToPostMsg(MSG.Offline))
                {
                    LogObject.Info("EFEM", $"Switch to Offline Mode.");
                    return true;
                }

                LogObject.Warning("EFEM", $"Cannot Switch to Offline Mode.");
                return true;
            });
        }

        /// <summary>
        /// Entering Init runs FsmEnterInit, which starts the socket and posts Listening to move to
        /// Listening; a failed start leaves the machine in Init until Reset is called. Listening
        /// moves to Connected on a new session. Connected returns to Listening on Disconnect and to
        /// Init on Error, and handles data in both directions plus the timer tick.
        /// </summary>
        private void BuildTransitionTable()
        {
            //Fsm Table
            //current state|event|Action|next state

            //AnyState
            AnyStateTransition(MSG.Offline, FsmSetOffline, FSM_STATE.SAME);
            // Online and Offline are accepted in any state and keep the current state.
            AnyStateTransition(MSG.Online, FsmSetOnline, FSM_STATE.SAME);

            EnterExitTransition<ServerState, FSM_MSG>(ServerState.Init, FsmEnterInit, FSM_MSG.NONE, null);

            //ServerState.Initialize
            Transition(ServerState.Init, MSG.Listening, null, ServerState.Listening);

            // A Reset message in Init reruns the socket start without leaving Init; FsmEnterInit
            // then posts Listening if the start succeeds.
            Transition(ServerState.Init, MSG.Reset, FsmEnterInit, ServerState.Init);

            //Server state.Listening
            Transition(ServerState.Listening, MSG.Error, null, ServerState.Init);

            Transition(ServerState.Listening, MSG.NewSessionConnected, FsmNewSessionConnected, ServerState.Connected);

            Transition(ServerState.Connected, MSG.Disconnect, FsmDisconnect, ServerState.Listening);

            //ServerState.Connected
            Transition(ServerState.Connected, MSG.Error, null, ServerState.Init);
            // A second connection while Connected replaces the session id and clears the active
            // tasks, staying Connected.
            Transition(ServerState.Connected, MSG.NewSessionConnected, FsmNewSessionConnected,
                ServerState.Connected);
            Transition(ServerState.Connected, MSG.ReceiveData, FsmReceiveData, ServerState.Connected);
            Transition(ServerState.Connected, MSG.SendData, FsmSendData, ServerState.Connected);

            // FsmMonitor runs on every timer tick, but only while Connected.
            Transition(ServerState.Connected, FSM_MSG.TIMER, FsmMonitor, ServerState.Connected);
        }

        /// <summary>
        /// Stops the socket if one was created.
        /// </summary>
        ~EfemEntity()
        {
            _socket?.Stop();
        }

        /// <summary>
        /// Returns false when already held, so a caller can tell whether this call changed the
        /// state; SetSystemUnHold returns true either way.
        /// </summary>
        public bool SetSystemHold()
        {
            if (IsSystemHold)
            {
                return false;
            }

            IsSystemHold = true;
            return true;
        }

        public bool SetSystemUnHold()
        {
            if (!IsSystemHold)
            {
                return true;
            }

            IsSystemHold = false;
            return true;
        }

        /// <summary>
        /// Checks the transition table for the current state before posting, so a message the state
        /// cannot handle is dropped with a warning instead of queued. Example: data received while
        /// Listening logs that Efem is in Listening state and cannot do ReceiveData.
        /// </summary>
        public bool CheckToPostMsg(MSG msg)
        {
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                EV.PostWarningLog("EFEM", "System", $"{Name} is in {(ServerState)fsm.State} state，can not do {msg}");
                return false;
            }
            PostMsg(msg);
            return true;
        }

        /// <summary>
        /// Same check, carrying one argument; it is used for session ids and message text.
        /// </summary>
        public bool CheckToPostMsg(MSG msg, object param1)
        {
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                EV.PostWarningLog("EFEM", "System", $"{Name} is in {(ServerState)fsm.State} state，can not do {msg}");
                return false;
            }
            PostMsg(msg, param1);
            return true;
        }

        /// <summary>
        /// A new session restarts the handshake. Tasks from the previous connection are discarded
        /// and IsCommunicationOk is cleared, so FsmMonitor resumes sending the ready message.
        /// </summary>
        private bool FsmNewSessionConnected(object[] param)
        {
            _sessionId = (string)param[0];
            _activeTaskList.Clear();
            IsCommunicationOk = false;
            if (IsOnlineMode)
            {
                (DEVICE.GetDevice<IoSignalTower>("SignalTower")).HostControl = true;
            }
            return true;
        }

        /// <summary>
        /// Returns false when the disconnect belongs to a session other than the current one, and
        /// true otherwise.
        /// </summary>
        private bool FsmDisconnect(object[] param)
        {
            if ((string)param[0] != _sessionId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty configured address falls back to 127.0.0.1. The timer restart makes
        /// ready-message timing count from this point.
        /// </summary>
        private bool FsmEnterInit(object[] param)
        {
            string ip = SC.GetStringValue("System.EfemServerLocalIp");
            int port = SC.GetValue<int>("System.EfemPortNumber");
            _sendReadyTimer.Start(0);
            if (string.IsNullOrEmpty(ip)) ip = "127.0.0.1";

            // On failure no Listening message is posted, so the machine stays in Init.
            if (!_socket.Start(ip, port))
            {
                return false;
            }
            // Posting Listening from the enter action moves Init to Listening through the table.
            PostMsg(MSG.Listening);
            return true;
        }

        private bool FsmSendData(object[] param)
        {
            _socket.Send((string)param[0]);
            return true;
        }

        /// <summary>
        /// Parses one received line and either routes it as an acknowledgement to active tasks or
        /// creates and executes a new task. Every path returns true and exceptions are only logged,
        /// so a malformed line never changes the state.
        /// </summary>
        private bool FsmReceiveData(object[] param)
        {
            try
            {
                string rawMessage = (string)param[0];
                // Example: "ACK:READY/COMM" splits into "ACK", "READY" and "COMM"; empty pieces
                // between adjacent separators are dropped.
                string[] commands = rawMessage.Split(new char[] { ':', '/', '>', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (rawMessage.Contains("SET:CSTID") && rawMessage.Length >= 13)
                {
                    // For "SET:CSTID/P1/AB|C", the first 13 characters are "SET:CSTID/P1/", so the
                    // fourth element becomes "AB|C" whole instead of being split at its separator.
                    commands = new string[] { commands[0], commands[1], commands[2], rawMessage.Remove(0, 13) };
                }

                EfemCommandType commandType;
                // The first element must name an EfemCommandType. The reply echoes everything
                // after the first colon, so "XYZ:FOO/P1" is answered with "NAK:FOO/P1";
                // SendMessage discards that reply until the handshake has completed.
                if (!Enum.TryParse(commands[0], out commandType))
                {
                    LogObject.Error("EFEM", $"{rawMessage} is not a valid EFEM message format");
                    SendMessage("NAK:" + rawMessage.Split(':')[1]);
                    return true;
                }

                EfemCommand commandName;
                // The second element must name an EfemCommand, with the same NAK reply when it
                // does not.
                if (!Enum.TryParse(commands[1], out commandName))
                {
                    LogObject.Error("EFEM", $"{rawMessage} is not a valid EFEM message format");
                    SendMessage("NAK:" + rawMessage.Split(':')[1]);
                    return true;
                }

                // Keeps the first colon, e.g. ":READY/COMM". This text is the key that matches
                // acknowledgements and duplicate requests to active tasks.
                string commandData = rawMessage.Substring(rawMessage.IndexOf(':'));
                if (commandType == EfemCommandType.ACK)
                {
                    // First time ready
                    if (!IsCommunicationOk && rawMessage == "ACK:READY/COMM")
                    {
                        // Only the exact line "ACK:READY/COMM" completes the handshake; any other
                        // ACK that arrives earlier is still routed to tasks below.
                        IsCommunicationOk = true;
                        return true;
                    }

                    // An ACK goes to every active task with the same command data and name; the
                    // command type is not compared. An ACK that matches no task is ignored without
                    // a reply.
                    foreach (var task in _activeTaskList)
                    {
                        if (task.CommandData == commandData &&
                            task.CommandName == commandName)
                        {
                            // The arguments passed on are the elements after the type and the
                            // name.
                            task.Ack(commandType, commandName, commands.Skip(2).Take(commands.Length).ToArray());
                        }
                    }
                    return true;
                }

                // Combinations that parse but that the factory does not support get the same NAK
                // reply.
                if (_factory.UnSupport(commandType, commandName))
                {
                    LogObject.Error("EFEM", $"{rawMessage} is not a valid EFEM message format");
                    SendMessage("NAK:" + rawMessage.Split(':')[1]);
                    return true;
                }

                // The task is created before the duplicate check so its command data can be set;
                // when a duplicate is found, it is discarded without a reply.
                ITaskT taskT = _factory.Create(commandType, commandName);
                taskT.CommandData = commandData;

                foreach (var task in _activeTaskList)
                {
                    // A request is ignored only while an identical one with an info message is
                    // still active. Tasks without info messages are removed on the next tick, so
                    // they never block repeats.
                    if (task.HasInfoMessage && task.CommandData == commandData &&
                        task.CommandType == commandType &&
                        task.CommandName == commandName)
                    {
                        EV.PostWarningLog("EFEM", "EFEM", "ignored " + rawMessage + ", already active");
                        return true;
                    }
                }

                string message = string.Empty;
                // Execute fills the reply text. The reply is sent whether or not Execute
                // succeeded, but only successful tasks are kept for monitoring.
                if (taskT.Execute(out message, rawMessage, commands.Skip(2).Take(commands.Length).ToArray()))
                {
                    _activeTaskList.Add(taskT);
                }
                SendMessage(message); //it has been acknowledged
            }
            catch (Exception exp)
            {
                LogObject.Error("EFEM", exp);
            }

            return true;
        }

        /// <summary>
        /// Going online also hands the signal tower to host control and resets it; FsmSetOffline
        /// takes control back the same way.
        /// </summary>
        private bool FsmSetOnline(object[] param)
        {
            IsOnlineMode = true;
            var tower = DEVICE.GetDevice<IoSignalTower>("SignalTower");
            tower.HostControl = true;
            tower.Reset();
            return true;
        }

        private bool FsmSetOffline(object[] param)
        {
            IsOnlineMode = false;
            var tower = DEVICE.GetDevice<IoSignalTower>("SignalTower");
            tower.HostControl = false;
            tower.Reset();
            return true;
        }

        /// <summary>
        /// Socket callbacks only post messages; CheckToPostMsg refuses, with a warning, any event
        /// reported in a state that does not handle it.
        /// </summary>
        public void OnConnected(string sessionId)
        {
            CheckToPostMsg(MSG.NewSessionConnected, sessionId);
        }

        public void OnDisconnected(string sessionId)
        {
            CheckToPostMsg(MSG.Disconnect, sessionId);
        }

        public void OnReceived(string msg)
        {
            CheckToPostMsg(MSG.ReceiveData, msg);
        }

        /// <summary>
        /// Until the handshake completes, only "INF:READY/COMM" is posted and everything else,
        /// including NAK and task replies, is discarded. The actual send happens in FsmSendData,
        /// which exists only in Connected.
        /// </summary>
        public void SendMessage(string msg)
        {
            if (!IsCommunicationOk && msg != "INF:READY/COMM")
            {
                return;
            }
            CheckToPostMsg(MSG.SendData, msg);
        }

        //Monitor communication status and active event
        private bool FsmMonitor(object[] objs)
        {
            // Before the handshake, the ready message is repeated each time the timer exceeds
            // Server.SendReadyInterval, and nothing else is monitored. After the handshake, task
            // replies and signal-status events are checked on each tick.
            if (!IsCommunicationOk)
            {
                if (_sendReadyTimer.GetElapseTime() > SC.GetValue<int>("Server.SendReadyInterval"))
                {
                    _sendReadyTimer.Start(0);
                    SendMessage("INF:READY/COMM");
                }
                return true;
            }

            MonitorRunningTask();
            MonitorEvent();
            return true;
        }

        /// <summary>
        /// Each tick removes every scanned task that has no info message, plus at most one task
        /// whose Monitor returned non-null, and sends that task's message. The loop stops at that
        /// task, so later tasks wait for the next tick. Removal happens after the loop because a
        /// List cannot be changed while it is being enumerated.
        /// </summary>
        private void MonitorRunningTask()
        {
            //monitor command state and setup response message, then clear unused command
            List<ITaskT> removeTaskList = new List<ITaskT>();
            foreach (var activeTask in _activeTaskList)
            {
                if (!activeTask.HasInfoMessage)
                {
                    removeTaskList.Add(activeTask);
                    continue;
                }

                string msg = string.Empty;
                // A null result keeps the task active; any non-null value ends it and sends msg.
                bool? statusType = activeTask.Monitor(out msg);

                if (statusType != null)
                {
                    SendMessage(msg);
                    removeTaskList.Add(activeTask);
                    break;
                }
            }

            if (!removeTaskList.Any())
            {
                return;
            }

            foreach (var task in removeTaskList)
            {
                _activeTaskList.Remove(task);
            }
        }

        private void MonitorEvent()
        {
            MonitorSigStatEvent();
        }

        private void MonitorSigStatEvent()
        {
            // With all events disabled nothing is checked; the port and system categories then
            // filter entries by the key prefixes "P" and "SYS".
            if (!((SystemServerModule)Singleton<EntityFactory>.Instance.GetEntity("System")).IsEventEnabled(EfemEventType.ALL))
                return;

            var isPortEventEnabled = ((SystemServerModule)Singleton<EntityFactory>.Instance.GetEntity("System")).IsEventEnabled(EfemEventType.PORT);
            var isSystemEventEnabled = ((SystemServerModule)Singleton<EntityFactory>.Instance.GetEntity("System")).IsEventEnabled(EfemEventType.SYSTEM);

            var sigStatData = GetSigStatData();
            if (sigStatData == null)
                return;
            foreach (var item in sigStatData)
            {
                if (!isPortEventEnabled && item.Key.StartsWith("P"))
                    continue;
                if (!isSystemEventEnabled && item.Key.StartsWith("SYS"))
                    continue;
                // Keys map back to modules through ProtocolName2ModuleName, where unknown keys
                // fall back to System.
                var module = ProtocolName2ModuleName(item.Key);
                if (!_efemModuleStatus[module].IsInitialized)
                    continue;
                // When the module's initialized trigger output is set, its clock is set and its
                // cached pair is dropped, so the next pass that gets past this check sends the
                // current value as new.
                if (_efemModuleStatus[module].TrigInitialized.Q)
                {
                    _efemModuleStatus[module].TrigInitialized.CLK = true;
                    _sigData.Remove(item.Key);
                    continue;
                }
                // Unchanged pairs are not resent. Example: P1 with placement and presence set, no
                // wafer protrusion, all indicators off and no E84 device gives a first word of
                // 1|64|128|512 = 0x2C1. That pair is sent once as
                // "EVT:SIGSTAT/P1/000002C1/00000000" until a bit changes.
                if (_sigData.ContainsKey(item.Key) && _sigData[item.Key].Item1 == item.Value.Item1 &&
                    _sigData[item.Key].Item2 == item.Value.Item2)
                    continue;

                _sigData[item.Key] = item.Value;
                SendMessage(string.Format("EVT:SIGSTAT/{0}/{1:X8}/{2:X8}", item.Key, _sigData[item.Key].Item1,
                    _sigData[item.Key].Item2));
            }
        }

        /// <summary>
        /// Only System, LP1 and LP2 are sampled, keyed "SYS", "P1" and "P2".
        /// </summary>
        public Dictionary<string, Tuple<uint, uint>> GetSigStatData()
        {
            var modules = new[] { ModuleName.System, ModuleName.LP1, ModuleName.LP2 };
              var dict = new Dictionary<string, Tuple<uint, uint>>();
            foreach (var m in modules)
            {
                dict[ModuleName2ProtocolName(m)] = Tuple.Create(GetSigStatData1(m), GetSigStatData2(m));
            }

            return dict;
        }

        /// <summary>
        /// Knows only "P1", "P2" and "SYS"; any other name maps to System.
        /// </summary>
        private ModuleName ProtocolName2ModuleName(string protocol)
        {
            ModuleName module = ModuleName.System;

            var coll = new Dictionary<string, ModuleName>
            {
                {"P1", ModuleName.LP1},
                {"P2", ModuleName.LP2},
                {"SYS", ModuleName.System},
            };
            if (coll.ContainsKey(protocol))
                module = coll[protocol];
            return module;
        }

        /// <summary>
        /// Socket startup happens in the Init state's enter action, not here.
        /// </summary>
        protected override bool Init()
        {
            return true;
        }

        /// <summary>
        /// Stops the socket if one was created.
        /// </summary>
        protected override void Term()
        {
            if (_socket == null)
            {
                return;
            }
            _socket.Stop();
        }

        //status verify
        public bool Check(int msg, out string reason, params object[] args)
        {
            // Same transition test as CheckToPostMsg but without posting; reason is empty on
            // success.
            if (!fsm.FindTransition(fsm.State, msg))
            {
                reason = $"{Name} is in {(ServerState)fsm.State} state，can not do {(MSG)msg}";
                return false;
            }
            reason = "";
            return true;
        }

        public void Reset()
        {
            if (fsm.State != (int)ServerState.Init)
            {
                return;
            }

            string ip = SC.GetStringValue("System.EfemServerLocalIp");
            int port = SC.GetValue<int>("System.EfemPortNumber");
            _sendReadyTimer.Start(0);
            if (_socket.Start(ip, port))
                PostMsg(MSG.Listening);
        }

        /// <summary>
        /// Reads wafer slots 0 to 24, so the wafer list must hold at least 25 entries. Each listed
        /// status adds one digit, and any other status adds none; when the load port reports an
        /// error, the map part is sent empty. Example: two Normal slots followed by Empty slots
        /// give "EVT:MAPDT/P1/1100000000000000000000000".
        /// </summary>
        public void SendMapEvent(LoadPortBaseDevice lp)
        {
            var wafers = Singleton<MECF.Framework.Common.SubstrateTrackings.WaferManager>
                .Instance.GetWafers(ModuleHelper.Converter(lp.Name));
            string map = "";
            for (int i = 0; i < 25; i++)
            {
                switch (wafers[i].Status)
                {
                    case Aitex.Core.Common.WaferStatus.Empty:
                        map += "0";
                        break;
                    case Aitex.Core.Common.WaferStatus.Normal:
                        map += "1";
                        break;
                    case (Aitex.Core.Common.WaferStatus)2:
                        map += "3";
                        break;
                    case (Aitex.Core.Common.WaferStatus)3:
                        map += "7";
                        break;
                    case (Aitex.Core.Common.WaferStatus)4:
                        map += "8";
                        break;
                    case (Aitex.Core.Common.WaferStatus)5:
                        map += "4";
                        break;
                }
            }
            string mapData = map;
            if (lp.IsError)
                mapData = string.Empty;
            SendMessage(string.Format("EVT:MAPDT/{0}/{1}", ModuleName2ProtocolName(ModuleHelper.Converter(lp.Name)), mapData));
        }

        /// <summary>
        /// Sends the current words for one module at once, without comparing with or updating the
        /// cached pairs in _sigData.
        /// </summary>
        public void SendSigStatEvent(ModuleName module)
        {
            var d1 = GetSigStatData1(module);
            var d2 = GetSigStatData2(module);
            SendMessage(string.Format("EVT:SIGSTAT/{0}/{1:X8}/{2:X8}", ModuleName2ProtocolName(module), d1, d2));
        }

        /// <summary>
        /// Takes protocol names: only "P1" to "P4" count as load ports, and the device is looked up
        /// as "L" plus the name, so "P1" becomes "LP1". Other names go through
        /// ModuleHelper.Converter to the load lock check and otherwise yield the system word.
        /// </summary>
        public uint GetSigStatData1(string device)
        {
            uint ret = 0;
            if (IsLoadPort(device))
            {
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>($"L{device}");
                if (lp != null)
                    ret |= GetLpData1(lp);
                var e84 = DEVICE.GetDevice<E84Passiver>(GetE84LpName(device));
                if (e84 != null)
                    ret |= GetE84Data1(e84);
            }
            else if (ModuleHelper.IsLoadLock(ModuleHelper.Converter(device)))
                ret = GetLlData1();
            else
                ret = GetSystemData1();

            return ret;
        }


        /// <summary>
        /// Looks devices up by the module name itself. Load port bits sit in the low bits and E84
        /// bits in the top byte, so OR-ing the two never makes them collide.
        /// </summary>
        public uint GetSigStatData1(ModuleName module)
        {
            uint ret = 0;
            if (ModuleHelper.IsLoadPort(module))
            {
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>($"{module}");
                if (lp != null)
                    ret |= GetLpData1(lp);
                var e84 = DEVICE.GetDevice<E84Passiver>(GetE84LpName(module.ToString()));
                if (e84 != null)
                    ret |= GetE84Data1(e84);
            }
            else if (ModuleHelper.IsLoadLock(module))
                ret = GetLlData1();
            else
                ret = GetSystemData1();

            return ret;
        }

        /// <summary>
        /// Same dispatch as the first-word string overload, building the second word instead.
        /// </summary>
        public uint GetSigStatData2(string device)
        {
            uint ret = 0;
            if (IsLoadPort(device))
            {
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>($"L{device}");
                if (lp != null)
                    ret |= GetLpData2(lp);
                var e84 = DEVICE.GetDevice<E84Passiver>(GetE84LpName(device));
                if (e84 != null)
                    ret |= GetE84Data2(e84);
            }
            else if (ModuleHelper.IsLoadLock(ModuleHelper.Converter(device)))
                ret = GetLlData2();
            else
                ret = GetSystemData2();

            return ret;
        }
        public uint GetSigStatData2(ModuleName module)
        {
            uint ret = 0;
            if (ModuleHelper.IsLoadPort(module))
            {
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>($"{module}");
                if (lp != null)
                    ret |= GetLpData2(lp);
                var e84 = DEVICE.GetDevice<E84Passiver>(GetE84LpName(module.ToString()));
                if (e84 != null)
                    ret |= GetE84Data2(e84);
            }
            else if (ModuleHelper.IsLoadLock(module))
                ret = GetLlData2();
            else
                ret = GetSystemData2();

            return ret;
        }

        /// <summary>
        /// Placement sets bit 1 and absence sets bit 2 (inverted). Bits 64 and 128 are always set,
        /// and no protrusion sets 512; a null device gives 0.
        /// </summary>
        private uint GetLpData1(LoadPortBaseDevice lp)
        {
            uint ret = 0;
            if (lp != null)
                ret |= (uint)((lp.IsPlacement ? 1 : 0) |
                        (lp.IsPresent ? 0 : 2) |
                        64 |
                        128 |
                        (lp.IsWaferProtrude ? 0 : 512));
            return ret;
        }

        /// <summary>
        /// Each indicator that is On sets one bit, from 1 for presence up to 256 for operator
        /// access.
        /// </summary>
        private uint GetLpData2(LoadPortBaseDevice lp)
        {
            uint ret = 0;
            if (lp != null)
                ret |= (uint)((lp.IndicatiorPresence == Aitex.Sorter.Common.IndicatorState.On ? 1 : 0) |
                        (lp.IndicatiorPlacement == Aitex.Sorter.Common.IndicatorState.On ? 2 : 0) |
                        (lp.IndicatiorLoad == Aitex.Sorter.Common.IndicatorState.On ? 4 : 0) |
                        (lp.IndicatiorUnload == Aitex.Sorter.Common.IndicatorState.On ? 8 : 0) |
                        (lp.IndicatiorManualMode == Aitex.Sorter.Common.IndicatorState.On ? 16 : 0) |
                        (lp.IndicatorAlarm == Aitex.Sorter.Common.IndicatorState.On ? 32 : 0) |
                        (lp.IndicatiorClampUnclamp == Aitex.Sorter.Common.IndicatorState.On ? 64 : 0) |
                        (lp.IndicatiorDockUndock == Aitex.Sorter.Common.IndicatorState.On ? 128 : 0) |
                        (lp.IndicatiorOpAccess == Aitex.Sorter.Common.IndicatorState.On ? 256 : 0) |
                        0);
            return ret;
        }

        /// <summary>
        /// E84 inputs occupy bits 24 to 31; for example, valid and busy together give 0x21000000.
        /// </summary>
        private uint GetE84Data1(E84Passiver e84Lp)
        {
            uint ret = 0;
            if (e84Lp != null)
                ret |= (uint)((e84Lp.DiValid ? 0x01000000 : 0) | (e84Lp.DiCS0 ? 0x02000000 : 0) |
                        (e84Lp.DiCS1 ? 0x04000000 : 0) | (e84Lp.DiTrReq ? 0x10000000 : 0) |
                        (e84Lp.DiBusy ? 0x20000000 : 0) | (e84Lp.DiCompt ? 0x40000000 : 0) |
                        (e84Lp.DiCont ? 0x80000000 : 0));
            return ret;
        }

        /// <summary>
        /// E84 outputs also occupy the top byte, with 0x04000000, 0x10000000 and 0x20000000 never
        /// set.
        /// </summary>
        private uint GetE84Data2(E84Passiver e84Lp)
        {
            uint ret = 0;
            if (e84Lp != null)
                ret |= (uint)((e84Lp.DoLoadReq ? 0x01000000 : 0) | (e84Lp.DoUnloadReq ? 0x02000000 : 0) |
                        (e84Lp.DoReady ? 0x08000000 : 0) | (e84Lp.DoHOAvbl ? 0x40000000 : 0) |
                        (e84Lp.DoES ? 0x80000000 : 0));
            return ret;
        }

        /// <summary>
        /// Only the pressure switches, side door, online mode and grating sensor vary; the other
        /// listed bits are set in every result. Bit 0x40 is set when the side door is not closed.
        /// </summary>
        private uint GetSystemData1()
        {
            return (uint)(0 | (DeviceModel.SensorVACPressureSW.Value ? 0x0001 : 0) |
                    (DeviceModel.SensorIONCDAPressureSW.Value ? 0x0002 : 0) |
                    (DeviceModel.SensorCDAPressureSW.Value ? 0x0004 : 0) |
                    0x0010 | 0x0020 | // for xxxSensorN2Presure is always true
                    (DeviceModel.SensorEFEMSideDoorClosed.Value ? 0 : 0x0040) |
                    0x0080 |
                    0x0100 |
                    0x0200 | // Error Pressure
                    0x0400 |
                    0x0800 |
                    0x1000 |
                    (IsOnlineMode ? 0x2000 : 0) | // Host Mode
                    0x4000 | // NR2Flow1 <= WARNING
                    (DeviceModel.SensorGratingSensorIN1.Value ? 0x8000 : 0) | // Grating lamp
                    0);
        }

        /// <summary>
        /// Lights that are On set 0x01 to 0x10 and blinking lights set 0x20 to 0x200, in red,
        /// green, yellow, blue, white order; the buzzers add 0x400 and 0x800. A missing tower or
        /// light contributes nothing. Example: green on and red blinking give 0x22.
        /// </summary>
        private uint GetSystemData2()
        {
            uint ret = 0;

            //if tower is not exist then the machine also can work!
            if ((DeviceModel.SignalTower != null))
            {
                if (DeviceModel.SignalTower.Red != null)
                    ret |= (uint)((DeviceModel.SignalTower.Red.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0001 : 0);
                if (DeviceModel.SignalTower.Green != null)
                    ret |= (uint)((DeviceModel.SignalTower.Green.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0002 : 0);
                if (DeviceModel.SignalTower.Yellow != null)
                    ret |= (uint)((DeviceModel.SignalTower.Yellow.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0004 : 0);
                if (DeviceModel.SignalTower.Blue != null)
                    ret |= (uint)((DeviceModel.SignalTower.Blue.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0008 : 0);
                if (DeviceModel.SignalTower.White != null)
                    ret |= (uint)((DeviceModel.SignalTower.White.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0010 : 0);

                if (DeviceModel.SignalTower.Red != null)
                    ret |= (uint)((DeviceModel.SignalTower.Red.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.Blinking) ? 0x0020 : 0);
                if (DeviceModel.SignalTower.Green != null)
                    ret |= (uint)((DeviceModel.SignalTower.Green.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.Blinking) ? 0x0040 : 0);
                if (DeviceModel.SignalTower.Yellow != null)
                    ret |= (uint)((DeviceModel.SignalTower.Yellow.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.Blinking) ? 0x0080 : 0);
                if (DeviceModel.SignalTower.Blue != null)
                    ret |= (uint)((DeviceModel.SignalTower.Blue.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.Blinking) ? 0x0100 : 0);
                if (DeviceModel.SignalTower.White != null)
                    ret |= (uint)((DeviceModel.SignalTower.White.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.Blinking) ? 0x0200 : 0);
                if (DeviceModel.SignalTower.Buzzer1 != null)
                    ret |= (uint)((DeviceModel.SignalTower.Buzzer1.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0400 : 0);
                if (DeviceModel.SignalTower.Buzzer2 != null)
                    ret |= (uint)((DeviceModel.SignalTower.Buzzer2.StateSetPoint == MECF.Framework.Common.Device.Bases.TowerLightStatus.On) ? 0x0800 : 0);
            }


            return ret;
        }

        /// <summary>
        /// A closed LoadLockAtmDoorState sets 0x10 and a closed LoadLockVtmDoorState sets 0x20, so
        /// both closed give 0x30.
        /// </summary>
        private uint GetLlData1()
        {
            return (uint)(0 | (LoadLockDevice.LoadLockAtmDoorState == LoadLockDoorState.Closed ? 0x0010 : 0)
                   | (LoadLockDevice.LoadLockVtmDoorState == LoadLockDoorState.Closed ? 0x0020 : 0));
        }

        /// <summary>
        /// The second load lock word is always 0.
        /// </summary>
        private uint GetLlData2()
        {
            return 0;
        }

        /// <summary>
        /// Only the protocol names "P1" to "P4" qualify; "LP1" or "P5" are not treated as load
        /// ports here.
        /// </summary>
        private bool IsLoadPort(string device)
        {
            return (device == "P1"
                || device == "P2"
                || device == "P3"
                || device == "P4");
        }

        /// <summary>
        /// Accepts either "LPn" or "Pn" for 1 to 10 and returns the matching load port module name
        /// followed by "E84"; any other input leaves the result empty.
        /// </summary>
        public string GetE84LpName(string device)
        {
            string ret = string.Empty;
            switch (device)
            {
                case "LP1":
                case "P1":
                    ret = $"{ModuleName.Loadport1}E84";
                    break;
                case "LP10":
                case "P10":
                    ret = $"{ModuleName.Loadport10}E84";
                    break;
                case "LP2":
                case "P2":
                    ret = $"{ModuleName.Loadport2}E84";
                    break;
                case "LP3":
                case "P3":
                    ret = $"{ModuleName.Loadport3}E84";
                    break;
                case "LP4":
                case "P4":
                    ret = $"{ModuleName.Loadport4}E84";
                    break;
                case "LP5":
                case "P5":
                    ret = $"{ModuleName.Loadport5}E84";
                    break;
                case "LP6":
                case "P6":
                    ret = $"{ModuleName.Loadport6}E84";
                    break;
                case "LP7":
                case "P7":
                    ret = $"{ModuleName.Loadport7}E84";
                    break;
                case "LP8":
                case "P8":
                    ret = $"{ModuleName.Loadport8}E84";
                    break;
                case "LP9":
                case "P9":
                    ret = $"{ModuleName.Loadport9}E84";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Load ports become "P1" to "P10" and load locks "LLA" to "LLH"; every other module,
        /// including Robot and Aligner, becomes "SYS".
        /// </summary>
        private string ModuleName2ProtocolName(ModuleName module)
        {
            string ret = "SYS";
            switch (module)
            {
                case ModuleName.LP1:
                    ret = "P1";
                    break;
                case ModuleName.LP2:
                    ret = "P2";
                    break;
                case ModuleName.LP3:
                    ret = "P3";
                    break;
                case ModuleName.LP4:
                    ret = "P4";
                    break;
                case ModuleName.LP5:
                    ret = "P5";
                    break;
                case ModuleName.LP6:
                    ret = "P6";
                    break;
                case ModuleName.LP7:
                    ret = "P7";
                    break;
                case ModuleName.LP8:
                    ret = "P8";
                    break;
                case ModuleName.LP9:
                    ret = "P9";
                    break;
                case ModuleName.LP10:
                    ret = "P10";
                    break;
                case ModuleName.LoadLockA:
                    ret = "LLA";
                    break;
                case ModuleName.LoadLockB:
                    ret = "LLB";
                    break;
                case ModuleName.LoadLockC:
                    ret = "LLC";
                    break;
                case ModuleName.LoadLockD:
                    ret = "LLD";
                    break;
                case ModuleName.LoadLockE:
                    ret = "LLE";
                    break;
                case ModuleName.LoadLockF:
                    ret = "LLF";
                    break;
                case ModuleName.LoadLockG:
                    ret = "LLG";
                    break;
                case ModuleName.LoadLockH:
                    ret = "LLH";
                    break;
            }
            return ret;
        }
    }
}
