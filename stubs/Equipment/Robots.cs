// 替身: 外部框架 MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots(.RobotBase) 的替代实现 (机器人基类 RobotBaseDevice 与枚举)
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Log;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots
{
    /// <summary>
    /// 机器人状态 (即状态机的状态). 各文件的不同写法为同值别名: IDLE/NoAction = Idle, ERROR/Alarm/INITFAIL = Error;
    /// Stopped 只出现在 SchedulerEfemRobot 的 switch 中, 取独立值, 状态机不进入.
    /// </summary>
    public enum RobotStateEnum
    {
        Init = 0,
        Idle = 1,
        IDLE = Idle,
        NoAction = Idle,
        Error = 2,
        ERROR = Error,
        Alarm = Error,
        INITFAIL = Error,
        Stopped = 3,
        Initializing = 10,
        Resetting,
        GoingTo,
        Gripping,
        UnGripping,
        Mapping,
        Picking,
        Placing,
        Swapping,
        Transferring,
        ExtendingForPick,
        ExtendingForPlace,
        RetractingFromPick,
        RetractingFromPlace,
        ReadingData,
        SettingParameters,
    }

    /// <summary>手臂: Lower = Blade1 (槽 0), Upper = Blade2 (槽 1), 见 InitRoutine</summary>
    public enum RobotArmEnum
    {
        Lower = 0,
        Upper = 1,
    }

    public enum RobotPostionEnum
    {
        GOTO_PICK,
        GOTO_PLACE,
    }

    public enum RobotArmWaferStateEnum
    {
        Absent,
        Present,
    }
}

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase
{
    public enum SpeedType
    {
        NoWaferSpeed,
        WaferSpeed,
        LowSpeed,
        LowSpeedArea,
    }

    /// <summary>RobotReset.cs 的 using 别名指向此类型, 未使用成员</summary>
    public enum EnumTransferObject
    {
    }

    /// <summary>
    /// 机器人基类: 公开动作经状态机 (在状态机线程上) 调用子类的 fStart* 钩子.
    /// 动作: Idle 下 fStart* 返回 true 进入对应忙状态, 返回 false 留在原状态且公开方法返回 false.
    /// 驱动 (子类) 报告结果: 动作完成 PostMsg(RobotActionEnum.ActionDone) → 回到 Idle (Pick/Place/Swap 完成时搬移 WaferManager 中的记录);
    /// 出错 PostMsg(RobotActionEnum.Failed, reason) → fError → Error; 离开 Error 时调用 fClear.
    /// RobotReset (任何状态) → fReset → Resetting, 完成 → fResetToReady → Idle; Init/Home (Init/Idle/Error 下) → fStartInit → Initializing, 完成 → Idle.
    /// Stop (任何状态) → fStop; 忙状态下回到 Idle, 其它状态不变.
    /// 钩子参数: Pick/Place/Swap {ModuleName station, int slot, Hand hand[, int x, int y, int z[, int option]]};
    /// GoTo {ModuleName station, int slot, Hand hand, RobotPostionEnum position}; Grip/UnGrip {Hand hand}; MapWafer {ModuleName station};
    /// ReadData: 调用方原样参数 (如 "CheckWaferIsPresence", int blade, int interval); SetParameters {"Speed", int speed}; Init/Home: 调用方原样参数.
    /// </summary>
    public abstract class RobotBaseDevice : Entity, IDevice
    {
        /// <summary>机器人状态机消息; ExtendLowSpeed 由调速例程在调速成功后投递, 本状态机不处理</summary>
        public enum RobotActionEnum
        {
            Init,
            Home,
            Reset,
            Stop,
            GoTo,
            Grip,
            UnGrip,
            MapWafer,
            PickWafer,
            PlaceWafer,
            SwapWafer,
            TransferWafer,
            ExtendForPick,
            ExtendForPlace,
            RetractFromPick,
            RetractFromPlace,
            ReadData,
            SetParameters,
            ActionDone,
            Failed,
            ExtendLowSpeed,
        }

        readonly FsmActionGate _gate = new FsmActionGate();
        RobotActionEnum _pending;
        bool _busyFlag;
        RobotActionEnum _action;
        object[] _actionParam;

        public string Name { get; protected set; }

        /// <summary>机器人上晶圆记录所在的位置 (由设备名转换, "Robot" → ModuleName.Robot)</summary>
        public ModuleName Module { get; protected set; }

        protected string ScRoot { get; set; }

        /// <summary>Blade2 的槽数 (总槽数 - 1)</summary>
        public int Blade2Slots { get; protected set; }

        /// <summary>命令超时 (秒), 驱动可改</summary>
        public int RobotCommandTimeout { get; protected set; } = 60;

        public ModuleName Blade1Target { get; protected set; }

        public ModuleName Blade2Target { get; protected set; }

        public RobotStateEnum RobotState => (RobotStateEnum)fsm.State;

        public bool IsError => RobotState == RobotStateEnum.Error;

        /// <summary>忙: 动作未执行完或处于动作状态; 也可由调用方置位占用 (ReserveRobotToBusy), 回到 Idle/Error 时清除</summary>
        public bool IsBusy
        {
            get => _busyFlag || !fsm.CheckExecuted((int)_pending) || IsBusyState(RobotState);
            set => _busyFlag = value;
        }

        public bool IsIdle => RobotState == RobotStateEnum.Idle && !IsBusy;

        public bool IsWaferPresenceOnBlade1 => GetWaferState(RobotArmEnum.Lower) == RobotArmWaferStateEnum.Present;

        public bool IsWaferPresenceOnBlade2 => GetWaferState(RobotArmEnum.Upper) == RobotArmWaferStateEnum.Present;

        protected RobotBaseDevice(string module, string name, string scRoot, int bladeCount)
        {
            Name = name;
            ScRoot = scRoot;
            Module = ModuleHelper.Converter(name);
            Blade2Slots = bladeCount - 1;
            WaferManager.Instance.SubscribeLocation(Module, bladeCount);

            fsm = new StateMachine<RobotBaseDevice>(name, (int)RobotStateEnum.Init, 50);

            var starters = new[] { RobotStateEnum.Init, RobotStateEnum.Idle, RobotStateEnum.Error };
            foreach (var state in starters)
            {
                Start(state, RobotActionEnum.Init, fStartInit, RobotStateEnum.Initializing);
                Start(state, RobotActionEnum.Home, fStartInit, RobotStateEnum.Initializing);
            }
            AnyStateTransition(RobotActionEnum.Reset, _gate.Wrap((int)RobotActionEnum.Reset, fReset), RobotStateEnum.Resetting);
            Transition(RobotStateEnum.Initializing, RobotActionEnum.ActionDone, Done, RobotStateEnum.Idle);
            Transition(RobotStateEnum.Resetting, RobotActionEnum.ActionDone, fResetToReady, RobotStateEnum.Idle);

            Start(RobotStateEnum.Idle, RobotActionEnum.GoTo, fStartGoTo, RobotStateEnum.GoingTo);
            Start(RobotStateEnum.Idle, RobotActionEnum.Grip, fStartGrip, RobotStateEnum.Gripping);
            Start(RobotStateEnum.Idle, RobotActionEnum.UnGrip, fStartUnGrip, RobotStateEnum.UnGripping);
            Start(RobotStateEnum.Idle, RobotActionEnum.MapWafer, fStartMapWafer, RobotStateEnum.Mapping);
            Start(RobotStateEnum.Idle, RobotActionEnum.PickWafer, fStartPickWafer, RobotStateEnum.Picking);
            Start(RobotStateEnum.Idle, RobotActionEnum.PlaceWafer, fStartPlaceWafer, RobotStateEnum.Placing);
            Start(RobotStateEnum.Idle, RobotActionEnum.SwapWafer, fStartSwapWafer, RobotStateEnum.Swapping);
            Start(RobotStateEnum.Idle, RobotActionEnum.TransferWafer, fStartTransferWafer, RobotStateEnum.Transferring);
            Start(RobotStateEnum.Idle, RobotActionEnum.ExtendForPick, fStartExtendForPick, RobotStateEnum.ExtendingForPick);
            Start(RobotStateEnum.Idle, RobotActionEnum.ExtendForPlace, fStartExtendForPlace, RobotStateEnum.ExtendingForPlace);
            Start(RobotStateEnum.Idle, RobotActionEnum.RetractFromPick, fStartRetractFromPick, RobotStateEnum.RetractingFromPick);
            Start(RobotStateEnum.Idle, RobotActionEnum.RetractFromPlace, fStartRetractFromPlace, RobotStateEnum.RetractingFromPlace);
            Start(RobotStateEnum.Idle, RobotActionEnum.ReadData, fStartReadData, RobotStateEnum.ReadingData);
            Start(RobotStateEnum.Idle, RobotActionEnum.SetParameters, fStartSetParameters, RobotStateEnum.SettingParameters);

            foreach (RobotStateEnum state in Enum.GetValues(typeof(RobotStateEnum)))
            {
                if (!IsBusyState(state) || state == RobotStateEnum.Initializing || state == RobotStateEnum.Resetting)
                    continue;
                Transition(state, RobotActionEnum.ActionDone, Done, RobotStateEnum.Idle);
            }
            foreach (RobotStateEnum state in Enum.GetValues(typeof(RobotStateEnum)))
            {
                if (IsBusyState(state))
                    Transition(state, RobotActionEnum.Stop, _gate.Wrap((int)RobotActionEnum.Stop, fStop), RobotStateEnum.Idle);
            }
            AnyStateTransition(RobotActionEnum.Stop, _gate.Wrap((int)RobotActionEnum.Stop, fStop), FSM_STATE.SAME);
            AnyStateTransition(RobotActionEnum.Failed, Fail, RobotStateEnum.Error);
            EnterExitTransition<RobotStateEnum, FSM_MSG>(RobotStateEnum.Idle, ClearBusy, FSM_MSG.NONE, null);
            EnterExitTransition<RobotStateEnum, FSM_MSG>(RobotStateEnum.Error, ClearBusy, FSM_MSG.NONE, fClear);
        }

        static bool IsBusyState(RobotStateEnum state)
        {
            return state >= RobotStateEnum.Initializing;
        }

        void Start(RobotStateEnum state, RobotActionEnum msg, FsmFunc hook, RobotStateEnum busy)
        {
            Transition(state, msg, _gate.Wrap((int)msg, param =>
            {
                _action = msg;
                _actionParam = param;
                return hook(param);
            }), busy);
        }

        bool Done(object[] param)
        {
            _gate.Touch();
            switch (_action)
            {
                case RobotActionEnum.PickWafer:
                    TrackPick(_actionParam);
                    break;
                case RobotActionEnum.PlaceWafer:
                    TrackPlace(_actionParam);
                    break;
                case RobotActionEnum.SwapWafer:
                    TrackPick(_actionParam);
                    TrackPlace(new object[] { _actionParam[0], _actionParam[1], (Hand)_actionParam[2] == Hand.Blade1 ? Hand.Blade2 : Hand.Blade1 });
                    break;
            }
            return true;
        }

        bool ClearBusy(object[] param)
        {
            _busyFlag = false;
            return true;
        }

        bool Fail(object[] param)
        {
            _gate.Touch();
            LOG.Write($"{Name} error in {RobotState}: {(param != null && param.Length > 0 ? param[0] : "")}");
            return fError(param);
        }

        /// <summary>手对应的机器人槽: Blade1 → 0, Blade2 → 1..Blade2Slots, 双手 → 0..Blade2Slots</summary>
        void BladeSlots(Hand hand, out int first, out int count)
        {
            first = hand == Hand.Blade2 ? 1 : 0;
            count = hand == Hand.Blade1 ? 1 : hand == Hand.Blade2 ? Blade2Slots : Blade2Slots + 1;
        }

        void TrackPick(object[] param)
        {
            BladeSlots((Hand)param[2], out int first, out int count);
            for (int i = 0; i < count; i++)
                if (WaferManager.Instance.CheckHasWafer((ModuleName)param[0], (int)param[1] + i))
                    WaferManager.Instance.WaferMoved((ModuleName)param[0], (int)param[1] + i, Module, first + i, true);
        }

        void TrackPlace(object[] param)
        {
            BladeSlots((Hand)param[2], out int first, out int count);
            for (int i = 0; i < count; i++)
                if (WaferManager.Instance.CheckHasWafer(Module, first + i))
                    WaferManager.Instance.WaferMoved(Module, first + i, (ModuleName)param[0], (int)param[1] + i, true);
        }

        void SetTarget(Hand hand, ModuleName station)
        {
            if (hand != Hand.Blade2)
                Blade1Target = station;
            if (hand != Hand.Blade1)
                Blade2Target = station;
        }

        bool Run(RobotActionEnum msg, params object[] param)
        {
            if (!Running)
            {
                LOG.Write($"{Name} is not initialized, can not {msg}");
                return false;
            }
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                LOG.Write($"{Name} is {RobotState}, can not {msg}");
                return false;
            }
            _pending = msg;
            return _gate.Post(Name, fsm, (int)msg, param);
        }

        bool Transfer(RobotActionEnum msg, Hand hand, string station, int slot, params object[] extra)
        {
            var module = ModuleHelper.Converter(station);
            var param = new object[3 + extra.Length];
            param[0] = module;
            param[1] = slot;
            param[2] = hand;
            extra.CopyTo(param, 3);
            SetTarget(hand, module);
            return Run(msg, param);
        }

        public virtual bool IsReady()
        {
            return IsIdle;
        }

        /// <summary>IDevice: 状态机自带线程, 无需周期处理</summary>
        public void Monitor()
        {
        }

        /// <summary>IDevice (设备总复位): 机器人复位走 RobotReset, 此处不动作</summary>
        public void Reset()
        {
        }

        public bool Init(params object[] param) => Run(RobotActionEnum.Init, param);

        public bool Home(params object[] param) => Run(RobotActionEnum.Home, param);

        public bool RobotReset() => Run(RobotActionEnum.Reset);

        public bool Stop() => Run(RobotActionEnum.Stop);

        public bool SetSpeed(int speed) => Run(RobotActionEnum.SetParameters, "Speed", speed);

        public bool ReadParameter(params object[] param) => Run(RobotActionEnum.ReadData, param);

        public bool Grip(Hand hand) => Run(RobotActionEnum.Grip, hand);

        public bool Grip(RobotArmEnum arm) => Grip(arm == RobotArmEnum.Lower ? Hand.Blade1 : Hand.Blade2);

        public bool Release(Hand hand) => Run(RobotActionEnum.UnGrip, hand);

        public bool Release(RobotArmEnum arm) => Release(arm == RobotArmEnum.Lower ? Hand.Blade1 : Hand.Blade2);

        public bool GoTo(Hand hand, ModuleName station, int slot, RobotPostionEnum position)
        {
            SetTarget(hand, station);
            return Run(RobotActionEnum.GoTo, station, slot, hand, position);
        }

        public bool MapWafer(ModuleName station) => Run(RobotActionEnum.MapWafer, station);

        public bool Pick(Hand hand, string station, int slot) => Transfer(RobotActionEnum.PickWafer, hand, station, slot);

        public bool PickEx(Hand hand, string station, int slot, int x, int y, int z) => Transfer(RobotActionEnum.PickWafer, hand, station, slot, x, y, z);

        public bool Place(Hand hand, string station, int slot) => Transfer(RobotActionEnum.PlaceWafer, hand, station, slot);

        public bool PlaceEx(Hand hand, string station, int slot, int x, int y, int z, int option = 0) => Transfer(RobotActionEnum.PlaceWafer, hand, station, slot, x, y, z, option);

        public bool Swap(Hand hand, string station, int slot) => Transfer(RobotActionEnum.SwapWafer, hand, station, slot);

        public bool SwapEx(Hand hand, string station, int slot, int x, int y, int z) => Transfer(RobotActionEnum.SwapWafer, hand, station, slot, x, y, z);

        /// <summary>手臂上晶圆传感器的状态 (驱动给出)</summary>
        public abstract RobotArmWaferStateEnum GetWaferState(RobotArmEnum arm);

        protected abstract bool fClear(object[] param);
        protected abstract bool fError(object[] param);
        protected abstract bool fReset(object[] param);
        protected abstract bool fResetToReady(object[] param);
        protected abstract bool fStartInit(object[] param);
        protected abstract bool fStartGoTo(object[] param);
        protected abstract bool fStartGrip(object[] param);
        protected abstract bool fStartUnGrip(object[] param);
        protected abstract bool fStartMapWafer(object[] param);
        protected abstract bool fStartPickWafer(object[] param);
        protected abstract bool fStartPlaceWafer(object[] param);
        protected abstract bool fStartSwapWafer(object[] param);
        protected abstract bool fStartTransferWafer(object[] param);
        protected abstract bool fStartExtendForPick(object[] param);
        protected abstract bool fStartExtendForPlace(object[] param);
        protected abstract bool fStartRetractFromPick(object[] param);
        protected abstract bool fStartRetractFromPlace(object[] param);
        protected abstract bool fStartReadData(object[] param);
        protected abstract bool fStartSetParameters(object[] param);

        /// <summary>停止当前动作 (RobotEntity 未覆写, 故非抽象); 返回 false 则状态不变</summary>
        protected virtual bool fStop(object[] param)
        {
            return true;
        }
    }
}






namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot
{
    /// <summary>
    /// 占位替身: 外部 Aligner 设备, 无驱动协议资料; 只有调用方用到的成员, 动作一律返回 false 并说明原因.
    /// (src 中 "Aligner" 设备未被创建, GetDevice&lt;Aligner&gt; 得到 null.)
    /// </summary>
    public class Aligner
    {
        const string NoDriver = "Aligner stand-in has no driver";

        public bool Busy { get; protected set; }

        public bool Moving { get; protected set; }

        public bool Error { get; protected set; }

        public bool Communication { get; protected set; }

        public bool Init(out string reason)
        {
            reason = NoDriver;
            return false;
        }

        public bool Home(out string reason)
        {
            reason = NoDriver;
            return false;
        }

        public bool LiftUp(out string reason)
        {
            reason = NoDriver;
            return false;
        }

        public bool Release(Hand hand, out string reason)
        {
            reason = NoDriver;
            return false;
        }

        public bool Align(double angle, out string reason)
        {
            reason = NoDriver;
            return false;
        }
    }

    /// <summary>using static 的目标 (RobotGoto.cs, RobotReset.cs), 未使用成员</summary>
    public static class CoolChamberBase
    {
    }
}
