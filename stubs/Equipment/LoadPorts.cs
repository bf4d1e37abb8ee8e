// 替身: 外部框架 MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts(.LoadPortBase) 的替代实现 (LoadPort 基类 LoadPortBaseDevice 与枚举)
using System.Linq;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Log;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase
{
    /// <summary>
    /// LoadPort 状态 (即状态机的状态). Initializing: 初始 (未归零) 与归零中; Running: 执行 Clamp/Unclamp/Dock/... 等单条命令;
    /// Mapping: Load (开门并扫片) 中; ERROR = Error.
    /// </summary>
    public enum LoadPortStateEnum
    {
        Initializing = 0,
        Idle = 1,
        Error = 2,
        ERROR = Error,
        Running = 3,
        Mapping = 4,
        Unloading = 5,
        Resetting = 6,
    }

    /// <summary>LoadPort 状态机消息: 前七个由公开动作投递, 其余由驱动 (子类) 用 CheckToPostMessage 投递</summary>
    public enum LoadPortMsg
    {
        Init,
        Load,
        Unload,
        Execute,
        Reset,
        ReadCarrierId,
        WriteCarrierId,
        HomeComplete,
        MapComplete,
        SmUnloadComplete,
        ErrorEvent,
        ReceiveResetEvent,
        DelayMessage,
    }

    /// <summary>旧写法 ClampState.OPEN (UnlockTask) 的常量, 与 FoupClampState 比较</summary>
    public static class ClampState
    {
        public const FoupClampState OPEN = FoupClampState.Open;
    }

    /// <summary>
    /// LoadPort 基类: 公开动作经状态机 (在状态机线程上) 调用子类钩子, 驱动投递 LoadPortMsg 完成动作:
    /// Home (Initializing/Idle/Error): fStartInit → Initializing, HomeComplete → fCompleteInit → Idle;
    /// Load: IsEnableLoad, fStartLoad → Mapping, MapComplete → fCompleteLoad → Idle;
    /// Unload: IsEnableUnload, fStartUnload → Unloading, SmUnloadComplete → fMonitorUnload → Idle;
    /// Clamp/Unclamp/Dock/Undock: fStartExecute({命令名}) → Running, 驱动以 DelayMessage 报告做完 → fMonitorExecuting({命令名}) → Idle;
    /// OpenDoor/CloseDoor/QueryWaferMap: fStartExecute({命令名}) → Running, 下一周期 fMonitorExecuting({命令名}) 为 true → Idle;
    /// ClearError/LoadportReset (任何状态): fStartReset → Resetting, ReceiveResetEvent → fMonitorReset → Idle;
    /// ReadCarrierID/WriteCarrierID: Idle 下调用 fStartRead/fStartWrite, 不改变状态, 读到的 ID 经 OnCarrierIdRead 送回;
    /// ErrorEvent (任何状态) → Error; DelayMessage (驱动报告一个单条动作做完, 如 "Clamp over") 记日志并让驱动查询状态 (fStartExecute("QueryState")), Running 中则结束该动作. 进入 Idle 时 IsBusy/IsError 清除, 进入 Error 时 IsError 置位.
    /// </summary>
    public abstract class LoadPortBaseDevice : Entity, IDevice
    {
        /// <summary>驱动向端口发出、做完时以 DelayMessage 报告的单条动作; 其余单条动作 (OpenDoor/CloseDoor/MapWafer) 下一周期即完成</summary>
        static readonly object[] ReportedMotions = { "Clamp", "Unclamp", "Dock", "Undock" };

        readonly FsmActionGate _gate = new FsmActionGate();
        object[] _executeParam;
        FoupDockState _dockState;

        protected bool _isPlaced;
        protected bool _isPresent;
        protected bool _isMapped;
        protected bool _isDocked;

        public string Module { get; set; }

        public string Name { get; set; }

        public ModuleName LPModuleName => ModuleHelper.Converter(Name);

        public LoadPortStateEnum CurrentState => (LoadPortStateEnum)fsm.State;

        public LoadPortStateEnum State => CurrentState;

        public bool IsError { get; protected set; }

        public bool IsBusy { get; protected set; }

        public bool MapError { get; protected set; }

        public FoupDoorState DoorState { get; protected set; }

        public FoupClampState ClampState { get; protected set; }

        public FoupDockState DockState
        {
            get => _dockState;
            protected set
            {
                _dockState = value;
                _isDocked = value == FoupDockState.Docked;
            }
        }

        public bool IsPresent => _isPresent;

        public bool IsPlacement => _isPlaced;

        public bool IsMapped => _isMapped;

        public bool IsWaferProtrude { get; protected set; }

        public string LPLotID { get; protected set; }

        /// <summary>各槽有无片 ('0'/'1'), 取自 WaferManager</summary>
        public string SlotMap => string.Concat(WaferManager.Instance.GetWafers(LPModuleName).Select(w => w.IsEmpty ? '0' : '1'));

        public IndicatorState IndicatiorPresence { get; private set; }
        public IndicatorState IndicatiorPlacement { get; private set; }
        public IndicatorState IndicatiorLoad { get; private set; }
        public IndicatorState IndicatiorUnload { get; private set; }
        public IndicatorState IndicatiorManualMode { get; private set; }
        public IndicatorState IndicatorAlarm { get; private set; }
        public IndicatorState IndicatiorClampUnclamp { get; private set; }
        public IndicatorState IndicatiorDockUndock { get; private set; }
        public IndicatorState IndicatiorOpAccess { get; private set; }

        /// <param name="e84">E84 接口 (本程序均传 null)</param>
        protected LoadPortBaseDevice(string module, string name, RobotBaseDevice robot, object e84 = null)
        {
            Module = module;
            Name = name;

            fsm = new StateMachine<LoadPortBaseDevice>(name, (int)LoadPortStateEnum.Initializing, 50);

            Start(LoadPortStateEnum.Initializing, LoadPortMsg.Init, fStartInit, LoadPortStateEnum.Initializing);
            Start(LoadPortStateEnum.Idle, LoadPortMsg.Init, fStartInit, LoadPortStateEnum.Initializing);
            Start(LoadPortStateEnum.Error, LoadPortMsg.Init, fStartInit, LoadPortStateEnum.Initializing);
            Transition(LoadPortStateEnum.Initializing, LoadPortMsg.HomeComplete, Touch(fCompleteInit), LoadPortStateEnum.Idle);

            Start(LoadPortStateEnum.Idle, LoadPortMsg.Load, fStartLoad, LoadPortStateEnum.Mapping);
            Transition(LoadPortStateEnum.Mapping, LoadPortMsg.MapComplete, Touch(fCompleteLoad), LoadPortStateEnum.Idle);

            Start(LoadPortStateEnum.Idle, LoadPortMsg.Unload, fStartUnload, LoadPortStateEnum.Unloading);
            Transition(LoadPortStateEnum.Unloading, LoadPortMsg.SmUnloadComplete, Touch(fMonitorUnload), LoadPortStateEnum.Idle);

            Start(LoadPortStateEnum.Idle, LoadPortMsg.Execute, param =>
            {
                _executeParam = param;
                return fStartExecute(param);
            }, LoadPortStateEnum.Running);
            Transition(LoadPortStateEnum.Running, FSM_MSG.TIMER, Touch(param => !ReportedMotions.Contains(_executeParam[0]) && fMonitorExecuting(_executeParam)), LoadPortStateEnum.Idle);
            Transition(LoadPortStateEnum.Running, LoadPortMsg.DelayMessage, Touch(param => OnDelayMessage(param) && fMonitorExecuting(_executeParam)), LoadPortStateEnum.Idle);

            AnyStateTransition(LoadPortMsg.Reset, _gate.Wrap((int)LoadPortMsg.Reset, param =>
            {
                bool result = fStartReset(param);
                IsBusy |= result;
                return result;
            }), LoadPortStateEnum.Resetting);
            Transition(LoadPortStateEnum.Resetting, LoadPortMsg.ReceiveResetEvent, Touch(fMonitorReset), LoadPortStateEnum.Idle);

            Transition((int)LoadPortStateEnum.Idle, LoadPortMsg.ReadCarrierId, _gate.Wrap((int)LoadPortMsg.ReadCarrierId, fStartRead), (int)FSM_STATE.SAME);
            Transition((int)LoadPortStateEnum.Idle, LoadPortMsg.WriteCarrierId, _gate.Wrap((int)LoadPortMsg.WriteCarrierId, fStartWrite), (int)FSM_STATE.SAME);

            AnyStateTransition(LoadPortMsg.ErrorEvent, Touch(param =>
            {
                LOG.Write($"{Name} error in {CurrentState}");
                return true;
            }), LoadPortStateEnum.Error);
            AnyStateTransition(LoadPortMsg.DelayMessage, Touch(OnDelayMessage), FSM_STATE.SAME);

            EnterExitTransition<LoadPortStateEnum, FSM_MSG>(LoadPortStateEnum.Idle, param =>
            {
                IsBusy = false;
                IsError = false;
                return true;
            }, FSM_MSG.NONE, null);
            EnterExitTransition<LoadPortStateEnum, FSM_MSG>(LoadPortStateEnum.Error, param =>
            {
                IsBusy = false;
                IsError = true;
                return true;
            }, FSM_MSG.NONE, null);
        }

        bool OnDelayMessage(object[] param)
        {
            LOG.Write($"{Name}: {(param != null && param.Length > 0 ? param[0] : "")}");
            return fStartExecute(new object[] { "QueryState" });
        }

        FsmFunc Touch(FsmFunc func)
        {
            return param =>
            {
                _gate.Touch();
                return func(param);
            };
        }

        /// <summary>动作开始 (hook 为 true) 时 IsBusy 置位, IsError 清除 (Error 下的 Home)</summary>
        void Start(LoadPortStateEnum state, LoadPortMsg msg, FsmFunc hook, LoadPortStateEnum busy)
        {
            Transition(state, msg, _gate.Wrap((int)msg, param =>
            {
                bool result = hook(param);
                IsBusy |= result;
                IsError &= !result;
                return result;
            }), busy);
        }

        protected override bool Init()
        {
            SubscribeDataVariable();
            return true;
        }

        /// <summary>IDevice: 状态机自带线程, 无需周期处理</summary>
        public void Monitor()
        {
        }

        /// <summary>IDevice (设备总复位): LoadPort 复位走 LoadportReset/ClearError, 此处不动作</summary>
        public void Reset()
        {
        }

        bool Run(LoadPortMsg msg, out string reason, params object[] param)
        {
            reason = string.Empty;
            if (!Running)
            {
                reason = $"{Name} is not initialized";
                return false;
            }
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                reason = $"{Name} is {CurrentState}, can not {(msg == LoadPortMsg.Execute ? param[0] : msg)}";
                return false;
            }
            if (_gate.Post(Name, fsm, (int)msg, param))
                return true;
            reason = $"{Name} failed to start {(msg == LoadPortMsg.Execute ? param[0] : msg)}";
            return false;
        }

        /// <summary>驱动投递事件消息; 按状态机处理到它时的状态执行 (不接受则丢弃), 紧跟动作而来的应答因此不会在状态切换前被丢掉</summary>
        protected bool CheckToPostMessage(LoadPortMsg msg, params object[] args)
        {
            PostMsg(msg, args);
            return true;
        }

        public bool Home(out string reason) => Run(LoadPortMsg.Init, out reason);

        public bool Load(out string reason) => IsEnableLoad(out reason) && Run(LoadPortMsg.Load, out reason);

        public bool Unload(out string reason) => IsEnableUnload(out reason) && Run(LoadPortMsg.Unload, out reason);

        public bool Clamp(out string reason) => Run(LoadPortMsg.Execute, out reason, "Clamp");

        public bool Unclamp(out string reason) => Run(LoadPortMsg.Execute, out reason, "Unclamp");

        public bool Dock(out string reason) => Run(LoadPortMsg.Execute, out reason, "Dock");

        public bool Undock(out string reason) => Run(LoadPortMsg.Execute, out reason, "Undock");

        public bool OpenDoor(out string reason) => Run(LoadPortMsg.Execute, out reason, "OpenDoor");

        public bool CloseDoor(out string reason) => Run(LoadPortMsg.Execute, out reason, "CloseDoor");

        public bool QueryWaferMap(out string reason) => Run(LoadPortMsg.Execute, out reason, "MapWafer");

        public bool ClearError(out string reason) => Run(LoadPortMsg.Reset, out reason);

        public bool LoadportReset(out string reason) => Run(LoadPortMsg.Reset, out reason);

        public bool ReadCarrierID(int offset, int length) => Run(LoadPortMsg.ReadCarrierId, out _, offset, length);

        public bool WriteCarrierID(string carrierId, int offset, int length) => Run(LoadPortMsg.WriteCarrierId, out _, carrierId, offset, length);

        public bool WriteCarrierIDByIndex(string carrierId, int offset, int length, int index) => Run(LoadPortMsg.WriteCarrierId, out _, carrierId, offset, length, index);

        /// <summary>读到载具 ID (读码器或手工输入)</summary>
        public void OnCarrierIdRead(string carrierId, int index, int offset, int length, bool isSuccess)
        {
            if (isSuccess)
                LPLotID = carrierId;
            else
                LOG.Write($"{Name} failed to read carrier ID");
        }

        /// <summary>卸载允许: 状态就绪即可 (对接状态由调用方另查)</summary>
        public virtual bool IsEnableUnload(out string reason)
        {
            if (!IsReady())
            {
                reason = "Not Ready";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>记下指示灯状态; STATUS1/STATUS2 对应 SIGSTAT 的 ClampUnclamp/DockUndock 位</summary>
        public void SetIndicator(IndicatorType type, IndicatorState state)
        {
            switch (type)
            {
                case IndicatorType.Load:
                    IndicatiorLoad = state;
                    break;
                case IndicatorType.UnLoad:
                    IndicatiorUnload = state;
                    break;
                case IndicatorType.Prsence:
                    IndicatiorPresence = state;
                    break;
                case IndicatorType.Placement:
                    IndicatiorPlacement = state;
                    break;
                case IndicatorType.Alarm:
                    IndicatorAlarm = state;
                    break;
                case IndicatorType.STATUS1:
                    IndicatiorClampUnclamp = state;
                    break;
                case IndicatorType.STATUS2:
                    IndicatiorDockUndock = state;
                    break;
                case IndicatorType.Access:
                    IndicatiorOpAccess = state;
                    break;
            }
        }

        public abstract bool IsHomed { get; set; }

        public abstract bool IsLoaded { get; }

        public abstract bool IsIdle { get; }

        public abstract bool IsReady();

        public abstract bool IsEnableTransferWafer(out string reason);

        public abstract bool IsEnableLoad(out string reason);

        public abstract WaferSize GetCurrentWaferSize();

        public abstract void OnSlotMapRead(string slotMap);

        protected abstract void SubscribeDataVariable();

        protected abstract bool fStartExecute(object[] param);
        protected abstract bool fMonitorExecuting(object[] param);
        protected abstract bool fStartInit(object[] param);
        protected abstract bool fCompleteInit(object[] param);
        protected abstract bool fStartReset(object[] param);
        protected abstract bool fMonitorReset(object[] param);
        protected abstract bool fStartLoad(object[] param);
        protected abstract bool fCompleteLoad(object[] param);
        protected abstract bool fStartUnload(object[] param);
        protected abstract bool fMonitorUnload(object[] param);
        protected abstract bool fStartWrite(object[] param);
        protected abstract bool fStartRead(object[] param);
    }
}

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts
{
    public enum IndicatorType
    {
        Load,
        UnLoad,
        Prsence,
        Placement,
        Alarm,
        STATUS1,
        STATUS2,
        Access,
    }

    public enum LoadportCassetteState
    {
        Absent,
        Present,
    }

    /// <summary>带晶圆尺寸的 LoadPort (本程序中无具体子类)</summary>
    public abstract class LoadPort : LoadPortBaseDevice
    {
        public WaferSize Size => GetCurrentWaferSize();

        protected LoadPort(string module, string name, RobotBaseDevice robot, object e84 = null) : base(module, name, robot, e84)
        {
        }
    }

    /// <summary>开放式载台 LoadPort (本程序中无具体子类)</summary>
    public abstract class OpenStageWithWaferSizeLoadPort : LoadPort
    {
        public LoadportCassetteState CassetteState => IsPresent && IsPlacement ? LoadportCassetteState.Present : LoadportCassetteState.Absent;

        public WaferSize WaferSize => GetCurrentWaferSize();

        protected OpenStageWithWaferSizeLoadPort(string module, string name, RobotBaseDevice robot, object e84 = null) : base(module, name, robot, e84)
        {
        }
    }
}




namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.Robot
{
    /// <summary>using static 的目标 (ReserveRobotToBusy.cs), 未使用成员</summary>
    public static class TransferRobotDevice
    {
    }
}
