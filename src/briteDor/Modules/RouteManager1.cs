/*
 * Runs the top-level equipment state machine: it takes operator and host commands, starts the
 * matching transfer, mapping, pick, place, swap, align, cycle, speed or init routine, and passes
 * load-port commands on to per-port entities. Commands arrive through OP subscriptions, Invoke or
 * the CheckToPostMsg overloads, all of which post an MSG to the fsm. The transition table picks a
 * start handler, and a TIMER handler in the new state then polls the routine's Monitor until it
 * reports End, or posts ERROR on Failed or Timeout. Per-task results shared with callers live in
 * _taskState: InvokeMoveWafer writes them, fError marks them Failed and entering Idle clears them.
 * The constructor must create devices and routines before it builds the fsm and its table; DATA
 * getters publish wafer, device and installed-module status, and sensor handlers mirror safety
 * inputs onto output triggers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices;
using briteDor.Devices.PA;
using briteDor.FSM;
using briteDor.Modules.EFEMs;
using briteDor.Modules.EFEMs.Routine;
using briteDor.Modules.EFEMs.Tasks;
using briteDor.Modules.FLP;
using briteDor.Modules.LPs;
using briteDor.Modules.Robot;
using briteDor.tool;
using Common.DataCenter;
using Common.OP;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using EV = briteDor.tool.EV;

namespace briteDor.Modules
{
    public partial class RouteManager1 : Entity, IModuleEntity
    {
        /// <summary>
        /// Member names double as command keys, because SubscribeList builds each OP key from the
        /// EFEM module name, a dot and the member name. The fsm also stores these members as ints.
        /// Renaming a member therefore changes a published command name, and reordering members
        /// changes the numeric values that Invoke returns and CheckAcked expects.
        /// </summary>
        public enum MSG
        {
            MultiMoveWafer,
            MoveWafer,
            ReturnWafer,
            SetSpeed,
            HomeUnit,
            ReadID,
            WriteID,
            ReadAndLoad,
            LOAD,
            UNLOAD,
            Pause,
            Resume,
            Stop,
            StartCycle,
            Init,
            HOME,
            RESET,
            ABORT,
            ERROR,
            StartRecipe,
            StopRecipe,
            PauseRecipe,
            ResumeRecipe,
            SetAutoMode,
            SetManualMode,
            SetMaintenanceMode,
            MapWafer,
            Pick,
            Place,
            MPNTPick,
            MPNTPlace,
            RobotActionDone,
            LoadPortActionDone,
            ChangeCassette,
            Debug,
            Align,
            Swap,
            PICK_EFEM_WAFER,
            PLACE_EFEM_WAFER,
            HOME_ROBOT,
            GOTO_TARGET,
        }
        

        #region Routine

        /// <summary>
        /// Each routine instance is created once in RoutineInit and reused for every request. The
        /// start handlers overwrite Source, Station, Slot, Blade or TaskEnum before each Start, so
        /// a new start replaces the parameters of the previous run.
        /// </summary>
        WaferMappingRoutine _waferMapRoutine;
        LoadFoupRoutine _loadFoupRoutine;
        PickRoutine _pickRoutine;
        PickExtendRoutine _pickExtendRoutine;
        PlaceRoutine _placeRoutine;
        PlaceExtendRoutine _placeExtendRoutine;
        SwapRoutine _swapRoutine;

        AlignRoutine _alignRoutine;
        #endregion

        
        /// <summary>
        /// One transfer helper serves both MoveWafer and ReturnWafer, and both start handlers call
        /// Clear on it before starting. ABORT in Cycle calls Abort on the cycle object.
        /// </summary>
        private StaticTransfer _staticTransfer;
        private AutoCycle _cycle;

        /// <summary>
        /// These stay null until RoutineInit runs. The constructor calls RoutineInit before the fsm
        /// and its table exist, so fStartInit, fInit, fStartSetSpeed and fSetSpeed always find them
        /// set.
        /// </summary>
        InitRoutine initRoutine = null;
        SetSpeedRoutine setspeedRoutine = null;


        /// <summary>
        /// Keyed by the task name that InvokeMoveWafer receives, or by the literal MoveWafer key
        /// that fStartReturn removes. InvokeMoveWafer sets a value to Running or Failed, fError
        /// sets every value to Failed, and fIdle empties the whole map when the fsm enters Idle.
        /// </summary>
        private Dictionary<string , RState> _taskState = new Dictionary<string, RState>();
        /// <summary>
        /// A task with no entry reports End, so a name never recorded, or one wiped when the fsm
        /// entered Idle, reads as finished. For example, InvokeMoveWafer("T1", ...) sets T1 to
        /// Running; once the transfer completes and the fsm enters Idle, fIdle clears the map and
        /// GetTaskState("T1") returns End.
        /// </summary>
        public briteDor.FSM.RState GetTaskState(string task) => _taskState.ContainsKey(task) ? _taskState[task] : RState.End;


        #region 硬件

        /// <summary>
        /// These fields are static, so all instances share the ten port entities, and each
        /// constructor call replaces them in InitDevice.
        /// </summary>
        private static LoadPortEntity _lp1;
        private static LoadPortEntity _lp2;
        private static LoadPortEntity _lp3;
        private static LoadPortEntity _lp4;
        private static LoadPortEntity _lp5;
        private static LoadPortEntity _lp6;
        private static LoadPortEntity _lp7;
        private static LoadPortEntity _lp8;
        private static LoadPortEntity _lp9;
        private static LoadPortEntity _lp10;
        private FlipperEntity _flipper = null;
        private RobotBaseDevice _robot = null;
        /// <summary>
        /// Field initializers run before the constructor body, so this count is already loaded when
        /// InitDevice decides how many port entities to Initialize. PostToLP uses it as the upper
        /// bound for the port number. An absent setting reads as 0 through GetValueOrDefault.
        /// </summary>
        private readonly int LoadPortQuantity = Singleton<DeviceDefineManager>.Instance.GetValue<int>("LoadPortQuantity").GetValueOrDefault();

        /// <summary>
        /// Slot count read from the BufferSlot device setting in SetInstalledModules and published
        /// as Buffer.BufferNum.
        /// </summary>
        public int BufferNum { get; set; }

        /// <summary>
        /// SetInstalledModules fills the Is*Installed flags from device-definition values, and they
        /// are published as IsInstalled data. IsLP1Installed and IsLP2Installed also decide whether
        /// the load-port Status getters query the LP1 and LP2 devices.
        /// </summary>
        public bool IsLP1Installed { get; set; }

        public bool IsLP2Installed { get; set; }

        public bool IsLP3Installed { get; set; }

        public bool IsBuffer1Installed { get; set; }

        public bool IsBuffer2Installed { get; set; }

        public bool IsAligner1Installed { get; set; }

        public bool IsLL1Installed { get; set; }

        public bool IsLL2Installed { get; set; }

        public bool IsFlipper1Installed { get; set; }

        /// <summary>
        /// Set in InitDevice from the device named after ModuleName.Robot and passed to every
        /// LoadPortEntity. fChangeCassette calls Stop on it during Pick or Place.
        /// </summary>
        public RobotBaseDevice Robot;

        #endregion

        /// <summary>
        /// The array holds ports in fixed order LP1 to LP10, so port N sits at index N-1. PostToLP
        /// and GetLP both rely on that order.
        /// </summary>
        LoadPortEntity[] _loadportEntities;
        public string Name;

        public WaferInfo[] LP1WaferInfo
        {
            get
            {
                // Reads the WaferManager tracking for LoadPort1 on every access; nothing is cached
                // here.
                return Singleton<WaferManager>.Instance.GetWafers(ModuleName.LoadPort1);
            }
        }

        /// <summary>
        /// System is Initing
        /// </summary>
        public bool IsInit => this.fsm.State == (int)RtState.Init;

        /// <summary>
        /// System is Idle
        /// </summary>
        public bool IsIdle => this.fsm.State == (int)RtState.Idle;

        /// <summary>
        /// System is ERROR
        /// </summary>
        public bool IsError => this.fsm.State == (int)RtState.Error;

        /// <summary>
        /// System is Maintanence
        /// </summary>
        public bool IsMaintenanceMode => this.fsm.State == (int)RtState.MaintenanceMode;

        public bool IsFFUOk { get; set; }

        /// <summary>
        /// system is auto cycle
        /// </summary>
        public bool IsCycle => this.fsm.State == (int)RtState.Cycle;

 

        /// <summary>
        /// System is Initing
        /// </summary>
        public bool Initializing => this.fsm.State == (int)RtState.Initializing;


        /// <summary>
        /// System is not Idle/ Init/ Error/ AutoMaintenane
        /// </summary>
        public bool IsRunning => !IsIdle && !IsInit && !IsError && !IsMaintenanceMode;

        /// <summary>
        /// Unlike IsRunning, this is also true in MaintenanceMode. A system in MaintenanceMode
        /// therefore reports IsBusy true and IsRunning false.
        /// </summary>
        public bool IsBusy => !IsInit && !IsError && !IsIdle;

        /// <summary>
        /// Returns the numeric state value as text, not the RtState name. The System.Status getter
        /// casts to RtState when the name is needed.
        /// </summary>
        public string GetFsmState => this.fsm.State.ToString();

        public bool IsEMSStop { get; set; }

        public bool IsOnline { get; set; }

        public bool Check(int msg, out string reason, params object[] args)
        {
            reason = "";
            return true;

        }

        /// <summary>
        /// get Current EFEM model
        /// </summary>
        public string EFemNum
        {
            // Read from system configuration on every access. InitDevice switches on this value to
            // decide which sensor handlers to attach.
            get => SC.GetStringValue("System.EFEMNUM");
        }

        /// <summary>
        /// The order of these calls matters. Devices come first so Robot exists when the port
        /// entities are built. Routines come next because the fsm handlers poll them. The fsm must
        /// exist before BuildTransitionTable registers transitions on it. The subscriptions follow
        /// because their getters read fsm.State.
        /// </summary>
        public RouteManager1()
        {
            Name = "RT";
            InitDevice();
            RoutineInit();
            fsm = new StateMachine<RouteManager1>(Name, (int)RtState.Init, 50);
            BuildTransitionTable();
            SubscribeList();
            SetInstalledModules();

            // Running is also set true in CheckToPostMessage and fStartTransfer, and set false at
            // the start of InvokeMoveWafer.
            Running = true;
        }

        /// <summary>
        /// Every EFEM command handler posts the matching MSG and returns true, with no
        /// FindTransition check of the kind CheckToPostMsg makes. HOME, ERROR, ABORT, SetSpeed,
        /// ReturnWafer, Stop, RobotActionDone and Align are posted without the caller's arguments;
        /// the other commands forward args unchanged.
        /// </summary>
        public void SubscribeList()
        {
            // 系统级指令
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.HOME}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.HOME);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.ERROR}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.ERROR);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.ABORT}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.ABORT);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.LOAD}", (string cmd, object[] args) =>
            {
                // For LOAD, ReadAndLoad, UNLOAD, ReadID and WriteID, args[0] must be the port's
                // ModuleName, because the Idle handlers cast param[0] to ModuleName and hand it to
                // PostToLP.
                PostMsg(MSG.LOAD, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.ReadAndLoad}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.ReadAndLoad, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.UNLOAD}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.UNLOAD, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.ReadID}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.ReadID, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.WriteID}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.WriteID, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.SetSpeed}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.SetSpeed);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.MapWafer}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.MapWafer, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.ChangeCassette}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.ChangeCassette, args);
                return true;
            });
            // These args go straight to fStartTransfer and then to the transfer's Start. This path
            // skips checkMove, which only InvokeMoveWafer applies.
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.MoveWafer}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.MoveWafer, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.ReturnWafer}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.ReturnWafer);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.StartCycle}", (string cmd, object[] args) =>
            {
                // StartCycle expects three args: two values passed on as strings and a
                // pipe-separated module list, which fStartCycle parses.
                PostMsg(MSG.StartCycle, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.Stop}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.Stop);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.RobotActionDone}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.RobotActionDone);
                return true;
            });
            // Pick, Place and Swap args are the module name as a string, the slot as an int, and
            // the blade as a Hand or its name. MPNTPick and MPNTPlace add a MpntTaskEnum as the
            // fourth element, and each start handler rejects any other count.
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.Pick}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.Pick, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.Place}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.Place, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.Swap}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.Swap, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.MPNTPick}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.MPNTPick, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.MPNTPlace}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.MPNTPlace, args);
                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{MSG.Align}", (string cmd, object[] args) =>
            {
                PostMsg(MSG.Align);
                return true;
            });
            #region Debug
            // Debug helper with args module, int and WaferSize. For LP1 and LP2 the int is a wafer
            // count that fills slots 0 to count-1, so 25 creates slots 0 through 24. For any other
            // module the int is the single slot to fill.
            OP.Subscribe("CreateWafer", (string cmd, object[] args) =>
            {
                Trace.WriteLine("开始创建Wafer");
                var mod = (ModuleName)args[0];
                var slot = (int)args[1];
                var type = (WaferSize)args[2];
                if (mod == ModuleName.LP1 || mod == ModuleName.LP2)
                {
                    for (int i = 0; i < slot; i++)
                    {
                        Singleton<WaferManager>.Instance.CreateWafer(mod, i, WaferStatus.Normal, type);
                    }
                }
                else
                {
                    Trace.WriteLine($"{mod}");
                    Singleton<WaferManager>.Instance.CreateWafer(mod, slot, WaferStatus.Normal, type);
                }
                
                return true;
            });
            // Creates one tracked wafer at the given module and slot. Only the WaferManager record
            // changes; no device is commanded.
            OP.Subscribe("CreateLPSingleWafer", (string cmd, object[] args) =>
            {
                Trace.WriteLine("开始创建LP的单片Wafer");
                var mod = (ModuleName)args[0];
                var slot = (int)args[1];
                var type = (WaferSize)args[2];
                Singleton<WaferManager>.Instance.CreateWafer(mod, slot, WaferStatus.Normal, type);
                return true;
            });
            OP.Subscribe("CreatebufferSingleWafer", (string cmd, object[] args) =>
            {
                Trace.WriteLine("开始创建buffer的单片Wafer");
                var mod = (ModuleName)args[0];
                var slot = (int)args[1];
                var type = (WaferSize)args[2];
                Singleton<WaferManager>.Instance.CreateWafer(mod, slot, WaferStatus.Normal, type);
                return true;
            });
            OP.Subscribe("DeleteWafer", (string cmd, object[] args) =>
            {
                // Removes the tracked Normal wafer at module args[0] and slot args[1] from
                // WaferManager.
                Trace.WriteLine("开始删除Wafer");
                var mod = (ModuleName)args[0];
                var slot = (int)args[1];
                var type = (WaferSize)args[2];
                Singleton<WaferManager>.Instance.DeleteWafer(mod, slot, (int)WaferStatus.Normal);
                return true;
            });
            OP.Subscribe("MoveWafer", (string cmd, object[] args) =>
            {
                // Moves only the tracking record. Module names arrive as text and slots are
                // converted from their text form to Int16, so a string "3" and a boxed 3 both give
                // slot 3.
                var srcMod = MECF.Framework.Common.Equipment.ModuleHelper.Converter(args[0].ToString());
                var srcSlot = Convert.ToInt16(args[1].ToString());
                var destMod = MECF.Framework.Common.Equipment.ModuleHelper.Converter(args[2].ToString());
                var destSlot = Convert.ToInt16(args[3].ToString());
                Singleton<WaferManager>.Instance.WaferMoved(srcMod, srcSlot, destMod, destSlot,true);
                return true;
            });
            OP.Subscribe("ClearLogList", (string cmd, object[] args) => {
                return LogObject.ClearLogList();
            });

            #endregion
            // Runs once during construction and removes any tracked wafer at LL1 slot 0 before
            // that module's WaferInfos getter is registered.
            Singleton<WaferManager>.Instance.DeleteWafer(ModuleName.LL1, 0, (int)WaferStatus.Normal);
            // Each getter runs when the data is read, so it reports the current tracking. The
            // Aligner_B and both cooling-buffer keys publish a has-wafer flag for slot 0 instead
            // of a wafer array.
            DATA.Subscribe($"{ModuleName.LoadPort1}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.LoadPort1));
            DATA.Subscribe($"{ModuleName.LoadPort2}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.LoadPort2));
            DATA.Subscribe($"{ModuleName.LL1}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.LL1));
            DATA.Subscribe($"{ModuleName.LL2}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.LL2));
            DATA.Subscribe($"{ModuleName.Buffer}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.Buffer));
            DATA.Subscribe($"{ModuleName.Aligner_A}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.Aligner_A));
            DATA.Subscribe($"{ModuleName.Aligner_B}.WaferInfos", () => Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner_B, 0));
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.WaferInfos", () => Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.CoolingBuffer_PMA, 0));
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.WaferInfos", () => Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.CoolingBuffer_PMB, 0));
            DATA.Subscribe(string.Format("{0}.WaferInfos", ModuleName.Flipper1), () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.Flipper1));
            DATA.Subscribe($"All.WaferInfos", () => Singleton<WaferManager>.Instance.AllLocationWafers);
            // The blade flags come from CheckSensorNoWafer, negated so that true means a wafer is
            // present. Outside simulator mode they follow the robot's presence sensors, not the
            // tracking table.
            DATA.Subscribe($"{ModuleName.Robot}.{Hand.Blade1}.WaferInfos", () =>
                 !CheckSensorNoWafer(ModuleName.Robot,0));
            DATA.Subscribe($"{ModuleName.Robot}.{Hand.Blade2}.WaferInfos", () =>
                 !CheckSensorNoWafer(ModuleName.Robot,1));
            DATA.Subscribe($"{ModuleName.Robot}.WaferInfos", () => Singleton<WaferManager>.Instance.GetWafers(ModuleName.Robot));
            // These devices are looked up once here and captured by the getters below. The
            // null-conditional calls publish null when a device is not configured.
            var coolingBuffer1 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer1");
            var coolingBuffer2 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer2");
            var aligner1 = DEVICE.GetDevice<PreAligner>("Aligner1");
            var aligner2 = DEVICE.GetDevice<PreAligner>("Aligner2");

            #region Status
            // A port's device is queried only when the port is flagged installed; otherwise an
            // empty string is published.
            DATA.Subscribe($"{ModuleName.LoadPort1}.Status", () => IsLP1Installed ? (DEVICE.GetDevice<LoadPortBaseDevice>("LP1").CurrentState.ToString()) : "");
            DATA.Subscribe($"{ModuleName.LoadPort2}.Status", () => IsLP2Installed ? (DEVICE.GetDevice<LoadPortBaseDevice>("LP2").CurrentState.ToString()) : "");
            DATA.Subscribe($"{ModuleName.Aligner_A}.Status", () => aligner1?.Status.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_B}.Status", () => aligner2?.Status.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.Status", () => coolingBuffer1?.FeedbackLift.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.Status", () => coolingBuffer2?.FeedbackLift.ToString());
            DATA.Subscribe($"{ModuleName.Robot}.Status", () => DEVICE.GetDevice<RobotBaseDevice>("Robot").RobotState.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.SetPoint4Inch", () => coolingBuffer1?.SetPoint4Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.SetPoint3Inch", () => coolingBuffer1?.SetPoint3Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.Feedback4Inch", () => coolingBuffer1?.Feedback4Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.Feedback3Inch", () => coolingBuffer1?.Feedback3Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMA}.SetPointLift ", () => coolingBuffer1?.SetPointLift.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.SetPoint4Inch", () => coolingBuffer2?.SetPoint4Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.SetPoint3Inch", () => coolingBuffer2?.SetPoint3Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.Feedback4Inch", () => coolingBuffer2?.Feedback4Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.Feedback3Inch", () => coolingBuffer2?.Feedback3Inch.ToString());
            DATA.Subscribe($"{ModuleName.CoolingBuffer_PMB}.SetPointLift ", () => coolingBuffer2?.SetPointLift.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_A}.SetPoint4Inch", () => aligner1?.SetPoint4Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_A}.SetPoint3Inch", () => aligner1?.SetPoint3Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_A}.Feedback4Inch", () => aligner1?.Feedback4Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_A}.Feedback3Inch", () => aligner1?.Feedback3Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_A}.SetPointLift ", () => aligner1?.SetPointLift.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_B}.SetPoint4Inch", () => aligner2?.SetPoint4Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_B}.SetPoint3Inch", () => aligner2?.SetPoint3Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_B}.Feedback4Inch", () => aligner2?.Feedback4Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_B}.Feedback3Inch", () => aligner2?.Feedback3Inch.ToString());
            DATA.Subscribe($"{ModuleName.Aligner_B}.SetPointLift ", () => aligner2?.SetPointLift.ToString());
            // Converts the raw int state to its RtState name. The IsAlarm, IsIdle, IsRunning and
            // IsMaintenanceMode values come from the properties above.
            DATA.Subscribe($"{ModuleName.System}.Status", () => ((RtState)fsm.State).ToString());
            DATA.Subscribe($"{ModuleName.System}.IsAlarm", () => IsError);
            DATA.Subscribe($"{ModuleName.System}.IsIdle", () => IsIdle);
            DATA.Subscribe($"{ModuleName.System}.IsRunning", () => IsRunning);
            DATA.Subscribe($"{ModuleName.System}.IsMaintenanceMode", () => IsMaintenanceMode);
            // These getters read flags that SetInstalledModules fills after this method returns.
            // That works because each getter is evaluated only when the data is read.
            DATA.Subscribe($"{ModuleName.LoadPort1}.IsInstalled", () => IsLP1Installed);
            DATA.Subscribe($"{ModuleName.LoadPort2}.IsInstalled", () => IsLP2Installed);
            DATA.Subscribe($"{ModuleName.LL_PMA}.IsInstalled", () => IsBuffer1Installed);
            DATA.Subscribe($"{ModuleName.LL_PMB}.IsInstalled", () => IsBuffer2Installed);
            DATA.Subscribe($"{ModuleName.Aligner_A}.IsInstalled", () => IsAligner1Installed);
            DATA.Subscribe($"{ModuleName.LL1}.IsInstalled", () => IsLL1Installed);
            DATA.Subscribe($"{ModuleName.LL2}.IsInstalled", () => IsLL2Installed);
            DATA.Subscribe($"{ModuleName.Flipper1}.IsInstalled", () => IsFlipper1Installed);
            DATA.Subscribe($"{ModuleName.Buffer}.BufferNum", () => BufferNum);
            #endregion
        }

        /// <summary>
        /// Maps the load-lock, buffer and load-port counts onto pairs of installed flags: 0 clears
        /// both, 1 sets only the first, and 2 sets both. A count such as 3 matches no case and
        /// leaves the flags unchanged, which is false on first construction. An absent setting
        /// reads as 0.
        /// </summary>
        private void SetInstalledModules()
        {
            var loadLockQuantity = Singleton<DeviceDefineManager>.Instance.GetValue<int>("LoadLockQuantity").GetValueOrDefault();
            switch (loadLockQuantity)
            {
                case 0:
                    IsLL1Installed = false;
                    IsLL2Installed = false;
                    break;
                case 1: IsLL1Installed = true;
                    IsLL2Installed = false;
                    break;
                case 2:
                    IsLL1Installed = true;
                    IsLL2Installed = true;
                    break;
            }

            var bufferQuantity = Singleton<DeviceDefineManager>.Instance.GetValue<int>("BufferQuantity").GetValueOrDefault();
            switch (bufferQuantity)
            {
                case 0:
                    IsBuffer1Installed = false;
                    IsBuffer2Installed = false;
                    break;
                case 1:
                    IsBuffer1Installed = true;
                    IsBuffer2Installed = false;
                    break;
                case 2:
                    IsBuffer1Installed = true;
                    IsBuffer2Installed = true;
                    break;
            }

            var loadPortQuantity = Singleton<DeviceDefineManager>.Instance.GetValue<int>("LoadPortQuantity").GetValueOrDefault();
            switch (loadPortQuantity)
            {
                case 0:
                    IsLP1Installed = false;
                    IsLP2Installed = false;
                    break;
                case 1:
                    IsLP1Installed = true;
                    IsLP2Installed = false;
                    break;

                case 2:
                    IsLP1Installed = true;
                    IsLP2Installed = true;
                    break;
            }

            // An absent boolean setting reads as false, so the aligner and flipper then count as
            // not installed.
            IsAligner1Installed = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("AlignerInstalled").GetValueOrDefault();

            IsFlipper1Installed = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("FlipperInstalled").GetValueOrDefault();
            BufferNum = Singleton<DeviceDefineManager>.Instance.GetValue<int>("BufferSlot").GetValueOrDefault();

        }

        /// <summary>
        /// Returns true when the slot is empty. In hardware mode, Robot slot 0 reads the Blade1
        /// presence sensor and any other Robot slot reads Blade2. In simulator mode, or for any
        /// module other than Robot, the answer comes from WaferManager tracking.
        /// </summary>
        private bool CheckSensorNoWafer(ModuleName chamber, int slot)
        {
            var robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            if (!SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                if (chamber==ModuleName.Robot)
                {
                    if (slot == 0)
                            return !robot.IsWaferPresenceOnBlade1;
                        return !robot.IsWaferPresenceOnBlade2;
                }
            }
            return Singleton<WaferManager>.Instance.CheckNoWafer(chamber, slot);
        }

        /// <summary>
        /// Returns the flipper entity that InitDevice created and initialized.
        /// </summary>
        public FlipperEntity GetFlipper() => _flipper;

        #region 接口
        public RouteManager1 GetRT()
        {
            return this;
        }

        /// <summary>
        /// Each entry lists the from-state, message, handler and target state. The
        /// AnyStateTransition entries apply from every state: RESET targets Idle, ERROR targets
        /// Error and SetMaintenanceMode targets MaintenanceMode. Each long action pairs an Idle
        /// start handler with a TIMER handler in its own state; the TIMER handler polls the routine
        /// and targets Idle.
        /// </summary>
        public void BuildTransitionTable()
        {
            AnyStateTransition<RtState, MSG>(MSG.RESET, fStartReset, RtState.Idle);
            AnyStateTransition<RtState, MSG>(MSG.ERROR, fError, RtState.Error);
            AnyStateTransition<RtState, MSG>(MSG.SetMaintenanceMode, fSetMaintenanceMode, RtState.MaintenanceMode);

            Transition<RtState, MSG>(RtState.MaintenanceMode, MSG.SetManualMode, null, RtState.Idle);

            // HOME is accepted from Init, Idle and Error. While Initializing, ABORT goes to Init
            // with no handler, so nothing here calls into the init routine on abort.
            Transition(RtState.Init, MSG.HOME, fStartInit, RtState.Initializing);
            Transition(RtState.Idle, MSG.HOME, fStartInit, RtState.Initializing);
            Transition(RtState.Error, MSG.HOME, fStartInit, RtState.Initializing);
            Transition(RtState.Initializing, FSM_MSG.TIMER, fInit, RtState.Idle);
            Transition(RtState.Initializing, MSG.ERROR, fError, RtState.Error);
            Transition(RtState.Initializing, MSG.ABORT, null, RtState.Init);
            
            // Entering Idle runs fIdle, which empties _taskState, so every return to Idle wipes
            // the recorded task results.
            EnterExitTransition(RtState.Idle, fIdle, FSM_MSG.NONE, null);
            Transition(RtState.Idle, MSG.SetAutoMode, fSetAutoMode, RtState.Idle);
            Transition(RtState.Idle, MSG.SetManualMode, fSetManualMode, RtState.Idle);


            // These load-port commands keep the fsm in Idle. Their handlers only forward the
            // message to the port entity and return.
            Transition(RtState.Idle, MSG.LOAD, fLPLoad, RtState.Idle);
            Transition(RtState.Idle, MSG.ReadAndLoad, fReadAndLoad, RtState.Idle);
            Transition(RtState.Idle, MSG.UNLOAD, fLPUnLoad, RtState.Idle);
            Transition(RtState.Idle, MSG.ReadID, fReadID, RtState.Idle);
            Transition(RtState.Idle, MSG.WriteID, fWriteID, RtState.Idle);
            Transition(RtState.Idle, MSG.SetSpeed, fStartSetSpeed, RtState.SetSpeed);
            Transition(RtState.SetSpeed, FSM_MSG.TIMER, fSetSpeed, RtState.Idle);
            // MapWafer and MoveWafer are also accepted from Init, before any HOME has run.
            Transition(RtState.Init, MSG.MapWafer, fStartMapWafer, RtState.MapWafer);
            Transition(RtState.Idle, MSG.MapWafer, fStartMapWafer, RtState.MapWafer);
            Transition(RtState.MapWafer, FSM_MSG.TIMER,fMapWafer,RtState.Idle);
            // ChangeCassette in an active state runs fChangeCassette with Error as the target.
            // fChangeCassette decides per state whether the changed cassette concerns the running
            // action.
            Transition(RtState.MapWafer, MSG.ChangeCassette, fChangeCassette, RtState.Error);
            Transition(RtState.Idle, MSG.MoveWafer, fStartTransfer, RtState.Transfer);
            Transition(RtState.Init, MSG.MoveWafer, fStartTransfer, RtState.Transfer);

            Transition(RtState.Idle, MSG.ReturnWafer, fStartReturn, RtState.Transfer);
            Transition(RtState.Transfer, FSM_MSG.TIMER, fTransfer, RtState.Idle);
            
            Transition(RtState.Transfer, MSG.ABORT, fAbortTransfer, RtState.Idle);
            Transition(RtState.Transfer, MSG.ChangeCassette, fChangeCassette, RtState.Error);

            // Cycle has enter and exit hooks. Stop runs fCycleStop and stays in Cycle, and
            // RobotActionDone reruns the fCycle poll with Cycle as the target.
            Transition(RtState.Idle, MSG.StartCycle, fStartCycle, RtState.Cycle);
            EnterExitTransition(RtState.Cycle, fEnterCycle, FSM_MSG.NONE, fExitCycle);
            Transition(RtState.Cycle, FSM_MSG.TIMER, fCycle, RtState.Idle);
            Transition(RtState.Cycle, MSG.Stop, fCycleStop, RtState.Cycle);
            Transition(RtState.Cycle, MSG.ABORT, fAbortCycle, RtState.Idle);
            Transition(RtState.Cycle, MSG.ChangeCassette, fChangeCassette, RtState.Error);
            Transition(RtState.Cycle, MSG.RobotActionDone, fCycle, RtState.Cycle);

            //Pick Place

            Transition(RtState.Idle, MSG.Pick, fStartPick, RtState.Pick);
            Transition(RtState.Pick, FSM_MSG.TIMER, fPick, RtState.Idle);
            Transition(RtState.Pick, MSG.ABORT, fAbort, RtState.Idle);
            Transition(RtState.Pick, MSG.ChangeCassette, fChangeCassette, RtState.Error);

            Transition(RtState.Idle, MSG.Place, fStartPlace, RtState.Place);
            Transition(RtState.Place, FSM_MSG.TIMER, fPlace, RtState.Idle);
            Transition(RtState.Place, MSG.ABORT, fAbort, RtState.Idle);
            Transition(RtState.Place, MSG.ChangeCassette, fChangeCassette, RtState.Error);
            // swap
            Transition(RtState.Idle, MSG.Swap, fStartSwap, RtState.Swap);
            Transition(RtState.Swap, FSM_MSG.TIMER, fSwap, RtState.Idle);
            Transition(RtState.Swap, MSG.ABORT, fAbort, RtState.Idle);
            Transition(RtState.Swap, MSG.ChangeCassette, fChangeCassette, RtState.Error);

            //MPNT
            Transition(RtState.Idle, MSG.MPNTPick, fStartMPNTPick, RtState.MPNTPick);
            Transition(RtState.MPNTPick, FSM_MSG.TIMER, fMPNTPick, RtState.Idle);
            Transition(RtState.MPNTPick, MSG.ABORT, fAbort, RtState.Idle);


            Transition(RtState.Idle, MSG.MPNTPlace, fStartMPNTPlace, RtState.MPNTPlace);
            Transition(RtState.MPNTPlace, FSM_MSG.TIMER, fMPNTPlace, RtState.Idle);
            Transition(RtState.MPNTPlace, MSG.ABORT, fAbort, RtState.Idle);


            // aligner
            Transition(RtState.Idle, MSG.Align, fStartAlign, RtState.Align);
            Transition(RtState.Align, FSM_MSG.TIMER, fAlign, RtState.Idle);
            Transition(RtState.Align, MSG.ABORT, fAbort, RtState.Idle);
        }
        /// <summary>
        /// Looks up a transition for the current state before posting. If none exists it logs and
        /// returns false; otherwise it sets Running and posts straight to fsm with the args array
        /// as given.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                LogObject.Info(ModuleName.System.ToString(),
                    $"System is in {(RtState)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }

            Running = true;
            fsm.PostMsg(msg, args);
            return true;
        }

        #region fsm

        private bool fdebug(object[] param)
        {
            return true;
        }
        /// <summary>
        /// Accepts the mode change with no further work. SetManualMode from Idle stays in Idle, and
        /// from MaintenanceMode it targets Idle.
        /// </summary>
        private bool fSetManualMode(object[] param)
        {
            return true;
        }

        private bool fSetMaintenanceMode(object[] param)
        {
            return true;
        }

        private bool fExitCycle(object[] param)
        {
            return true;
        }

        private bool fEnterCycle(object[] param)
        {
            return true;
        }


        /// <summary>
        /// Asks the cycle to abort; ABORT from Cycle targets Idle.
        /// </summary>
        private bool fAbortCycle(object[] param)
        {
            _cycle.Abort();
            return true;
        }

        /// <summary>
        /// Polled on TIMER and on RobotActionDone while in Cycle. Failed or Timeout logs, posts
        /// ERROR and returns false. End returns true, and any other result, such as Running,
        /// returns false. An exception thrown by Monitor is also turned into an ERROR post instead
        /// of propagating.
        /// </summary>
        private bool fCycle(object[] param)
        {
            try
            {
                var state = this._cycle.Monitor();
                if (state == RState.Failed || state == RState.Timeout)
                {
                    LogObject.Error("Cycle", "失败");
                    PostMsg(MSG.ERROR);
                    return false;
                }

                if (state == RState.End)
                {

                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("抛出错误：" + e);
                PostMsg(MSG.ERROR);
                return false;
            }
            
            return false;
        }

        private bool fStartCycle(object[] param)
        {
            // param[0] and param[1] are passed on as strings, and param[2] is a pipe-separated
            // module list whose empty pieces are skipped, so "A||B|" yields the converted A and B.
            // An empty array returns false. With one or two elements, reading param[2] throws
            // IndexOutOfRangeException. Start must report Running for this handler to return true.
            if (param.Length != 0)
            {
                var moduleNames = param[2].ToString().Split('|');
                LogObject.Info("Cycle", $"经过module：{moduleNames}");
                List<ModuleName> mods = new List<ModuleName>();
                moduleNames.ToList().ForEach(mod =>
                {
                    if (!string.IsNullOrEmpty(mod))
                    {
                        LogObject.Info("Cycle", "经过module：" + mod);
                        mods.Add(mod.Converter());
                    }
                });


                var state = this._cycle.Start(new object[] { param[0].ToString(), param[1].ToString(), mods });

                if (state == RState.Running)
                {
                    return true;
                }
            }
            return false;
        }

        private bool fExitTransfer(params object[] param)
        {
            _staticTransfer.Clear();
            
            _taskState.Remove("MoveWafer");
            return true;
        }

        private bool fAbortTransfer(object[] param)
        {
            LogObject.Info(Name,"transfer中断");
            return true;
        }

        /// <summary>
        /// Clears the transfer state and the MoveWafer task entry before asking the transfer to
        /// return wafers. If Return reports false, the handler logs an error and returns false.
        /// </summary>
        private bool fStartReturn(params object[] param)
        {
            _staticTransfer.Clear();
            _taskState.Remove("MoveWafer");
            if (_staticTransfer.Return(param))
            {
                LogObject.Info(Name, "Return开始");
                return true;
            }
            LogObject.Error(Name, "Return无法开始");
            return false;

        }
        /// <summary>
        /// Polled on TIMER in Transfer, with Idle as the target. It returns true once Monitor
        /// reports completion. Unlike the routine monitors, it never posts ERROR itself.
        /// </summary>
        private bool fTransfer(object[] param)
        {
            if (_staticTransfer.Monitor(param))
            {
                LogObject.Info(Name,"Monitor执行完毕");
                return true;
            }

            return false;
        }
        private bool fStartTransfer(object[] param)
        {
            // Clear runs before every Start. The args are the ones posted by InvokeMoveWafer or by
            // the EFEM MoveWafer command.
            _staticTransfer.Clear();
            Running = true;
            if (_staticTransfer.Start(param))
            {
                LogObject.Info(Name, "transfer开始");
                return true;
            }
            LogObject.Error(Name, "transfer无法开始");
            return false;
        }

        private bool fChangeCassette(params object[] param)
        {
            // param[0] is the changed cassette or module name as text. In Transfer and Cycle any
            // change returns true. In MapWafer it returns true only if the name matches the
            // mapping source. In Pick or Place, a match with the pick source or place station
            // stops the robot and returns true; any other name falls through to false. For
            // example, in Pick with Source LP1, a change on LP2 returns false.
            var cassette = param[0].ToString();
            switch (fsm.State)
            {
                case (int)RtState.Transfer:
                    return true;
                case (int)RtState.Cycle:
                    return true;
                case (int)RtState.MapWafer:
                    return cassette == _waferMapRoutine.Source.ToString();
                   
                case (int)RtState.Pick:
                    if (cassette == _pickRoutine.Source.ToString())
                    {
                        Robot.Stop();
                        return true;
                    }
                    break;
                case (int)RtState.Place:
                    if (cassette == _placeRoutine.Station.ToString())
                    {
                        Robot.Stop();
                        return true;
                    }
                    break;
            }

            return false;
        }

        private bool fStartAlign(object[] param)
        {
            // Starts the align routine with whatever args were posted; the EFEM Align command
            // posts none.
            var state = _alignRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name,"开始 Align");
                return true;
            }
            LogObject.Error(Name,"无法开始 Align");
            return false;
        }

        private bool fAlign(object[] param)
        {
            // Polls the align routine in the Align state. Failed or Timeout logs, posts ERROR and
            // returns false. Only End returns true, and any other result returns false until a
            // later TIMER poll.
            var state = _alignRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "Align 执行失败 置错误");
                    PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
        }

        private bool fMPNTPlace(object[] param)
        {
            // Polls the extend-place routine in the MPNTPlace state, with the same result rules as
            // fAlign.
            var state = _placeExtendRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "MPNTPlace 执行失败 置错误");
                PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
        }

        private bool fStartMPNTPlace(object[] param)
        {
            // Needs exactly four args: the station name as a string, the slot as a boxed int, the
            // blade as an actual Hand value and a MpntTaskEnum. These direct casts throw
            // InvalidCastException if, for example, the slot arrives as text or the blade as its
            // name. The whole param array is also passed to Start.
            if (param.Length != 4)
            {
                LogObject.Error(Name, "参数数量不符要求 MPNTPick无法执行");
                return false;
            }
            _placeExtendRoutine.Station = ((string)param[0]).Converter();
            _placeExtendRoutine.Slot = (int)param[1];
            _placeExtendRoutine.Blade = (Hand)param[2];
            _placeExtendRoutine.TaskEnum = (MpntTaskEnum)param[3];
            var state = _placeExtendRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始 MPNTPlace");
                return true;
            }
            LogObject.Error(Name, "无法开始 MPNTPlace");
            return false;
        }
        private bool fMPNTPick(object[] param)
        {
            // Polls the extend-pick routine in the MPNTPick state. Failed or Timeout posts ERROR,
            // and only End returns true.
            var state = _pickExtendRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "MPNTPick 执行失败 置错误");
                    PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
        }

        private bool fStartMPNTPick(object[] param)
        {
            // Uses the same four-argument layout as fStartMPNTPlace, but fills Source instead of
            // Station on the extend-pick routine.
            if (param.Length != 4)
            {
                LogObject.Error(Name, "参数数量不符要求 MPNTPick无法执行");
                return false;
            }
            _pickExtendRoutine.Source = ((string)param[0]).Converter();
            _pickExtendRoutine.Slot = (int)param[1];
            _pickExtendRoutine.Blade = (Hand)( param[2]);
            _pickExtendRoutine.TaskEnum = (MpntTaskEnum)param[3];
            var state = _pickExtendRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始 MPNTPick");
                return true;
            }
            LogObject.Error(Name, "无法开始 MPNTPick");
            return false;
        }

        private bool fPlace(object[] param)
        {
            // Polls the place routine in the Place state. Failed or Timeout posts ERROR, and only
            // End returns true.
            var state = _placeRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "place 执行失败 置错误");
                PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
        }

        private bool fStartPlace(object[] param)
        {
            // Needs exactly three args. The blade goes through Enum.Parse on its text, so either a
            // Hand value or a name such as Blade1 is accepted, while param[0] must be a string and
            // the slot a boxed int. Station set here is what fChangeCassette compares during
            // Place.
            if (param.Length != 3)
            {
                LogObject.Error(Name, "参数数量不符要求 Place无法执行");
                return false;
            }
            _placeRoutine.Station = ((string)param[0]).Converter();
            _placeRoutine.Slot = (int)param[1];
            _placeRoutine.Blade = ((Hand)Enum.Parse(typeof(Hand), param[2].ToString()));
            var state = _placeRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始 Place");
                return true;
            }
            LogObject.Error(Name, "无法开始 Place");
            return false;
        }

        private bool fPick(object[] param)
        {
            // Polls the pick routine in the Pick state. Failed or Timeout posts ERROR, and only
            // End returns true.
            var state = _pickRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "pick 执行失败 置错误");
                PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
           
        }

        private bool fStartPick(object[] param)
        {
            // Uses the same layout as Place: source name string, int slot, and blade as a Hand or
            // its name. The Source set here is what fChangeCassette compares during Pick.
            if (param.Length != 3)
            {
                LogObject.Error(Name, "参数数量不符要求 Pick无法执行");
                return false;
            }
            _pickRoutine.Source = ((string)param[0]).Converter();
            _pickRoutine.Slot = (int)param[1];
            _pickRoutine.Blade = (Hand)Enum.Parse(typeof(Hand), param[2].ToString());
            var state = _pickRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始 Pick");
                return true;
            }
            LogObject.Error(Name, "无法开始 Pick");
            return false;
        }

        private bool fSwap(object[] param)
        {
            // Polls the swap routine in the Swap state. Failed or Timeout posts ERROR, and only
            // End returns true.
            var state = _swapRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "swap 执行失败 置错误");
                PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;

        }

        private bool fStartSwap(object[] param)
        {
            // Takes the source module, the slot and the blade used to place, parsed the same way
            // as Pick. param[2] fills PlaceBlade.
            if (param.Length != 3)
            {
                LogObject.Error(Name, "参数数量不符要求 Swap无法执行");
                return false;
            }
            _swapRoutine.Source = ((string)param[0]).Converter();
            _swapRoutine.Slot = ((int)param[1]);
            _swapRoutine.PlaceBlade = ((Hand)Enum.Parse(typeof(Hand), param[2].ToString()));
            var state = _swapRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始 Swap");
                return true;
            }
            LogObject.Error(Name, "无法开始 Swap");
            return false;
        }

        private bool fMapWafer(params object[] param)
        {
            // Polls wafer mapping in the MapWafer state. Failed or Timeout posts ERROR, and only
            // End returns true to move to Idle.
            var state = _waferMapRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "Wafer Map 执行失败 置错误");
                PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
        }
        
        private bool fStartMapWafer(object[] param)
        {
            // The args pass straight to the mapping routine. Its Source is what fChangeCassette
            // compares while in MapWafer.
            var state = _waferMapRoutine.Start(param);

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始 Wafer Map");
                return true;
            }
            LogObject.Error(Name, "无法开始 Wafer Map");
            return false;
        }
        

        private bool fSetSpeed(params object[] param)
        {
            // Polled on TIMER in SetSpeed, with the same Failed, Timeout and End rules as the
            // other routine monitors.
            var state = setspeedRoutine.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                LogObject.Error(Name, "set speed 执行失败 置错误");
                PostMsg(MSG.ERROR);
                return false;
            }
            return state == RState.End;
        }

        private bool fStartSetSpeed(params object[] param)
        {
            // Starts the speed routine without arguments. TIMER in SetSpeed then polls it through
            // fSetSpeed.
            var state = setspeedRoutine.Start();

            if (state == RState.Running)
            {
                LogObject.Info(Name, "开始进入 set speed ");
                return true;
            }
            LogObject.Error(Name, "无法开始 set speed");
            return false;
        }

        private bool fWriteID(object[] param)
        {
            // param[0] is the port ModuleName and param[1] the data forwarded with WriteRFID. The
            // handler returns true even when PostToLP skips a port above LoadPortQuantity.
            LogObject.Info(Name, "LP WriteRFID 开始");
            PostToLP((ModuleName)param[0], LoadPortEntity.MSG.WriteRFID, param[1]);
            return true;
        }

        private bool fReadAndLoad(object[] param)
        {
            LogObject.Info(Name, "LP ReadAndLoad 开始");
            PostToLP((ModuleName)param[0], LoadPortEntity.MSG.ReadAndLoad);
            return true;
        }

        private bool fReadID(object[] param)
        {
            LogObject.Info(Name, "LP fReadID 开始");
            PostToLP((ModuleName)param[0], LoadPortEntity.MSG.ReadRFID);
            return true;
        }

        private bool fLPUnLoad(object[] param)
        {
            LogObject.Info(Name, "LP unLoad 开始");
            PostToLP((ModuleName)param[0], LoadPortEntity.MSG.Unload);
            return true;
        }

        private bool fLPLoad(object[] param)
        {
            LogObject.Info(Name, "LP Load 开始");
            // Forwards Load to the port named in param[0]; the fsm stays in Idle while the port
            // entity handles it.
            PostToLP((ModuleName)param[0], LoadPortEntity.MSG.Load);
            return true;
        }

        private bool fIdle(params object[] param)
        {
            // Entry hook of Idle. Clearing the map here is why GetTaskState reports End for every
            // task once the system is back in Idle, including tasks that fError marked Failed
            // before a RESET.
            LogObject.Info(Name, "置为Idle 清空所有task");
            _taskState.Clear();
            return true;
        }

        #region fsm

        private bool fStartReset(object[] objs)
        {
            LogObject.Info(Name, "开始重置");
            // Runs for RESET from any state and succeeds only when the current state is Error.
            // RESET from Idle or Transfer logs a failure and returns false.
            if (fsm.State == (int)RtState.Error)
            {
                LogObject.Info(Name, "FSM重置成功");
                return true;
            }
            LogObject.Error(Name, "FSM重置失败");
            return false;
        }

        private bool fError(params object[] param)
        {
            // Overwrites every existing task value with Failed. No keys are added or removed, so
            // Count stays fixed while the loop walks entries by position.
            for (var i = 0; i < _taskState.Count; i++)
            {
                this._taskState[_taskState.ElementAt(i).Key] = briteDor.FSM.RState.Failed;
            }
            return true;
        }

        private bool fInit(params object[] param)
        {
            // TIMER handler for Initializing. End returns true toward Idle. Failed or Timeout
            // posts ERROR and returns false, and any other result, such as still running, returns
            // false.
            switch (initRoutine.Monitor())
            {
                case briteDor.FSM.RState.End:
                    return true;
                case briteDor.FSM.RState.Failed:
                case briteDor.FSM.RState.Timeout:
                    PostMsg(MSG.ERROR);
                    return false;
            }
            return false;
        }

        private bool fStartInit(params object[] param)
        {
            // If Start returns End or Failed, the init counts as not started and this returns
            // false. Any other result, including Running or Timeout, returns true, and fInit then
            // polls in Initializing.
            switch (initRoutine.Start())
            {
                case briteDor.FSM.RState.End:
                    return false;
                case briteDor.FSM.RState.Failed:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Shared by the ABORT transitions of Pick, Place, Swap, MPNTPick, MPNTPlace and Align; it
        /// only accepts the move to Idle.
        /// </summary>
        private bool fAbort(object[] param) => true;
        #endregion

        #endregion

        /// <summary>
        /// 由EFEM统一下发指令
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        bool PostToLP(ModuleName chamber, LoadPortEntity.MSG msg, params object[] objs)
        {
            // The first run of digits not starting with 0 in the module name is the 1-based port
            // number: LP3 gives 3 and entity index 2, and LP10 gives 10 and index 9. A port above
            // LoadPortQuantity is skipped without a log, and the method still returns true.
            var index = int.Parse(Regex.Match(chamber.ToString(), @"[1-9]\d*").ToString());
            if (index <= LoadPortQuantity)
            {
                LogObject.Info(Name,$"给{chamber}发送{msg}");
                _loadportEntities[index - 1].PostMsg(msg, objs);
            }

            return true;
        }

        public LoadPortEntity GetLP(ModuleName chamber)
        {
            // Uses the same number extraction as PostToLP but no LoadPortQuantity bound. Any port
            // from 1 to 10 returns its entity even if it was never initialized; for example, LP10
            // returns _loadportEntities[9].
            var index = int.Parse(Regex.Match(chamber.ToString(), @"[1-9]\d*").ToString());
            return _loadportEntities[index - 1];
        }

        #endregion

        /// <summary>
        /// Takes the int value of an MSG, such as the value Invoke returns, and asks the fsm
        /// whether it has executed that message.
        /// </summary>
        public bool CheckAcked(int msg) => fsm.CheckExecuted(msg);


        /// <summary>
        /// Maps a function name to a CheckToPostMsg call with the expected argument count and
        /// returns the MSG as int. The returned value is the same whether or not the current state
        /// accepted the message; a rejection shows only through CheckAcked or the posted event. An
        /// unrecognized name logs a warning and returns -1. MPNT calls need at least four args and
        /// Pick or Place three, or indexing throws.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            switch (function)
            {
                case "Reset":

                    CheckToPostMsg(MSG.RESET);
                    return (int)MSG.RESET;
                case "MPNTPlace":

                    CheckToPostMsg(MSG.MPNTPlace, args[0], args[1], args[2], args[3]);
                    return (int)MSG.MPNTPlace;
                case "MPNTPick":

                    CheckToPostMsg(MSG.MPNTPick, args[0], args[1], args[2], args[3]);
                    return (int)MSG.MPNTPick;
                case "Pick":
                    CheckToPostMsg(MSG.Pick, args[0], args[1], args[2]);
                    return (int)MSG.Pick;
                case "Place":
                    CheckToPostMsg(MSG.Place, args[0], args[1], args[2]);
                    return (int)MSG.Place;
            }
            LogObject.Warning("TASK", "Task下发的指令不在预期");
            return -1;
        }

        public void InitDevice()
        {
            // The flipper is created and initialized first. Robot is fetched before the port
            // entities because each LoadPortEntity receives it.
            _flipper = new FlipperEntity(ModuleName.Flipper1);
            _flipper.Initialize();
            Robot = DEVICE.GetDevice<RobotBaseDevice>(ModuleName.Robot.ToString());
            _lp1 = new LoadPortEntity(ModuleName.LP1.ToString(), Robot);
            _lp2 = new LoadPortEntity(ModuleName.LP2.ToString(), Robot);
            _lp3 = new LoadPortEntity(ModuleName.LP3.ToString(), Robot);
            _lp4 = new LoadPortEntity(ModuleName.LP4.ToString(), Robot);
            _lp5 = new LoadPortEntity(ModuleName.LP5.ToString(), Robot);
            _lp6 = new LoadPortEntity(ModuleName.LP6.ToString(), Robot);
            _lp7 = new LoadPortEntity(ModuleName.LP7.ToString(), Robot);
            _lp8 = new LoadPortEntity(ModuleName.LP8.ToString(), Robot);
            _lp9 = new LoadPortEntity(ModuleName.LP9.ToString(), Robot);
            _lp10 = new LoadPortEntity(ModuleName.LP10.ToString(), Robot);

            // Array position defines the port number used by PostToLP and GetLP, so this order
            // must stay LP1 through LP10.
            _loadportEntities = new[] { _lp1, _lp2, _lp3, _lp4, _lp5, _lp6, _lp7, _lp8, _lp9, _lp10 };
            Trace.WriteLine(LoadPortQuantity);
            // All ten entities exist, but only ports 1 to LoadPortQuantity are initialized. With a
            // quantity of 2, LP1 and LP2 are initialized and LP3 to LP10 are not.
            for (int i = 0; i < LoadPortQuantity; i++)
                _loadportEntities[i].Initialize();
            Trace.WriteLine(EFemNum);
            // An EFEMNUM of "001", or any value not listed, attaches all eight sensor handlers.
            // "002" attaches only the two pod-open, water-leak and grating handlers, so the PM
            // interlock and robot-not-extended sensors get no handler.
            switch (EFemNum)
            {
                case "001":
                    DeviceModel.SensorPMASystemInterlock.OnSignalChanged += SensorPMASystemInterlock_OnSignalChanged;
                    DeviceModel.SensorPMBSystemInterlock.OnSignalChanged += SensorPMBSystemInterlock_OnSignalChanged;
                    DeviceModel.SensorRBNotExtendSIMF1.OnSignalChanged += SensorRBNotExtendSIMF1_OnSignalChanged;
                    DeviceModel.SensorRBNotExtendSIMF2.OnSignalChanged += SensorRBNotExtendSIMF2_OnSignalChanged;
                    DeviceModel.SensorSMIF1PODOPEN.OnSignalChanged += SensorSMIF1PODOPEN_OnSignalChanged;
                    DeviceModel.SensorSMIF2PODOPEN.OnSignalChanged += SensorSMIF2PODOPEN_OnSignalChanged;
                    DeviceModel.SensorWaterLeakSW.OnSignalChanged += SensorWaterLeakSW_OnSignalChanged;
                    DeviceModel.SensorGratingSensorIN1.OnSignalChanged += SensorGratingSensorIN1_OnSignalChanged;
                    break;
                case "002":
                    DeviceModel.SensorSMIF1PODOPEN.OnSignalChanged += SensorSMIF1PODOPEN_OnSignalChanged;
                    DeviceModel.SensorSMIF2PODOPEN.OnSignalChanged += SensorSMIF2PODOPEN_OnSignalChanged;
                    DeviceModel.SensorWaterLeakSW.OnSignalChanged += SensorWaterLeakSW_OnSignalChanged;
                    DeviceModel.SensorGratingSensorIN1.OnSignalChanged += SensorGratingSensorIN1_OnSignalChanged;
                    break;
                default:
                    DeviceModel.SensorPMASystemInterlock.OnSignalChanged += SensorPMASystemInterlock_OnSignalChanged;
                    DeviceModel.SensorPMBSystemInterlock.OnSignalChanged += SensorPMBSystemInterlock_OnSignalChanged;
                    DeviceModel.SensorRBNotExtendSIMF1.OnSignalChanged += SensorRBNotExtendSIMF1_OnSignalChanged;
                    DeviceModel.SensorRBNotExtendSIMF2.OnSignalChanged += SensorRBNotExtendSIMF2_OnSignalChanged;
                    DeviceModel.SensorSMIF1PODOPEN.OnSignalChanged += SensorSMIF1PODOPEN_OnSignalChanged;
                    DeviceModel.SensorSMIF2PODOPEN.OnSignalChanged += SensorSMIF2PODOPEN_OnSignalChanged;
                    DeviceModel.SensorWaterLeakSW.OnSignalChanged += SensorWaterLeakSW_OnSignalChanged;
                    DeviceModel.SensorGratingSensorIN1.OnSignalChanged += SensorGratingSensorIN1_OnSignalChanged;
                    break;
            }
        }

        public void RoutineInit()
        {
            // Each routine is built once and reused. The load-foup routine is bound to LoadPort1,
            // and the align routine and transfer helper take no module.
            setspeedRoutine = new SetSpeedRoutine(ModuleName.System);
            initRoutine = new InitRoutine(ModuleName.System);
            _waferMapRoutine = new WaferMappingRoutine(ModuleName.System);
            _loadFoupRoutine = new LoadFoupRoutine(ModuleName.LoadPort1);
            _pickRoutine = new PickRoutine(ModuleName.System);
            _placeRoutine = new PlaceRoutine(ModuleName.System);
            _pickExtendRoutine = new PickExtendRoutine(ModuleName.System);
            _placeExtendRoutine = new PlaceExtendRoutine(ModuleName.System);
            _alignRoutine = new AlignRoutine();
            _staticTransfer = new StaticTransfer();
            _cycle = new AutoCycle(ModuleName.System);
            _swapRoutine = new SwapRoutine(ModuleName.System);
        }

        private void SensorRBNotExtendSIMF2_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Inverts the sensor: when the robot-not-extended input for SIMF2 goes false, the busy
            // trigger to SIMF2 is set on, and it is set off when the input returns true. Both
            // edges are logged at error level.
            var err = "";
            if (!arg2)
            {       
                DeviceModel.TrigRBbusytoSIMF2.SetTrigger(true, out err);
                LogObject.Error(Name, "SensorRBNotExtendSIMF2 signal change,set TrigRBbusytoSIMF2 signal on.");
            }
            else
            {
                DeviceModel.TrigRBbusytoSIMF2.SetTrigger(false, out err);
                LogObject.Error(Name, "SensorRBNotExtendSIM2 signal change,set TrigRBbusytoSIMF2 signal off.");
            }
        }

        private void SensorRBNotExtendSIMF1_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Same inversion for the SIMF1 input and its busy trigger.
            var err = "";
            if (!arg2)
            {
                DeviceModel.TrigRBbusytoSIMF1.SetTrigger(true, out err);
                LogObject.Error(Name, "SensorRBNotExtendSIMF1 signal change,set TrigRBbusytoSIMF1 signal on.");
            }
            else
            {
                DeviceModel.TrigRBbusytoSIMF1.SetTrigger(false, out err);
                LogObject.Error(Name, "SensorRBNotExtendSIMF1 signal change,set TrigRBbusytoSIMF1 signal off.");
            }
        }

        private void SensorGratingSensorIN1_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // When the grating input drops to false during Cycle, Transfer, Place or Pick, the
            // pause trigger to the robot is set. A false input in any other state leaves the
            // trigger unchanged. A true input always clears it, whatever the state.
            var err = "";
            if (!arg2)
            {
                if (fsm.State == (int)RtState.Cycle || fsm.State == (int)RtState.Transfer || fsm.State == (int)RtState.Place || fsm.State == (int)RtState.Pick)
                {
                    DeviceModel.TrigPauseResumetoRobot.SetTrigger(true, out err);
                }
            }
            else
                DeviceModel.TrigPauseResumetoRobot.SetTrigger(false, out err);
        }

        private void SensorWaterLeakSW_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Follows the same rule as the grating handler and drives the same pause trigger.
            // Either sensor returning true therefore clears the pause even while the other is
            // still false.
            string err;
            if (!arg2)
            {
                if (fsm.State == (int)RtState.Cycle || fsm.State == (int)RtState.Transfer || fsm.State == (int)RtState.Place || fsm.State == (int)RtState.Pick)
                {
                    DeviceModel.TrigPauseResumetoRobot.SetTrigger(true, out err);
                }
            }
            else
                DeviceModel.TrigPauseResumetoRobot.SetTrigger(false, out err);
        }

        private void SensorSMIF2PODOPEN_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Follows the sensor directly: pod-open true sets the safety trigger to SMIF2 and
            // false clears it, and both edges are logged at error level.
            var err = "";
            if (arg2)
            {
                
                DeviceModel.TrigSafetytoSMIF2.SetTrigger(true, out err);
                LogObject.Error(Name, "SensorSMIF2PODOPEN signal change,set TrigSafetytoSMIF2 signal on.");
            }
            else
            {
                DeviceModel.TrigSafetytoSMIF2.SetTrigger(false, out err);
                LogObject.Error(Name, "SensorSMIF2PODOPEN signal change,set TrigSafetytoSMIF2 signal off.");
            }
        }

        private void SensorSMIF1PODOPEN_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Same direct mapping for the SMIF1 pod-open input and its safety trigger.
            var err = "";
            if (arg2)
            {
                
                DeviceModel.TrigSafetytoSMIF1.SetTrigger(true, out err);
                LogObject.Error(Name, "SensorSMIF1PODOPEN signal change,set TrigSafetytoSMIF1 signal on.");
            }
            else
            {
                DeviceModel.TrigSafetytoSMIF1.SetTrigger(false, out err);
                LogObject.Error(Name, "SensorSMIF1PODOPEN signal change,set TrigSafetytoSMIF1 signal off.");
            }
        }

        private void SensorPMBSystemInterlock_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Copies the PMB interlock input onto TrigSafetytoPMB: on when true, off when false.
            var err = "";
            if (arg2)
            {
                
                DeviceModel.TrigSafetytoPMB.SetTrigger(true, out err);
                LogObject.Error("RT", "SensorPMBSystemInterlock signal change,set TrigSafetytoPMB signal on.");
            }
            else
            {
                DeviceModel.TrigSafetytoPMB.SetTrigger(false, out err);
                LogObject.Error("RT", "SensorPMBSystemInterlock signal change,set TrigSafetytoPMA signal off.");
            }
        }

        public bool CheckToPostMsg(MSG msg)
        {
            // Checks the fsm table for the current state before posting through the entity's
            // PostMsg. A rejection posts an RT_BASE_INFO event naming the state and message and
            // returns false. The overloads below differ only in how many parameters they forward.
            Trace.WriteLine($"收到信息{msg}");
            if (!fsm.FindTransition(fsm.State, (int) msg))
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.RT_BASE_INFO,
                    $"{this.Name} is in {(RtState) fsm.State} state，can not do {msg}");
                return false;
            }

            PostMsg(msg);
            return true;
        }

        public bool CheckToPostMsg(MSG msg, object param1)
        {
            Trace.WriteLine($"收到信息{msg}，包含参数{param1}");
            if (!fsm.FindTransition(fsm.State, (int) msg))
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.RT_BASE_INFO,
                    $"{this.Name} is in {(RtState) fsm.State} state，can not do {msg}");
                return false;
            }

            PostMsg(msg, param1);
            return true;
        }

        public bool CheckToPostMsg(MSG msg, object param1, object param2)
        {
            Trace.WriteLine($"收到信息{msg}，包含参数{param1}/{param2}");
            if (!fsm.FindTransition(fsm.State, (int) msg))
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.RT_BASE_INFO,
                    $"{this.Name} is in {(RtState) fsm.State} state，can not do {msg}");
                return false;
            }

            PostMsg(msg, param1, param2);
            return true;
        }

        public bool CheckToPostMsg(MSG msg, object param1, object param2, object param3)
        {
            Trace.WriteLine($"收到信息{msg}，包含参数{param1}/{param2}/{param3}");
            if (!fsm.FindTransition(fsm.State, (int) msg))
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.RT_BASE_INFO,
                    $"{this.Name} is in {(RtState) fsm.State} state，can not do {msg}");
                return false;
            }

            PostMsg(msg, param1, param2, param3);
            return true;
        }
        /// <summary>
        /// Four-parameter form, which Invoke uses for MPNTPick and MPNTPlace.
        /// </summary>
        public bool CheckToPostMsg(MSG msg, object param1, object param2, object param3, object param4)
        {
            Trace.WriteLine($"收到信息{msg}，包含参数{param1}/{param2}/{param3}/{param4}");
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.RT_BASE_INFO,
                    $"{this.Name} is in {(RtState)fsm.State} state，can not do {msg}");
                return false;
            }

            PostMsg(msg, param1, param2, param3,param4);
            return true;
        }
        private void SensorPMASystemInterlock_OnSignalChanged(Aitex.Core.RT.Device.Unit.IoSensor arg1, bool arg2)
        {
            // Copies the PMA interlock input onto TrigSafetytoPMA: on when true, off when false.
            string err = "";
            if (arg2)
            {

                DeviceModel.TrigSafetytoPMA.SetTrigger(true, out err);
                LogObject.Error(Name, "SensorPMASystemInterlock signal change,set TrigSafetytoPMB signal on.");
            }
            else
            {
                DeviceModel.TrigSafetytoPMA.SetTrigger(false, out err);
                LogObject.Error(Name, "SensorPMASystemInterlock signal change,set TrigSafetytoPMB signal off.");

            }
        }
        public void MapBuffer()
        {
            var bufferSensors = new List<bool>() { false, false, false, false, false };
            int index = 0;
            foreach (var info in bufferSensors)
            {
                if (!info && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.Buffer, index))
                    Singleton<WaferManager>.Instance.CreateWafer(ModuleName.Buffer, index, WaferStatus.Normal, WaferType.Normal);
                else if (info && Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Buffer, index))
                    Singleton<WaferManager>.Instance.DeleteWafer(ModuleName.Buffer, index, (int)WaferStatus.Normal);
                index++;
            }

            // Index 0 comes from the lower-arm sensor and index 1 from the upper-arm sensor, and
            // the loop below applies them to Robot slots 0 and 1 in that order.
            var armSensors = new List<bool>()
            {
                DeviceModel.SensorRBlowerArmhavewafer.Value, DeviceModel.SensorRBupperArmhavewafer.Value,
            };
            int armSlot = 0;
            foreach (var info in armSensors)
            {
                if (!info && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.Robot, armSlot))
                    Singleton<WaferManager>.Instance.CreateWafer(ModuleName.Robot, armSlot, WaferStatus.Normal, WaferType.Normal);
                else if (info && Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, armSlot))
                    Singleton<WaferManager>.Instance.DeleteWafer(ModuleName.Robot, armSlot, (int)WaferStatus.Normal);
                armSlot++;
            }
        }

        bool check(MoveType type,Hand blade, out string reason)
        {
            // The only rule here is that a Single move may not name Hand.Both. Every other
            // combination passes with an empty reason.
            reason = string.Empty;
            if (type == MoveType.Single)
            {
                if (blade == Hand.Both)
                {
                    reason = string.Format("非法的参数。单片传盘时,不能指定Both blade");
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// 检查动作切入口
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        bool checkMove(out string reason, params object[] args)
        {
            // Args layout: 0 MoveType, 1 MoveOption, 2 Hand, then 3 to 6 the first source module,
            // source slot, destination module and destination slot, and for non-Single moves 7 to
            // 10 the second set. Each element must already be the boxed target type, or the cast
            // throws. For a Single move the second set copies the first and is never checked.
            var type = (MoveType)args[0];
            var option = (MoveOption)args[1];
            var blade = (Hand)args[2];
            var srcMod = (ModuleName)args[3];
            var srcSlot = (int)args[4];
            var destMod = (ModuleName)args[5];
            var destSlot =(int)args[6];
            var srcMod2 = (ModuleName)args[3];
            var srcSlot2 = (int)args[4];
            var destMod2 = (ModuleName)args[5];
            var destSlot2 = (int)args[6];
            if (type != MoveType.Single)
            {
                srcMod2 = (ModuleName)args[7];
                srcSlot2 = (int)args[8];
                destMod2 = (ModuleName)args[9];
                destSlot2 = (int)args[10];
            }
            //检查单arm 双Arm transfer  Blade 是否合理
            if (!check(type, blade, out reason))
            {
                EV.PostWarningLog(ModuleName.System.ToString(),"Can not move wafer, " + reason);
                return false;
            }

            // 检查slot是否有效
            if (!check(srcMod, srcSlot,destMod, destSlot,blade,option, out reason))
            {
                EV.PostWarningLog(ModuleName.System.ToString(), "Can not move wafer, " + reason);
                return false;
            }

            

            // The second set goes through the shorter check overload, which skips the robot-arm
            // and aligner rules applied to the first set.
            if (type != MoveType.Single)
                if (!check(srcMod2, srcSlot2, destMod2, destSlot2, out reason))
            {
                EV.PostWarningLog(ModuleName.System.ToString(), "Can not move wafer, " + reason);
                return false;
            }

            return true;
        }      

        /// <summary>
        /// Entry for a tracked move under the caller's task name arg1. If checkMove passes, the
        /// task is set Running and MoveWafer is posted with all eleven values, the second set
        /// repeating the first for Single moves; otherwise the task is set Failed and nothing is
        /// posted. It returns true in both cases, so callers read the outcome through GetTaskState.
        /// This post makes no FindTransition check; after that, the Running entry changes only when
        /// fError fails it or fIdle clears it.
        /// </summary>
        public bool InvokeMoveWafer(string arg1, object[] args)
        {
            Running = false;
            var errMsg = "";
            if (checkMove(out errMsg, args))
            {
                var type = (MoveType)args[0];
                var option = (MoveOption)args[1];
                var blade = (Hand)args[2];
                var srcMod = (ModuleName)args[3];
                var srcSlot = (int)args[4];
                var destMod = (ModuleName)args[5];
                var destSlot = (int)args[6];
                var srcMod2 = (ModuleName)args[3];
                var srcSlot2 = (int)args[4];
                var destMod2 = (ModuleName)args[5];
                var destSlot2 = (int)args[6];
                if (type != MoveType.Single)
                {
                    srcMod2 = (ModuleName)args[7];
                    srcSlot2 = (int)args[8];
                    destMod2 = (ModuleName)args[9];
                    destSlot2 = (int)args[10];
                }

                _taskState[arg1] = FSM.RState.Running;
                
                PostMsg(MSG.MoveWafer,type,option,blade,srcMod,srcSlot,destMod,destSlot,srcMod2,srcSlot2,destMod2,destSlot2);
            }
            else
                _taskState[arg1] = FSM.RState.Failed;

            return true;
        }

        #region check

        bool checkFoup(ModuleName chamber,out string reason)
        {
            // Only load ports are checked; any other module passes. A load port must report
            // IsEnableTransferWafer, and its reason is then prefixed with the port name, giving
            // text such as "LP1 isn't Ready, " followed by the device's reason.
            reason = string.Empty;
            if (!chamber.IsLoadPort())
                return true;

            
            var dev = DEVICE.GetDevice<LoadPortBaseDevice>(chamber.ToString());
            if (dev.IsEnableTransferWafer(out reason))
            {
                return true;
            }

            reason = string.Format("{0} isn't Ready, {1}", chamber.ToString(),reason);
            return false;
        }
        /// <summary>
        /// 检查动作输入输出合理性
        /// </summary>
        /// <param name="source"></param>
        /// <param name="slot"></param>
        /// <param name="dest"></param>
        /// <param name="dslot"></param>
        /// <returns></returns>
        bool check(ModuleName source, int slot, ModuleName dest,int dslot,out string reason)
        {
            // Used for the second set of a dual move. The checks run in this order: both load
            // ports ready, both slot indices valid, a Normal wafer at the source, and no wafer at
            // the destination. The first rule that fails sets reason and returns false.
            reason = string.Empty;
            //检查前置信息
            if (!checkFoup(source, out reason) || !checkFoup(dest, out reason))
            {
                return false;
            }

            // 检查slot是否有效
            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(source, slot))
            {
                reason = string.Format("非法的参数。{0}:{1:D2}", source.ToString(), slot);
                return false;
            }

            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(dest, dslot))
            {
                reason = string.Format("非法的参数。{0}:{1:D2}", dest.ToString(), dslot);
                return false;
            }

            // 检查源是否有Wafer
            if (!Singleton<WaferManager>.Instance.CheckWafer(source, slot, WaferStatus.Normal))
            {
                reason = string.Format("源位置没有wafer。{0}:{1:D2}", source.ToString(), slot);
                return false;
            }

            // 检查目标是否没有Wafer
            if (!Singleton<WaferManager>.Instance.CheckWafer(dest, dslot, WaferStatus.NoWafer))
            {
                reason = string.Format("目标位置有wafer。{0}:{1:D2}", dest.ToString(), dslot);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 验证move有效性
        /// </summary>
        /// <param name="source"></param>
        /// <param name="slot"></param>
        /// <param name="dest"></param>
        /// <param name="dslot"></param>
        /// <param name="blade"></param>
        /// <param name="option"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        bool check(ModuleName source,int slot,ModuleName dest,int dslot, Hand blade,MoveOption option,out string reason)
        {
            // Checks the first set in this order: load-port readiness, slot validity, a source
            // wafer, an empty destination, an empty robot blade, then a free aligner when the
            // options need one.
            reason = string.Empty;
            //检查前置信息
            if (!checkFoup(source, out reason) || !checkFoup(dest, out reason))
            {
                return false;
            }

            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(source, slot))
            {
                reason = string.Format("Invalid source parameter, {0}:{1:D2}", source.ToString(), slot);
                return false;
            }

            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(dest, dslot))
            {
                reason = string.Format("Invalid destination parameter, {0}:{1:D2}", dest.ToString(), dslot);
                return false;
            }

            // 检查源是否正常
            if (!Singleton<WaferManager>.Instance.CheckWafer(source, slot, WaferStatus.Normal))
            {
                // A load-lock source with no Normal wafer does not fail in online mode. A Normal
                // wafer record is created there and checking continues, so the move proceeds as if
                // the wafer were tracked.
                if (source.IsLoadLock() && Singleton<EfemEntity>.Instance.IsOnlineMode)
                {
                    Singleton<WaferManager>.Instance.CreateWafer(source, slot, WaferStatus.Normal, WaferType.Normal);
                }
                else
                {
                    reason = string.Format("Source no normal wafer, {0}:{1:D2}", source.ToString(), slot);
                    return false;

                }
            }

            // 检查目标是否没有Wafer
            if (!Singleton<WaferManager>.Instance.CheckWafer(dest, dslot, WaferStatus.NoWafer))
            {
                reason = string.Format("destination has wafer, {0}:{1:D2}", dest.ToString(), dslot);
                return false;
            }

            // 检查机械手是否有wafer
            if (source!=ModuleName.Robot && dest != ModuleName.Robot
                && !Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Robot, (int)blade, WaferStatus.NoWafer))
            {
                // Reached when neither end of the move is the Robot and tracking shows a wafer in
                // the slot given by the blade's int value. Moves from or to the Robot skip this
                // test.
                reason = string.Format("robot has wafer on arm");
                return false;
            }

            //检查aligner
            if (((option & MoveOption.Align) == MoveOption.Align || (option & MoveOption.BackSide) == MoveOption.BackSide || (option & MoveOption.CheckFlip) == MoveOption.CheckFlip)
                && (source != ModuleName.Aligner && dest != ModuleName.Aligner ))
            {
                // Align, BackSide and CheckFlip are tested as flag bits with a mask, so any one of
                // them set requires Aligner slot 0 to be empty when the aligner is neither source
                // nor destination. For example, an LP1-to-LP2 move with Align fails while the
                // aligner still holds a wafer.
                if (!Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Aligner, 0, WaferStatus.NoWafer))
                {
                    reason = string.Format("aligner has wafer on");
                    return false;
                }
            }
            return true;
        }

        #endregion
    }
}
