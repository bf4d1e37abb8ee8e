/*
 * Runs a robot pick from a load lock as a step sequence chosen by TaskEnum: G1 checks then moves,
 * GB first queries the blade's wafer presence, and G4 grips, moves to the retracted pick position
 * and confirms wafers on the blade. Callers set Source, Slot, Blade and TaskEnum, call Start once,
 * then poll Monitor until the returned state settles. Before any move, CheckBeforePick runs the
 * motion interlock for the source module and compares the wafer records with the presence sensors.
 * After the pick, CheckAfterPick confirms the wafers on the blade. The sensor helpers fall back to
 * the wafer records in simulator mode and for every module other than the robot.
 */
using Aitex.Core.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices;
using briteDor.FSM;
using briteDor.Modules.EFEMs.Tasks;
using briteDor.tool;
using log4net;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using System.Threading;
using System.Xml.Serialization;
using EV = briteDor.tool.EV;
using LoadPortBase = MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Modules.EFEMs.Routine
{
    public partial class PickExtendRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Slot is the first target slot; for multi-slot hands the checks also use Slot+1, Slot+2
        /// and so on, one per blade slot.
        /// </summary>
        public ModuleName Source { get; set; }
        public int Slot { get; set; }
        public Hand Blade { get; set; }
        /// <summary>
        /// Selects the step chain in Monitor; Start rejects ParamNg, and Monitor fails for any
        /// value other than G1, GB and G4.
        /// </summary>
        public MpntTaskEnum TaskEnum { get; set; }
        protected bool MultiWaferSize = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MultiWaferSize") ?? false;
        private LoadPort _lpDevice = null;
        private SCConfigItem _scPickTimeout = null;
        public RobotBaseDevice robot;
        /// <summary>
        /// Milliseconds, set by Start from the pick time limit in seconds (for example 30 becomes
        /// 30000), and passed to every step in Monitor.
        /// </summary>
        private int _timeout = 0;
        protected bool NeedRobotGripAndUngrip = SC.GetValue<bool>("System.EnableRobotGripAndUngrip");
        private int _axisTimeout = 0;
        private int _axisSpeed = 0;
        public double WaitForPickTime = 0;
        /// <summary>
        /// Read once when the instance is created; only when true are the axis timeout and speed
        /// settings loaded.
        /// </summary>
        protected readonly bool HaveMotionAxis = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MotionAxisInstalled") ?? false;
        /// <summary>
        /// Read when the instance is created and passed as the third argument of the robot's
        /// CheckWaferIsPresence query.
        /// </summary>
        private int _existInterval = SC.GetValue<int>("Robot.Robot.ExistInterval");

        protected MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.Aligner aligner = null;
        /// <summary>
        /// Looks up the robot and aligner devices by fixed names and reads the pick time limit;
        /// Start reads the limit and axis settings again, so configuration changes take effect on
        /// each run.
        /// </summary>
        public PickExtendRoutine(ModuleName module) : base(module)
        {
            robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            aligner = DEVICE.GetDevice<Aligner>("Aligner");
            _scPickTimeout = SC.GetConfigItem("Robot.TimeLimitForPickWafer");
            if (HaveMotionAxis)
            {
                _axisTimeout = SC.GetValue<int>("MotionAxis.MoveTimeout");
                _axisSpeed = SC.GetValue<int>("MotionAxis.AutoSpeed");
            }
        }
        /// <summary>
        /// Step identifiers handed to Runner; the G4 chain reuses RobotGoto as the identifier of
        /// its retracted move.
        /// </summary>
        public enum PickExtendStep
        {
            CheckBladeWaferIsExist,
            CheckBeforePick,
            RobotGoto,
            WaitRobotMotion,
            GripRobotBlade,
            CheckAfterPick,
            WaitRobotReady,
            CheckRobotNoBusy,
        }

        /// <summary>
        /// Validates and arms the routine. Reset comes first, then configuration is reloaded, and
        /// the timeout is derived before any failure return. Only a load-lock source with a
        /// TaskEnum other than ParamNg reaches Runner.Start.
        /// </summary>
        public RState Start(params object[] objs)
        {
            Reset();
            _scPickTimeout = SC.GetConfigItem("Robot.TimeLimitForPickWafer");
            if (HaveMotionAxis)
            {
                _axisTimeout = SC.GetValue<int>("MotionAxis.MoveTimeout");
                _axisSpeed = SC.GetValue<int>("MotionAxis.AutoSpeed");
            }
            _timeout = _scPickTimeout.IntValue * 1000;
            // Both conditions fail immediately without starting Runner, so Monitor should not be
            // polled after this returns Failed.
            if (!ModuleHelper.IsLoadLock(Source) || TaskEnum == MpntTaskEnum.ParamNg)
            {
                return RState.Failed;
            }

            return Runner.Start(ModuleName.Robot, "Robot");
        }
        /// <summary>
        /// The chain is rebuilt on every call, so progress through it must be kept by Runner
        /// between calls. The method returns Runner.Status, except for an unknown TaskEnum, which
        /// returns Failed.
        /// </summary>
        public RState Monitor()
        {
            switch (TaskEnum)
            {
                case MpntTaskEnum.G1:
                    // G1: the interlock and wafer checks run as a check-only step, then the robot
                    // moves and WaitRobotMotion waits for ready.
                    Runner.Run(PickExtendStep.CheckBeforePick, NullFun, CheckBeforePick, _timeout)
                            .End(PickExtendStep.RobotGoto, RobotGoto, WaitRobotMotion, _timeout);
                    break;
                case MpntTaskEnum.GB:
                    // GB: the blade presence query comes first and is confirmed by the robot
                    // becoming ready; then the pre-pick checks and the move follow.
                    Runner.Run(PickExtendStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, WaitRobotReady, _timeout)
                          .Run(PickExtendStep.CheckBeforePick, NullFun, CheckBeforePick, _timeout)
                          .End(PickExtendStep.RobotGoto, RobotGoto, WaitRobotReady, _timeout);
                    break;
                case MpntTaskEnum.G4:                
                    // G4: the grip is confirmed by the robot no longer being busy, then the
                    // retracted move, the presence query and the post-pick sensor check follow.
                    Runner.Run(PickExtendStep.GripRobotBlade, GripRobotBlade, CheckRobotNoBusy, _timeout)
                          .Run(PickExtendStep.RobotGoto, RobotGotoPickRetracted, WaitRobotMotion, _timeout)
                          .Run(PickExtendStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, WaitRobotReady, _timeout)
                          .End(PickExtendStep.CheckAfterPick, NullFun, CheckAfterPick, _timeout);
                    break;
                default:
                    return RState.Failed;
            }
            return Runner.Status;
        }
        /// <summary>
        /// Completion check for the grip step; it passes as soon as the robot reports not busy and
        /// logs only on that pass.
        /// </summary>
        private bool CheckRobotNoBusy()
        {
            if (!robot.IsBusy)
            {
                LogObject.Info("robot", "is not busy");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Readiness test shared by several steps; it logs once when it passes and returns false
        /// silently otherwise.
        /// </summary>
        private bool WaitRobotReady()
        {
            if (robot.IsReady())
            {
                LogObject.Info("robot", "is ready");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the hand to a blade number: Blade1 sends Blade1's value, and every other hand, Dual
        /// included, sends Blade2's. The robot's boolean result is returned unchanged.
        /// </summary>
        private bool CheckBladeWaferIsExist()
        {
            if (robot.ReadParameter(new object[] { "CheckWaferIsPresence", Blade == Hand.Blade1 ? (int)Hand.Blade1: (int)Hand.Blade2, _existInterval }) == false)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Verifies that the blade holds wafers after the pick. The first empty slot logs an error,
        /// posts NoWaferInRobot and returns false.
        /// </summary>
        private bool CheckAfterPick()
        {
            switch (Blade)
            {
                case Hand.Blade1:
                    if (!CheckSensorHasWafer(ModuleName.Robot, (int)Blade))
                    {
                        LogObject.Error("Robot", string.Format("{0} not Has Wafer", Blade));
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.NoWaferInRobot);
                        return false;
                    }
                    break;
                case Hand.Blade2:
                    // Robot slots are numbered from Blade2's value, one per Blade2 slot; outside
                    // simulator mode every nonzero slot reads the single Blade2 sensor.
                    for (int i = 0; i < robot.Blade2Slots; i++)
                    {
                        if (!CheckSensorHasWafer(ModuleName.Robot, (int)Hand.Blade2 + i))
                        {
                            LogObject.Error("Robot", string.Format("{0} {1} not Has Wafer", Blade, i));
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.NoWaferInRobot);
                            return false;
                        }

                    }
                    break;
                default:
                    // Dual and any other hand check robot slots 0 through Blade2Slots; with
                    // Blade2Slots = 1, slot 0 reads the Blade1 sensor and slot 1 reads the Blade2
                    // sensor.
                    for (int i = 0; i < robot.Blade2Slots + 1; i++)
                    {
                        if (!CheckSensorHasWafer(ModuleName.Robot, i))
                        {
                            LogObject.Error("Robot", string.Format("{0} {1} not Has Wafer", Blade, i));
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.NoWaferInRobot);
                            return false;
                        }

                    }
                    break;
            }
            return true;
        }
        /// <summary>
        /// Same readiness test as WaitRobotReady, used after motion commands.
        /// </summary>
        private bool WaitRobotMotion()
        {
            if (robot.IsReady())
            {
                LogObject.Info("robot", "is ready");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Pre-pick gate run before the robot moves. The interlock must pass first; then, for each
        /// slot the hand covers, the source must hold an arrived wafer and the robot slot must be
        /// empty in both the records and the sensors. The first failure posts an event or warning
        /// and returns false.
        /// </summary>
        private bool CheckBeforePick()
        {
            string reason;
            // The interlock reason is discarded, so an interlock failure posts no event from this
            // method.
            if (CheckRobotMotionInterlock(Source, Slot, out reason) == false)
            {
                return false;
            }

            switch (Blade)
            {
                case Hand.Blade1:
                    // In online mode a load-lock source gets an arrived wafer record created
                    // instead of checked, so the target-empty event cannot fire for it.
                    if (ModuleHelper.IsLoadLock(Source) && Singleton<EfemEntity>.Instance.IsOnlineMode)
                        Singleton<WaferManager>.Instance.CreateWafer(Source, Slot, WaferStatus.Arrived, WaferType.Normal);
                    else if (!Singleton<WaferManager>.Instance.CheckWafer(Source, Slot, WaferStatus.Arrived))
                    {
                        // The displayed slot is 1-based and two digits, so Slot 4 shows as 05
                        // after the module name.
                        EV.PostMessage(ModuleName.System.ToString(),EventEnum.NoWaferInTarget,string.Format("target {0}{1:D2}",Source.ToString(),Slot+1));
                        return false;
                    }
                    // The record and the physical sensor must both report the blade empty; either
                    // one alone fails with HasWaferInRobot.
                    if (!Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Robot, 0, WaferStatus.NoWafer))
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.HasWaferInRobot);
                        return false;
                    }
                    if(!CheckSensorNoWafer(ModuleName.Robot, 0))
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.HasWaferInRobot);
                        return false;
                    }
                    // Buffer sources additionally need their sensor (or record, in simulator mode)
                    // to show a wafer in the slot.
                    if (ModuleHelper.IsBuffer(Source) && !CheckSensorHasWafer(Source, Slot))
                    {
                        EV.PostWarningLog(Source.ToString(), $"Can not pick wafer from buffer, Buffer slot has no wafer.");
                        return false;
                    }
                    break;
                case Hand.Blade2:
                    // Accumulated with &= across the slots, so one missing arrived record fails
                    // after the loop, once all robot slots are checked.
                    bool sourceHasWafers = true;
                    for (int i = 0; i < robot.Blade2Slots; i++)
                    {
                        // Creation for slot i happens before the robot checks of that iteration,
                        // so records made for earlier slots stay in place if a later check fails.
                        if (ModuleHelper.IsLoadLock(Source) && Singleton<EfemEntity>.Instance.IsOnlineMode)
                            Singleton<WaferManager>.Instance.CreateWafer(Source, Slot + i, WaferStatus.Arrived, WaferType.Normal);
                        else
                            sourceHasWafers &= Singleton<WaferManager>.Instance.CheckWafer(Source, Slot + i, WaferStatus.Arrived);

                        if (!Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Robot, (int)Hand.Blade2 + i, WaferStatus.NoWafer))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.HasWaferInRobot);
                            return false;
                        }
                        if (!CheckSensorNoWafer(ModuleName.Robot, (int)Hand.Blade2+i))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.HasWaferInRobot);
                            return false;
                        }

                        // For a buffer source the accumulator is overwritten by the sensor result
                        // and a miss returns at once with a warning.
                        if (ModuleHelper.IsBuffer(Source))
                        {
                            sourceHasWafers = CheckSensorHasWafer(Source, Slot + i);
                            if (!sourceHasWafers)
                            {
                                EV.PostWarningLog(Source.ToString(), $"Can not pick wafer from buffer, Buffer slot has no wafer.");
                                return false;
                            }
                        }

                    }
                    if (!sourceHasWafers)
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.NoWaferInTarget, string.Format("target {0}{1:D2}", Source.ToString(), Slot+1));
                        return false;
                    }
                    break;
                default:
                    // Dual and any other hand cover Blade2Slots+1 consecutive slots starting at
                    // Slot, paired with robot slots 0 upward.
                    bool allSlotsHaveWafers = true;
                    for (int i = 0; i < robot.Blade2Slots+1; i++)
                    {
                        if (ModuleHelper.IsLoadLock(Source) && Singleton<EfemEntity>.Instance.IsOnlineMode)
                            Singleton<WaferManager>.Instance.CreateWafer(Source, Slot + i, WaferStatus.Arrived, WaferType.Normal);
                        else
                            allSlotsHaveWafers &= Singleton<WaferManager>.Instance.CheckWafer(Source, Slot + i, WaferStatus.Arrived);
                        if (!Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Robot, i, WaferStatus.NoWafer))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.HasWaferInRobot);
                            return false;
                        }
                        if(!CheckSensorNoWafer(ModuleName.Robot, i))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.HasWaferInRobot);
                            return false;
                        }
                        // The buffer sensor check applies only when the hand is exactly Dual, not
                        // to other hands that fall into this branch.
                        if (ModuleHelper.IsBuffer(Source)&&Blade==Hand.Dual)
                        {
                            allSlotsHaveWafers &= CheckSensorHasWafer(Source, Slot+i);
                            if (!allSlotsHaveWafers)
                            {
                                EV.PostWarningLog(Source.ToString(), $"Can not pick wafer from buffer, Buffer slot has no wafer.");
                                return false;
                            }
                        }

                    }
                    if (!allSlotsHaveWafers)
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.NoWaferInTarget, string.Format("target {0}{1:D2}", Source.ToString(), Slot+1));
                        return false;
                    }
                    break;
            }


            // Cooling buffers must also have their pins up; the same test already ran in the
            // interlock, so this repeats it after the wafer checks.
            if (ModuleHelper.IsCoolingBuffer(Source))
            {
                if (DEVICE.GetDevice<IoCoolingBuffer>(Source.ToString()).CheckPinUp())
                    return true;

                EV.PostWarningLog(Source.ToString(), $"Can not pick wafer from buffer, buffer isn't pick position.");
                return false;
            }

            return true;
        }

        public void Abort()
        {

        }
        /// <summary>
        /// Checks whether the robot may move to the given module and reports the first blocking
        /// condition through reason. Robot error or not-ready blocks every target; the rest depends
        /// on the module type, and an unrecognised module fails with "error target". The slot
        /// argument is not used in these checks.
        /// </summary>
        protected bool CheckRobotMotionInterlock(ModuleName chamber, int slot,out string reason)
        {
            reason = string.Empty;

            if (robot.RobotState == MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotStateEnum.ERROR)
            {
                reason = $"robot is error.";
                return false;
            }

            if (!robot.IsReady())
            {
                reason = string.Format("robot isn't Ready.");
                return false;
            }

            // Robot readiness is already confirmed above, so the aligner case passes whenever the
            // aligner is not moving.
            if (chamber == ModuleName.Aligner)
            {
                if (aligner.Moving)
                {
                    reason = string.Format("aligner is moving.");
                    return false;
                }

                if (robot.IsReady())
                    return true;

                reason = string.Format("aligner isn't Ready.");
                return false;
            }


            // A load port must allow transfer and have no mapping error; its own reason is wrapped
            // with the port name.
            if (ModuleHelper.IsLoadPort(chamber))
            {
                LoadPortBase.LoadPortBaseDevice lp = DEVICE.GetDevice<LoadPortBase.LoadPortBaseDevice>(chamber.ToString());
                if (!lp.IsEnableTransferWafer(out reason))
                {
                    reason = string.Format(string.Format("{0} isn't Ready.The reason is {1}", chamber, reason));
                    return false;
                }

                if(lp.MapError == true)
                {
                    reason = string.Format("{0} Map has crossed error.", chamber.ToString());
                    return false;
                }

                // LoadPort1 and LoadPort2 each need their SMIF pod-open, pod-present and ready
                // inputs on, tested in that order.
                if (chamber.Equals(ModuleName.LoadPort1))
                {
                    if (!DeviceModel.SensorSMIF1PODOPEN.Value)
                    {
                        reason = string.Format("{0} SMIF1PODOPEN signal is Off.", chamber.ToString());
                        return false;
                    }
                    if (!DeviceModel.SensorSMIF1PODPRESENT.Value)
                    {
                        reason = string.Format("{0} SensorSMIF1PODPRESENT signal is Off,Foup is presence.", chamber.ToString());
                        return false;
                    }
                    if (!DeviceModel.SensorSMIF1READY.Value)
                    {
                        reason = string.Format("{0} SensorSMIF1READY signal is Off.", chamber.ToString());
                        return false;
                    }
                }
                else if (chamber.Equals(ModuleName.LoadPort2))
                {
                    if (!DeviceModel.SensorSMIF2PODOPEN.Value)
                    {
                        reason = string.Format("{0} SMIF2PODOPEN signal is Off.", chamber.ToString());
                        return false;
                    }
                    if (!DeviceModel.SensorSMIF2PODPRESENT.Value)
                    {
                        reason = string.Format("{0} SensorSMIF2PODPRESENT signal is Off,Foup is not presence .", chamber.ToString());
                        return false;
                    }
                    if (!DeviceModel.SensorSMIF2READY.Value)
                    {
                        reason = string.Format("{0} SensorSMIF2READY signal is Off.", chamber.ToString());
                        return false;
                    }
                }

                return true;
            }

            // Load locks decide for themselves, and their reason is passed through unchanged.
            if (ModuleHelper.IsLoadLock(chamber))
                return DEVICE.GetDevice<LoadLockDevice>(chamber.ToString()).IsEnableTransferWafer(out reason);

            // A cooling buffer must be idle and have its pins up.
            if (ModuleHelper.IsCoolingBuffer(chamber))
            {
                IoCoolingBuffer cooler = DEVICE.GetDevice<IoCoolingBuffer>(chamber.ToString());
                if (cooler.Busy)
                {
                    reason = "buffer is not Idle";
                    return false;
                }

                if (cooler.CheckPinUp())
                {
                    return true;

                }
                reason = "buffer pin not up position";
                return false;
            }

            // Reached only by aligner modules other than ModuleName.Aligner, which returned above;
            // these only need to be idle.
            if (ModuleHelper.IsAligner(chamber))
            {
                Aligner aligner = DEVICE.GetDevice<Aligner>(chamber.ToString());
                if (aligner.Busy)
                {
                    reason = "Aligner is not Idle";
                    return false;
                }
                return true;
            }

            reason = "error target";
            return false;
        }


        /// <summary>
        /// True when the slot is empty. Simulator mode and non-robot modules consult the wafer
        /// records; the robot uses its blade sensors.
        /// </summary>
        protected bool CheckSensorNoWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                return Singleton<WaferManager>.Instance.CheckNoWafer(chamber, slot);
            }

            if (chamber != ModuleName.Robot)
                return Singleton<WaferManager>.Instance.CheckNoWafer(chamber, slot);
            // Slot 0 maps to the Blade1 sensor and every other slot to the Blade2 sensor, so slots
            // 1 and 2 both read Blade2.
            return slot == 0 ? !robot.IsWaferPresenceOnBlade1 : !robot.IsWaferPresenceOnBlade2;
        }

        /// <summary>
        /// Mirror of CheckSensorNoWafer, returning true when a wafer is present, with the same
        /// slot-to-sensor mapping on the robot.
        /// </summary>
        protected bool CheckSensorHasWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                return Singleton<WaferManager>.Instance.CheckHasWafer(chamber, slot);
            }


            if (chamber != ModuleName.Robot)
                return Singleton<WaferManager>.Instance.CheckHasWafer(chamber, slot);
            return slot == 0 ? robot.IsWaferPresenceOnBlade1 : robot.IsWaferPresenceOnBlade2;
        }
    }
}
