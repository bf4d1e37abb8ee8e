/*
 * Base scheduler for one module. It keeps one current task, the robot, transfer type and slot of a
 * transfer in progress, and for each slot the time of the last wafer arrival. WaitTransfer opens a
 * transfer; PostTransfer or StopWaitTransfer closes it by clearing the robot and task and stamping
 * the arrival time of the slot saved by WaitTransfer. Readiness checks and process steps return
 * true unless overridden, and the state getters return false.
 */
using Aitex.Sorter.Common;
using briteDor.FSM;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace briteDor.Modules
{
    public class WaferMoveArgs : EventArgs
    {
        public ModuleName SrcModule { get; set; }
        public int SrcSlot { get; set; }
        public ModuleName DstModule { get; set; }
        public int DstSlot { get; set; }

        public WaferMoveArgs(ModuleName sourceModule, int sourceSlot, ModuleName dstModule, int dstSlot)
        {
            SrcModule = sourceModule;
            SrcSlot = sourceSlot;
            DstModule = dstModule;
            DstSlot = dstSlot;
        }
    }

    public class SchedulerModule
    {
        public enum SlotStatus
        {
            ReadyIn,
            ReadOut,
            Busy
        }

        /// <summary>
        /// Preprocess = 6 matches the value implicit counting already gives after PostTransfer = 5;
        /// the members after it keep counting up from 6.
        /// </summary>
        public enum TaskType
        {
            None = 0,
            PrepareTransfer = 1,
            Pick,
            Place,
            PickAndPlace,
            PostTransfer,

            Preprocess = 6, // 预处理 = 回原点
            Process, // 工艺
            PostProcess, // 后处理 = 取片

            IdlePurgeProcess,
            IdleCleanProcess,

            PreJobProcess,//翻片
            CompleteJobProcess, //工艺完成时判断是否翻片

            OpenCover,
            CloseCover,
            Load,
            Unload,
            Align,
            TransferTarget,
            Cooling,
            Heating,

            Map, // 晶圆映射
            Goto, // 回初始位置获取Pin信息
            Flip, // 翻片
        }

        protected TaskType _task = TaskType.None;
        protected MECF.Framework.Common.Equipment.ModuleName _inProcessRobot;
        protected EnumTransferType _inTransferType;
        protected int _inTransferSlot;
        protected string _module;

        public ModuleName Module { get { return ModuleHelper.Converter(_module); } }

        /// <summary>
        /// These get-only auto-properties return false in the base, so a subclass must override
        /// them to report anything else.
        /// </summary>
        public virtual bool IsAvailable { get; }

        public virtual bool IsOnline { get; }

        public virtual bool IsIdle { get; }

        public virtual bool IsError { get; }

        public virtual bool IsAtm { get { return true; } }

        public virtual bool IsVac { get { return false; } }

        public int InTransferSlot { get { return _inTransferSlot; } }

        public Dictionary<int, DateTime> WaferArriveTicks { get; set; }

        public SchedulerModule(string module)
        {
            _module = module;
            // Only slots 0 to 3 are seeded, each with the construction time. Reading any other
            // slot through WaferArrivedTicks throws KeyNotFoundException until WaferArrived or
            // StopWaitTransfer writes it, because the indexer setter adds missing keys.
            WaferArriveTicks = new Dictionary<int, DateTime>() { { 0, DateTime.Now }, { 1, DateTime.Now }, { 2, DateTime.Now }, { 3, DateTime.Now } };
        }

        protected void LogTaskStart(TaskType cmd, string message)
        {
            LogObject.Info(ModuleName.System.ToString(), string.Format("Task start:{0}, {1}, {2}", _module, cmd, message));
        }

        protected void LogTaskDone(TaskType cmd, string message)
        {
            LogObject.Info(ModuleName.System.ToString(), string.Format("Task done:{0}, {1}, {2}", _module, cmd, message));
        }

        public virtual void ResetTask()
        {
            _task = TaskType.None;
        }

        /// <summary>
        /// Overwrites whatever task _task already holds without checking it, so the latest call
        /// wins; always returns true.
        /// </summary>
        public bool WaitTransfer(ModuleName robot, EnumTransferType transferType, int slot)
        {
            _task = TaskType.TransferTarget;
            _inProcessRobot = robot;
            _inTransferType = transferType;
            _inTransferSlot = slot;

            LogTaskStart(_task, string.Format("Note {0} in transfer", robot));

            return true;
        }

        /// <summary>
        /// True only while the given robot holds the open transfer; the second overload also
        /// requires the same transfer direction.
        /// </summary>
        public bool IsWaitTransfer(ModuleName robot)
        {
            return _task == TaskType.TransferTarget && _inProcessRobot == robot;
        }

        public bool IsWaitTransfer(ModuleName robot, EnumTransferType transferType)
        {
            return _task == TaskType.TransferTarget && _inProcessRobot == robot && _inTransferType == transferType;
        }

        /// <summary>
        /// Logs with the task before clearing it, then stamps the slot saved by WaitTransfer;
        /// without an earlier WaitTransfer that slot is 0.
        /// </summary>
        public virtual bool StopWaitTransfer(ModuleName robot)
        {
            LogTaskDone(_task, string.Format("Note {0} transfer complete", robot));
            _inProcessRobot = ModuleName.System;
            _task = TaskType.None;
            WaferArriveTicks[_inTransferSlot] = DateTime.Now;
            return true;
        }

        public bool HasWafer(int slot)
        {
            return WaferManager.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public bool NoWafer(int slot)
        {
            return WaferManager.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        public virtual bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            return true;
        }

        public virtual bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return true;
        }

        public virtual bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return true;
        }

        /// <summary>
        /// Both overloads ignore their extra arguments and only end the wait.
        /// </summary>
        public virtual bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            return true;
        }

        public virtual bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);
            return true;
        }

        public virtual bool Cooling(int coolingTime)
        {
            return true;
        }

        public virtual bool Align(float time)
        {
            return true;
        }

        public virtual bool Preheating(float temperature)
        {
            return true;
        }

        /// <summary>
        /// Base modules return the same fixed SlotItem for both ready-out and ready-in queries.
        /// </summary>
        public virtual SlotItem GetReadyOutSlot()
        {
            return new SlotItem(0, -1);
        }

        public virtual SlotItem GetReadyInSlot()
        {
            return new SlotItem(0, -1);
        }

        public virtual int TimeToReady { get { return int.MaxValue; } }

        /// <summary>
        /// These are public delegate fields, not events, so any holder can assign or invoke them;
        /// nothing in this class raises them.
        /// </summary>
        public EventHandler<WaferMoveArgs> EventWaferArrived;
        public EventHandler<WaferMoveArgs> EventWaferLeaved;

        public virtual void WaferArrived(int slot)
        {
            WaferArriveTicks[slot] = DateTime.Now;
        }

        /// <summary>
        /// Despite the name, returns the milliseconds since the slot's last stamp, truncated to
        /// long: a stamp 1.5 s old gives 1500.
        /// </summary>
        public virtual long WaferArrivedTicks(int slot)
        {
            return (long)(DateTime.Now - WaferArriveTicks[slot]).TotalMilliseconds;
        }
    }
}
