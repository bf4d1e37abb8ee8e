/*
 * Places wafers from the robot into a station as a chain of steps run by the inherited Runner.
 * Station, Slot, Blade and TaskEnum must be set before Start. Start loads the place timeout,
 * rejects a station that is not a load lock or a ParamNg task, and starts the runner. Monitor then
 * picks a step chain by TaskEnum. Each Run/End call passes a step key, an action, a completion
 * check and the timeout. The check helpers compare WaferManager tracking with the robot's blade
 * sensors and the target station's readiness.
 */
using System;
using briteDor.FSM;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Core.RT.Device;
using briteDor.Modules.EFEMs.Tasks;
using MECF.Framework.Common.Equipment;
using Aitex.Core.Common;
using MECF.Framework.RT.EquipmentLibrary;
using MECF.Framework.Common.SubstrateTrackings;
using briteDor.Devices;
using briteDor.Devices.PA;
using briteDor.tool;
using Aitex.Sorter.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.OperationCenter;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;

namespace briteDor.Modules.EFEMs.Routine
{
    public partial class PlaceExtendRoutine : ModuleRoutineBase,IRoutine
    {
        /// <summary>
        /// Step keys for the Runner calls in Monitor. Reusing a key across task chains is fine
        /// because only one chain runs per Start.
        /// </summary>
        public enum PlaceExtendStep
        {
            CheckBladeWaferIsExist,
            CheckBeforePlace,
            RobotGoto,
            WaitRobotMotion,
            UnGripRobotBlade,
            CheckAfterPlace,
            WaitRobotReady,
            CheckRobotNoBusy
        }
        public LoadPort _lpDevice;
        private RobotGoto robotgoto;
        private WaitRobotMotion waitrobotmotion;
        private UnGripRobotBlade UnGripRobotBlade;
        /// <summary>
        /// Read once per instance from the device definition; a missing value counts as false.
        /// CheckBeforePlace uses it to gate the load-port wafer-size match.
        /// </summary>
        protected bool MultiWaferSize = DeviceDefineManager.Instance.GetValue<bool>("MultiWaferSize") ?? false;
        /// <summary>
        /// Re-reads the config item on every access. Start converts its seconds to milliseconds, so
        /// 30 becomes 30000.
        /// </summary>
        private SCConfigItem _scPlaceTimeout => SC.GetConfigItem("Robot.TimeLimitForPlaceWafer");
        /// <summary>
        /// Stays 0 until Start sets it, so Monitor must not run before Start.
        /// </summary>
        int _timeout = 0;
        int _axisTimeout = 0;
        int _axisSpeed = 0;
        /// <summary>
        /// Field initializers run before the constructor body, so this flag is already set when the
        /// constructor tests it.
        /// </summary>
        protected readonly bool HaveMotionAxis = DeviceDefineManager.Instance.GetValue<bool>("MotionAxisInstalled") ?? false;
        protected Aligner aligner = null;

        public ModuleName Station { get; set; }

        /// <summary>
        /// Evaluated on each access, so a config change applies to the next ungrip without
        /// rebuilding the routine.
        /// </summary>
        protected bool NeedRobotGripAndUngrip => SC.GetValue<bool>("System.EnableRobotGripAndUngrip");

        /// <summary>
        /// Passed as the third argument of the presence-check parameter read in
        /// CheckBladeWaferIsExist.
        /// </summary>
        private int _existInterval => SC.GetValue<int>("Robot.Robot.ExistInterval");

        public int Slot { get; set; }
        public Hand Blade { get; set; }
        public MpntTaskEnum TaskEnum { get; set; }

        private MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase.RobotBaseDevice robot;
        /// <summary>
        /// Resolves the robot and aligner devices once; the motion-axis timeout and speed are
        /// loaded only when an axis is installed.
        /// </summary>
        public PlaceExtendRoutine(ModuleName module) : base(module)
        {
            robot = DEVICE.GetDevice<MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase.RobotBaseDevice>("Robot");
            if (HaveMotionAxis)
            {
                _axisTimeout = SC.GetValue<int>("MotionAxis.MoveTimeout");
                _axisSpeed = SC.GetValue<int>("MotionAxis.AutoSpeed");
            }
            aligner = DEVICE.GetDevice<Aligner>("Aligner");
        }

       public void Abort()
        {

        }

        /// <summary>
        /// Builds the chain for TaskEnum and returns the runner status. P1 uses CheckBeforePlace as
        /// an action and waits for the robot to be ready. PB uses it as the completion check behind
        /// NullFun. Any other TaskEnum builds no chain and just returns the current status.
        /// </summary>
        public RState Monitor()
        {
            switch (TaskEnum)
           {
                case MpntTaskEnum.P1:
                    Runner.Run(PlaceExtendStep.CheckBeforePlace, CheckBeforePlace, fWaitRobotMotion, _timeout)
                       .End(PlaceExtendStep.RobotGoto, fRobotGoto, fWaitRobotMotion, _timeout);
                    break;
                case MpntTaskEnum.PB:
                    Runner.Run(PlaceExtendStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, fWaitRobotMotion, _timeout)
                        .Run(PlaceExtendStep.CheckBeforePlace, NullFun, CheckBeforePlace, _timeout)
                        .Run(PlaceExtendStep.RobotGoto, fRobotGoto, fWaitRobotMotion, _timeout)
                        .End(PlaceExtendStep.UnGripRobotBlade, fUnGripRobotBlade, fWaitRobotMotion, _timeout);
                    break;
                case MpntTaskEnum.P4:
                    // Motion comes first here, then the presence read, then CheckAfterPlace
                    // confirms the blade sensors show no wafer.
                    Runner.Run(PlaceExtendStep.RobotGoto, fRobotGotoPlaceRetract, fWaitRobotMotion, _timeout)//搬出时进行回吸操作
                        .Run(PlaceExtendStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, fWaitRobotMotion, _timeout)
                        .End(PlaceExtendStep.CheckAfterPlace, NullFun, CheckAfterPlace, _timeout);
                    break;
            }
            return Runner.Status;
        }

        /// <summary>
        /// When grip/ungrip is disabled this returns true with no hardware call, so the PB ungrip
        /// step then only waits for the robot to be ready.
        /// </summary>
        private bool fUnGripRobotBlade()
        {
            if (NeedRobotGripAndUngrip)
            {
                if (robot.Release(Blade))
                {
                    LogObject.Info("Robot", "Release wafer");
                    return true;
                }
                else
                {
                    LogObject.Error("Robot", "Cannot release wafer");
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Passes only when every checked robot slot reads empty. On real hardware any nonzero slot
        /// maps to the Blade2 sensor, so each Blade2 iteration reads the same flag. If Blade2Slots
        /// is 4, the default branch checks slots 0 to 4.
        /// </summary>
        private bool CheckAfterPlace()
        {
            switch (Blade)
            {
                case Hand.Blade1:
                    if (!CheckSensorNoWafer(ModuleName.Robot, (int)Blade))
                    {
                        return false;
                    }
                    break;
                case Hand.Blade2:
                    for (int i = 0; i < robot.Blade2Slots; i++)
                    {
                        if (!CheckSensorNoWafer(ModuleName.Robot, (int)Blade + i))
                        {
                            return false;
                        }

                    }
                    break;
                default:
                    for (int i = 0; i < robot.Blade2Slots+1; i++)
                    {
                        if (!CheckSensorNoWafer(ModuleName.Robot, i))
                        {
                            return false;
                        }

                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Blade value 0 selects parameter index 0 and any other blade selects 1. The result of the
        /// robot parameter read is returned unchanged.
        /// </summary>
        private bool CheckBladeWaferIsExist()
        {
            if (!robot.ReadParameter("CheckWaferIsPresence", (int)Blade == 0 ? 0 : 1, _existInterval))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs on every call that finds the robot ready, which may repeat while the runner waits.
        /// </summary>
        private bool fWaitRobotMotion()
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
        /// Runs three groups of checks in order: the motion interlock, wafer tracking plus sensors,
        /// then station-specific conditions. The interlock reason is not kept; any failed check
        /// just returns false.
        /// </summary>
        private bool CheckBeforePlace()
        {
            string reason;

            if (!CheckRobotMotionInterlock(Station, Slot, out reason))
            {
                return false;
            }

            //检查wafer状态
            switch (Blade)
            {
                case Hand.Blade1:
                    if (!WaferManager.Instance.CheckWafer(Station, Slot, WaferStatus.Empty))
                    {
                        return false;
                    }
                    if (!WaferManager.Instance.CheckWafer(ModuleName.Robot, (int)Blade, WaferStatus.Normal))
                    {
                        return false;
                    }
                    //检查机械手光纤
                    if (!CheckSensorHasWafer(ModuleName.Robot, (int)Blade))
                    {
                        return false;
                    }
                    break;
                case Hand.Blade2:
                default:
                    bool robotHasWafers = true;
                    int first = Blade == Hand.Blade2 ? (int)Hand.Blade2 : 0;//Blade2 用机械手槽 1..Blade2Slots, 双臂用槽 0..Blade2Slots
                    // Runs Blade2Slots + 1 - first times. With Blade2Slots = 4 and first = 1 that
                    // is 4 passes: station slots Slot..Slot+3 against robot slots 1..4. The
                    // dual-blade case makes 5 passes, using robot slots 0..4.
                    for (int i = 0; i < robot.Blade2Slots + 1 - first; i++)
                    {
                        if (!WaferManager.Instance.CheckWafer(Station, Slot + i, WaferStatus.Empty))
                        {
                            return false;
                        }
                        // Accumulated instead of returning early, so the empty-station and sensor
                        // checks still run for every slot before the tracking result is judged
                        // after the loop.
                        robotHasWafers &= WaferManager.Instance.CheckWafer(ModuleName.Robot, first + i, WaferStatus.Normal);
                        //检查机械手光纤
                        if (!CheckSensorHasWafer(ModuleName.Robot, first + i))
                        {
                            return false;
                        }
                    }
                    if (!robotHasWafers)
                    {
                        return false;
                    }
                    break;
            }
            // 检查buffer pin位置
            if (ModuleHelper.IsCoolingBuffer(Station))
            {
                IoCoolingBuffer buffer = DEVICE.GetDevice<IoCoolingBuffer>(Station.ToString());
                // For a cooling buffer the pins must be up; this repeats the interlock's pin check
                // at the end of the sequence.
                if (!buffer.CheckPinUp())
                {
                    return false;
                }
            }
            else if (ModuleHelper.IsLoadPort(Station))
            {
                if (MultiWaferSize)
                {
                    // Compares only robot slot 0's wafer size with the load port's configured
                    // size, whichever blade is used.
                    if (WaferManager.Instance.GetWaferSize(ModuleName.Robot, 0) != DEVICE.GetDevice<OpenStageWithWaferSizeLoadPort>(Station.ToString()).Size)
                    {
                        return false;
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// The params are ignored. Reset runs before the timeout is loaded. Only load-lock stations
        /// are accepted, so the other station branches in the check helpers do not apply to calls
        /// made through Start.
        /// </summary>
        public RState Start(params object[] objs)
        {
            Reset();
            _timeout = _scPlaceTimeout.IntValue * 1000;

            if (!ModuleHelper.IsLoadLock(Station) || TaskEnum == MpntTaskEnum.ParamNg)
            {
                return RState.Failed;
            }
            return Runner.Start(ModuleName.System, "PlaceExtendRoutine");
        }

        protected bool CheckSensorNoWafer(ModuleName chamber, int slot)
        {
            // In simulator mode, or for any chamber other than the robot, wafer tracking decides.
            // Otherwise the live blade sensor is read: slot 0 reads Blade1 and every other slot
            // reads Blade2.
            if (SC.GetValue<bool>("System.IsSimulatorMode") || (chamber != ModuleName.Robot))
            {
                return WaferManager.Instance.CheckNoWafer(chamber, slot);
            }
            else
            {
                return slot == 0 ? !robot.IsWaferPresenceOnBlade1 : !robot.IsWaferPresenceOnBlade2;
            }
        }

        /// <summary>
        /// Checks the robot's error state first, then its ready state, then station-specific
        /// readiness. A false return sets reason to a message; the else fallback reports an unknown
        /// target.
        /// </summary>
        protected bool CheckRobotMotionInterlock(ModuleName chamber, int slot, out string reason)
        {
            reason = string.Empty;
            if (robot.RobotState == MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotStateEnum.Error)
            {
                reason = "robot is error.";
                return false;

            }
            if (!robot.IsReady())
            {
                reason = string.Format("robot isn't Ready.");
                return false;
            }
            if (chamber == ModuleName.Aligner)
            {
                // For the aligner, a moving aligner fails, and the result then depends on the
                // robot ready state already checked above.
                if (aligner.Moving)
                {
                    reason = string.Format("aligner is moving.");
                    return false;
                }
                if (robot.IsReady())
                {
                    return true;
                }
                reason = string.Format("aligner isn't Ready.");
                return false;
            }

            else if (ModuleHelper.IsLoadPort(chamber))
            {
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>(chamber.ToString());
                if (!lp.IsEnableTransferWafer(out reason))
                {
                    // Wraps the load port's own reason with the chamber name, replacing the out
                    // value it wrote.
                    reason = string.Format($"{chamber} isn't Ready.The reason is {reason}");
                    return false;
                }

                if (lp.MapError)
                {
                    reason = string.Format("{0} Map has crossed error.", chamber.ToString());
                    return false;
                }

                // The SMIF pod-open, pod-present and ready signals are checked only for LoadPort1
                // and LoadPort2; other load ports skip them.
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
            else if (ModuleHelper.IsLoadLock(chamber))
            {

                // For a load lock, the result and reason come straight from the load-lock device.
                return DEVICE.GetDevice<LoadLockDevice>(chamber.ToString()).IsEnableTransferWafer(out reason);
            }
            else if (ModuleHelper.IsCoolingBuffer(chamber))
            {
                IoCoolingBuffer buffer = DEVICE.GetDevice<IoCoolingBuffer>(chamber.ToString());
                // A busy buffer fails before the pin check, so the reason names the first
                // condition that failed.
                if (buffer.Busy)
                {
                    reason = "buffer is not idle";
                    return false;
                }
                if (!buffer.CheckPinUp())
                {
                    reason = "buffer pin not up position";
                    return false;
                }
                return true;
            }
            else if (ModuleHelper.IsAligner(chamber))
            {
                // This local aligner shadows the field and is fetched by chamber name, so it
                // applies to aligner modules other than ModuleName.Aligner.
                PreAligner aligner = DEVICE.GetDevice<PreAligner>(chamber.ToString());
                if (aligner.Busy)
                {
                    reason = "Aligner is not Idle";
                    return false;
                }
                return true;
            }
            else
            {
                reason = "error target";
            }

            return false;

        }
        /// <summary>
        /// Mirrors CheckSensorNoWafer: tracking in simulator mode or for non-robot chambers,
        /// otherwise the Blade1 sensor for slot 0 and the Blade2 sensor for any other slot.
        /// </summary>
        protected bool CheckSensorHasWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode") || chamber != ModuleName.Robot)
            {
                return WaferManager.Instance.CheckHasWafer(chamber, slot);
            }
            else
            {
                return slot == 0 ? robot.IsWaferPresenceOnBlade1 : robot.IsWaferPresenceOnBlade2;
            }

        }


    }
}
