/*
 * Drives the EFEM robot through one batch of wafer moves at a time, on top of the shared
 * RouteManager1 instance. PostMoveItems packs the moves into a SchedulerItem and tries to post
 * them. RunSchedulers runs again on every IsAvailable read; it moves the batch from Init to
 * Running once the manager accepts the message, and to End once every destination slot holds a
 * wafer. _entityTaskToken records which manager message is outstanding, CheckTaskDone uses it to
 * judge completion, and ResetTask clears both the token and the batch.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.FSM;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using briteDor.tool;
using Aitex.Core.RT.Log;

namespace briteDor.Modules
{
    /// <summary>
    /// One posted batch: the manager message to send, a target module, the queued moves and the
    /// batch's progress (Init, Running or End).
    /// </summary>
    class SchedulerItem
    {
        public RouteManager1.MSG MoveType { get; set; }
        public ModuleName target { get; set; }
        public Queue<SchedulerEfemRobot.MoveItem> moveList { get; set; }
        public RState Status { get; set; }
    }

    public class SchedulerEfemRobot : SchedulerModule
    {
        private RouteManager1 _entity = null;
        private SchedulerItem _currentScheduler = null;
        /// <summary>
        /// Holds either TOKEN_NONE or an MSG value cast to int; CheckTaskDone switches on both
        /// enums' values together, so their constants cannot coincide or the switch would not
        /// compile.
        /// </summary>
        private int _entityTaskToken = (int)RouteManager1.RobotTokenPrefix.TOKEN_NONE;
        public ModuleName PreviousTarget { get; set; }

        public override bool IsAvailable
        {
            get
            {
                // Reading this property has side effects. && short-circuits, so RunSchedulers,
                // which may post the batch or mark it ended, runs only when the manager is idle
                // and CheckTaskDone returned true; a null batch counts as available.
                return _entity.IsIdle && CheckTaskDone() && RunSchedulers();
            }
        }

        public override bool IsOnline { get { return true; } }

        public override bool IsError { get { return _entity.IsError; } }

        public override bool IsIdle { get { return _entity.IsIdle; } }

        public RState RobotStatus
        {
            get
            {
                switch(_entity.Robot.RobotState)
                {
                    case RobotStateEnum.Error: return RState.Failed;
                    case RobotStateEnum.Idle: return RState.End;
                    case RobotStateEnum.Stopped: return RState.Init;
                    default: return RState.Running;
                }
            }
        }

        public SchedulerEfemRobot(): base(ModuleName.Robot.ToString())
        {
            _entity = Singleton<RouteManager1>.Instance.GetRT();
            PreviousTarget = ModuleName.System;
        }

        public bool Monitor()
        {
            return true;
        }

        /// <summary>
        /// Any token without a case leaves bDone false. Pick and place finish when every
        /// destination slot holds a wafer, while home and goto also need the manager's
        /// acknowledgement and an idle manager. On completion the base task is logged once and
        /// reset to None.
        /// </summary>
        public bool CheckTaskDone()
        {
            bool bDone = false;
            switch (_entityTaskToken)
            {
                case (int)RouteManager1.RobotTokenPrefix.TOKEN_NONE: bDone = true; break;
                case (int)RouteManager1.MSG.PICK_EFEM_WAFER:
                case (int)RouteManager1.MSG.PLACE_EFEM_WAFER:
                    bDone = IsAllWafersArrived();
                    break;
                case (int)RouteManager1.MSG.HOME_ROBOT:
                    bDone = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
                case (int)RouteManager1.MSG.GOTO_TARGET:
                    bDone = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
            }

            if (bDone && _task != TaskType.None)
            {
                LogTaskDone(_task, "");
                _task = TaskType.None;
            }

            return bDone;
        }

        public bool PostMoveItems(MoveItem[] items)
        {
            // An empty array creates nothing, so any earlier batch stays current and RunSchedulers
            // acts on it; the method returns true either way.
            if(items.Length > 0)
            {
                _currentScheduler = new SchedulerItem();
                _currentScheduler.moveList = new Queue<MoveItem>();
                _currentScheduler.Status = RState.Init;
                foreach (var move in items)
                {
                    // Slots are stored zero-based and logged one-based, so SourceSlot 0 appears as
                    // Slot 1.
                    LogObject.Info(ModuleName.Robot.ToString(), string.Format("Post Moving Item: {0} Slot {1} => {2} Slot {3}", 
                        move.SourceModule, move.SourceSlot + 1, move.DestinationModule, move.DestinationSlot + 1
                        ));
                    // The message comes from the first item only: a pick gives PICK_EFEM_WAFER,
                    // and a place or a plain Move both give PLACE_EFEM_WAFER. target is
                    // overwritten on each pass, so it ends as the last item's Module.
                    _currentScheduler.MoveType = items.First().TransferType == EnumMoveType.Pick ?
                        RouteManager1.MSG.PICK_EFEM_WAFER : RouteManager1.MSG.PLACE_EFEM_WAFER;
                    _currentScheduler.target = move.Module;
                    _currentScheduler.moveList.Enqueue(move);
                }
            }

            RunSchedulers();
            return true;
        }

        private bool RunSchedulers()
        {
            if (_currentScheduler == null)
                return true;

            if (_entity.IsIdle)
            {
                if (_currentScheduler.Status == RState.Init)
                {
                    foreach (var move in _currentScheduler.moveList)
                    {
                        LogObject.Info(ModuleName.Robot.ToString(),
                            string.Format("EFEM Robot Moving Items: {0} Slot {1} => {2} Slot {3}",
                            move.SourceModule, move.SourceSlot + 1, move.DestinationModule, move.DestinationSlot + 1
                            ));
                    }

                    // If the manager refuses the message, Status stays Init and the token is
                    // cleared, so the next idle call posts the same queue again.
                    if (_entity.CheckToPostMessage((int)_currentScheduler.MoveType, _currentScheduler.moveList))
                    {
                        _currentScheduler.Status = RState.Running;
                        _entityTaskToken = (int)_currentScheduler.MoveType;
                    }
                    else
                        _entityTaskToken = (int)RouteManager1.RobotTokenPrefix.TOKEN_NONE;
                }
                else if (_currentScheduler.Status == RState.Running)
                {
                    if (IsAllWafersArrived())
                    {
                        if (_entityTaskToken == (int)RouteManager1.MSG.PICK_EFEM_WAFER ||
                            _entityTaskToken == (int)RouteManager1.MSG.PLACE_EFEM_WAFER)
                        {
                            _entityTaskToken = (int)RouteManager1.RobotTokenPrefix.TOKEN_NONE;
                        }
                        _currentScheduler.Status = RState.End;
                    }
                }
            }

            return _currentScheduler.Status == RState.End;
        }

        /// <summary>
        /// A destination counts as arrived once WaferManager no longer reports it empty. Example:
        /// with moves to slots 0 and 1 and only slot 0 filled, the loop returns false at slot 1. An
        /// empty queue returns true.
        /// </summary>
        private bool IsAllWafersArrived()
        {
            foreach (var item in _currentScheduler.moveList)
            {
                if (Singleton<WaferManager>.Instance.CheckNoWafer(item.DestinationModule, item.DestinationSlot))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Clearing the queue makes IsAllWafersArrived true and setting End makes RunSchedulers
        /// return true, so the scheduler reads as available again once the manager is idle.
        /// </summary>
        public override void ResetTask()
        {
            base.ResetTask();

            _entityTaskToken = (int)RouteManager1.RobotTokenPrefix.TOKEN_NONE;
            if(_currentScheduler != null)
            {
                _currentScheduler.moveList.Clear();
                _currentScheduler.Status = RState.End;
            }
        }

        [DataContract]
        [Serializable]
        public class MoveItem : IDeviceData
        {
            [DataMember]
            public ModuleName SourceModule { get; set; }

            [DataMember]
            public int SourceSlot { get; set; }

            [DataMember]
            public ModuleName DestinationModule { get; set; }

            [DataMember]
            public int DestinationSlot { get; set; }

            [DataMember]
            public Hand RobotHand { get; set; }

            /// <summary>
            /// Gives the non-robot end of the move: a move out of the TM or EFEM robot reports its
            /// destination, and any other move reports its source.
            /// </summary>
            public ModuleName Module
            {
                get
                {
                    return (ModuleHelper.IsTMRobot(SourceModule) || ModuleHelper.IsEfemRobot(SourceModule))? DestinationModule : SourceModule;
                }
            }

            public EnumMoveType TransferType
            {
                get
                {
                    // The source is tested first, so a move between two robots counts as Place.
                    // Example: robot to station is Place, station to robot is Pick, station to
                    // station is Move.
                    if (ModuleHelper.IsTMRobot(SourceModule) || ModuleHelper.IsEfemRobot(SourceModule))
                        return EnumMoveType.Place;
                    else if (ModuleHelper.IsTMRobot(DestinationModule) || ModuleHelper.IsEfemRobot(DestinationModule))
                        return EnumMoveType.Pick;
                    else
                        return EnumMoveType.Move;
                }
            }

            public MoveItem(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot, Hand robotHand)
            {
                SourceModule = sourceModule;
                SourceSlot = sourceSlot;
                DestinationModule = destinationModule;
                DestinationSlot = destinationSlot;
                RobotHand = robotHand;
            }

            public void Update(IDeviceData data)
            {
            }
        }
    }
}
