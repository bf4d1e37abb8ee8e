// 替身: 外部框架 Aitex.Sorter.Common (手臂/搬送/FOUP/指示灯枚举) 与 MECF.Framework.Common.Schedulers 的替代实现
using System;

namespace Aitex.Sorter.Common
{
    /// <summary>
    /// 手臂. Blade1 = 0 (槽 0, 下臂), Blade2 = 1 (槽 1, 上臂), 2 = 双臂. 其余写法为同值别名:
    /// A/Hand1WithWafer/RB1 = Blade1; B/Hand2/AutoMapBlade2 = Blade2; AB/Both/Blade1_2/Dual/Align = 双臂;
    /// Blade0 (StaticTransfer 用作 Blade1 之外的另一只手) = Blade2.
    /// </summary>
    public enum Hand
    {
        Blade1 = 0,
        A = Blade1,
        Hand1WithWafer = Blade1,
        RB1 = Blade1,
        Blade2 = 1,
        B = Blade2,
        Hand2 = Blade2,
        AutoMapBlade2 = Blade2,
        Blade0 = Blade2,
        Both = 2,
        AB = Both,
        Blade1_2 = Both,
        Dual = Both,
        Align = Both,
    }

    public enum DeviceState
    {
        Offline,
        Error,
        Busy,
        Idle,
    }

    /// <summary>搬送方式: 单片 (Single/OneAccess/Move 同值) 与双片的几种走法</summary>
    public enum MoveType
    {
        Single = 0,
        OneAccess = Single,
        Move = Single,
        TwoAccess = 1,
        AllAccess = 2,
        OneArm = 3,
        TwoArm = 4,
    }

    [Flags]
    public enum MoveOption
    {
        none = 0,
        Align = 1,
        AlignOption1 = 2,
        AlignOption2 = 4,
        BackSide = 8,
        CheckFlip = 16,
    }

    /// <summary>对接状态: Undock/NONE = UnDock, OnDock/LOAD = Docked</summary>
    public enum FoupDockState
    {
        UnDock = 0,
        Undock = UnDock,
        NONE = UnDock,
        Docked = 1,
        OnDock = Docked,
        LOAD = Docked,
        Error = 2,
    }

    public enum FoupDoorState
    {
        Open,
        Closed,
        Error,
    }

    /// <summary>夹紧状态: Clamp = Close; Unknown 为读到状态前的初值</summary>
    public enum FoupClampState
    {
        Unknown = 0,
        Open = 1,
        Close = 2,
        Clamp = Close,
        Error = 3,
    }

    /// <summary>指示灯状态; EfemEntity 以 (IndicatorState)1 表示点亮</summary>
    public enum IndicatorState
    {
        Off = 0,
        On = 1,
        Blink = 2,
    }

    /// <summary>using static 的目标 (SorterCycleManager.cs), 未使用成员</summary>
    public static class ProcessJobCollection
    {
    }

    /// <summary>using static 的目标 (SorterCycleManager.cs), 未使用成员</summary>
    public static class ProcessModuleCollection
    {
    }
}


namespace MECF.Framework.Common.Schedulers
{
    /// <summary>搬送类型 (SchedulerModule 只作参数类型, 未用成员)</summary>
    public enum EnumTransferType
    {
    }

    /// <summary>调度用的位置与槽</summary>
    public class SlotItem
    {
        public int Module { get; }

        public int Slot { get; }

        public SlotItem(int module, int slot)
        {
            Module = module;
            Slot = slot;
        }
    }
}
