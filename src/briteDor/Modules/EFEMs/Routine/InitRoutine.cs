/*
 * Runs the EFEM home sequence as a chain of runner steps. Start reloads timeouts and speeds from
 * system config, syncs the pre-aligner wafer record with its sensor once, and starts the runner.
 * Monitor is then polled and moves through these steps in order: device reset, robot reset and
 * home, a wafer-presence read per blade, syncing both robot wafer records with the sensors, grip
 * or release per slot, and finally load port error clearing and homing. Each step pairs an action
 * that sends commands with a check that confirms completion, bounded by a millisecond timeout. The
 * robot, load ports, aligners and cooling buffers are looked up by name once in the constructor
 * and shared by all the step methods. Start must run before Monitor, because the robot step
 * timeout stays 0 until Start sets it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.Devices;
using briteDor.Devices.FLP;
using briteDor.Devices.PA;
using briteDor.FSM;
using briteDor.Modules.FLP;
using static briteDor.Modules.FLP.FlipperEntity;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Modules.EFEMs.Routine
{
    /// <summary>
    /// 主界面home
    /// </summary>
    public class InitRoutine : ModuleRoutineBase, IRoutine
    {
        //load lock control by  station
        protected static readonly bool LoadLockDoorControlByStation = DeviceDefineManager.Instance.GetValue<bool>("LLDoorControlByStation") ?? default;

        /// <summary>
        /// preAligner
        /// </summary>
        protected PreAligner aligner1;
        /// <summary>
        /// Looked up by name in the constructor and may be null, which is why both aligner helper
        /// pairs test for null and then report success.
        /// </summary>
        protected PreAligner aligner2;

        /// <summary>
        /// Filled in by Start only when the FfuMemoBusControl device flag is true; it is the speed
        /// passed to both FFU start calls.
        /// </summary>
        private int _scFfuSpeed;
        /// <summary>
        /// The single robot that every robot step in Monitor drives and polls; it is looked up once
        /// under the name "Robot".
        /// </summary>
        private RobotBaseDevice robot;
        /// <summary>
        /// One device per name in the device manager's load port list, in that list's order. If the
        /// list is empty, the load port reset and init checks find no match and pass at once.
        /// </summary>
        private List<LoadPortBaseDevice> LPs;
        /// <summary>
        /// sc的Robot相关参数检查， Timeout相关在Start中更新
        /// </summary>
        private SCConfigItem _scRobotHomeTimeout => SC.GetConfigItem("Robot.TimeLimitRobotHome");

        /// <summary>
        /// Step identifiers handed to Runner.Run and Runner.End as step names. Monitor's chain, not
        /// this declaration, sets which steps run and in what order.
        /// </summary>
        public enum InitStep
        {
            DeviceReset,
            FfuSpeedSet1,
            FfuSpeedSet2,
            RobotReset,
            RobotHome,
            CheckBlade1WaferIsExist,
            CheckBlade2WaferIsExist,
            ConfirmRobotBlade1Wafer,
            ConfirmRobotBlade2Wafer,
            HomeGripAndUngripRobotBlade1,
            HomeGripAndUngripRobotBlade2,
            FlipperHome,
            CooingbufferHome1,
            CooingbufferHome2,
            CooingbufferHome3,
            CooingbufferHome4,
            LoadLockCloseAtmDoor,
            LoadLockCloseVtmDoor,
            LoadportAllReset,
            LoadportAllInit,
            End,
        }
        /// <summary>
        /// Cooling buffer devices fetched by name. Their home helpers only touch them when the
        /// CoolingBufferInstalled device flag is true.
        /// </summary>
        protected IoCoolingBuffer buffer1 = null;
        protected IoCoolingBuffer buffer2 = null;
        /// <summary>
        /// Built for the same module in the constructor. Start refreshes its Speed from
        /// Robot.Robot.SpeedLevel on every run.
        /// </summary>
        briteDor.Modules.Robot.SetSpeedRoutine RbSetRoutine = null;

        /// <summary>
        /// 设备重置的延时
        /// </summary>
        private int DeviceResetTimeout = 0;
        /// <summary>
        /// Guards WaferSensorResetCreate so the pre-aligner sync runs once per Start: Start sets it
        /// true, and the sync clears it.
        /// </summary>
        private bool _scanBuffer = true;
        /// <summary>
        /// Robot step timeout in milliseconds. It stays 0 until Start converts the configured
        /// seconds, for example 60 becomes 60000.
        /// </summary>
        private int _timeoutRobot = 0;
        private int _timeoutBuffer = 0;

        /// <summary>
        /// 检查blade是否有wafer的时间间隔
        /// </summary>
        private int _existInterval = SC.GetValue<int>("Robot.Robot.ExistInterval");
        /// <summary>
        /// Resolves every device up front so the step methods can poll them without repeated
        /// lookups. The 1000 ms device reset timeout is fixed here, not read from config.
        /// </summary>
        public InitRoutine(ModuleName module) : base(module)
        {
            Module = module;
            Name = "Init Routine";
            this.robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            RbSetRoutine = new briteDor.Modules.Robot.SetSpeedRoutine(module);
            buffer1 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer1");
            buffer2 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer2");
            aligner1 = DEVICE.GetDevice<PreAligner>("Aligner1") ;
            aligner2 = DEVICE.GetDevice<PreAligner>("Aligner2") ;
            

            DeviceResetTimeout = 1000;
            // The name list is copied before iterating, so the lambda below works on a snapshot.
            // Each name's ToString is the device key used for the lookup.
            var lpNames = new List<ModuleName>(Singleton<DeviceManager>.Instance.LpNames);
            this.LPs = new List<LoadPortBaseDevice>();
            lpNames.ForEach((lp) =>
            {
                this.LPs.Add(DEVICE.GetDevice<LoadPortBaseDevice>(lp.ToString()));
            });
           
        }
        /// <summary>
        /// RunStep函数用来表示流程执行
        ///   Name 需要与InitStep枚举值对应
        ///   中间函数为执行方法
        ///   等待函数为确认被执行方法已完成
        ///   超时时间
        /// </summary>
        /// <returns></returns>
        public RState Monitor()
        {
            // The robot steps and load port steps share _timeoutRobot. Its value is read each time
            // Monitor runs, so it reflects the latest Start. The device reset step passes no check
            // function and is bounded only by DeviceResetTimeout.
            Runner.Run(InitStep.DeviceReset, fDeviceReset, DeviceResetTimeout)
                .Run(InitStep.RobotReset, fRobotReset, fcheckRobotState, _timeoutRobot)
                .Run(InitStep.RobotHome, fRobotHome, fWaitRobotMotion, _timeoutRobot)
                .Run(InitStep.CheckBlade1WaferIsExist, fCheckBlade1WaferIsExist, fWaitRobotMotion, _timeoutRobot)
                .Run(InitStep.CheckBlade2WaferIsExist, fCheckBlade2WaferIsExist, fWaitRobotMotion, _timeoutRobot)
                .Run(InitStep.ConfirmRobotBlade1Wafer, NullFun, fConfirmRobotBlade1Wafer, _timeoutRobot)
                .Run(InitStep.ConfirmRobotBlade2Wafer, NullFun, fConfirmRobotBlade2Wafer, _timeoutRobot)
                .Run(InitStep.HomeGripAndUngripRobotBlade1, fHomeGripAndUngripRobotBlade1, fRobotNoBusy, _timeoutRobot)
                .Run(InitStep.HomeGripAndUngripRobotBlade2, fHomeGripAndUngripRobotBlade2, fRobotNoBusy, _timeoutRobot)
                .Run(InitStep.LoadportAllReset, fLoadportAllReset, fCheckLoadportAllReset,_timeoutRobot)
                .Run(InitStep.LoadportAllInit, fLoadportAllInit, fCheckLoadportAllInit, _timeoutRobot)
                .End(InitStep.End,NullFun,5000);

            // Runner.Status is what callers poll to see whether the whole chain is still running
            // or has ended.
            return Runner.Status;
        }

        /// <summary>
        /// Error is tested before homed state, so a load port in ERROR logs an error and returns
        /// false. A port that simply has not homed yet returns false without logging, and true
        /// comes only once no port is in error and all are homed.
        /// </summary>
        private bool fCheckLoadportAllInit()
        {
           var anyError= LPs.Any(lp=>lp.CurrentState==LoadPortStateEnum.ERROR);
           var anyNotHomed = LPs.Any(lp=> lp.IsHomed==false);
            if (anyError)
            {
                LogObject.Error("LPs","LP中存在错误");
                return false;
            }
            if (anyNotHomed)
            {
                return false;
            }
            LogObject.Info("LPs","LP已完成init");
            return true;
        }

        /// <summary>
        /// Home's return value and description are discarded, so this action always returns true. A
        /// load port that fails to home shows up only through fCheckLoadportAllInit.
        /// </summary>
        private bool fLoadportAllInit()
        {
            this.LPs.ForEach((lp) =>
            {
                string desc= null;
                lp.Home(out desc);
            });
            LogObject.Info("LPs", "全部LP开始初始化");
            return true;
        }

        /// <summary>
        /// Passes once no load port reports IsBusy. Until then it logs an error on each poll that
        /// finds a busy port.
        /// </summary>
        private bool fCheckLoadportAllReset()
        {
            var anyBusy= LPs.Any((lp) =>lp.IsBusy);
            if (anyBusy)
            {
                LogObject.Error("LPs", "尚有LP未脱离busy状态");
                return false;
            }
            LogObject.Info("LPs", "全部LP脱离busy状态");
            return true;
        }

        /// <summary>
        /// ClearError results are ignored, like Home in the init action. Completion is judged only
        /// by the busy check that follows.
        /// </summary>
        private bool fLoadportAllReset()
        {
            this.LPs.ForEach(LP => 
            {
                string desc= null;
                LP.ClearError(out desc);
            });
            LogObject.Info("LPs", "开始重置所有LP");
            return true;
        }
        /// <summary>
        /// Completes only when the station controls the load-lock doors and the VTM door reads
        /// Closed. When the station does not control the doors, it returns true at once.
        /// </summary>
        private bool fCheckLoadLockCloseVtmDoor()
        {
            if (LoadLockDoorControlByStation)
            {
                bool allClose = LoadLockDevice.LoadLockVtmDoorState == LoadLockDoorState.Closed;
                if (allClose)
                {
                    LogObject.Info(nameof(LoadLockDevice), "VtmDoor Close Success");
                    return true;
                }
                else
                {
                    LogObject.Error(nameof(LoadLockDevice), $"VtmDoor Close Error");
                    return false;
                }


            }
            return true;
        }


        /// <summary>
        /// Thanks to the short-circuit ||, CloseVtmDoor is called only when the door is not already
        /// Closed. The step reports false only if that close command itself is refused.
        /// </summary>
        private bool fLoadLockCloseVtmDoor()
        {
            if (LoadLockDoorControlByStation)
            {
                bool allClose = LoadLockDevice.LoadLockVtmDoorState == LoadLockDoorState.Closed || LoadLockDevice.CloseVtmDoor(out var desc);
                if (allClose)
                {
                    LogObject.Info(nameof(LoadLockDevice), "VtmDoor Close Start");
                    return true;
                }
                else
                {
                    LogObject.Error(nameof(LoadLockDevice), $"VtmDoor Close can not excute!");
                    return false;
                }


            }
            return true;
        }

        /// <summary>
        /// Check for the ATM door, built like the VTM door check: Closed passes and any other state
        /// returns false, but only when the station controls the doors.
        /// </summary>
        private bool fCheckLoadLockCloseAtmDoor()
        {
            if (LoadLockDoorControlByStation)
            {
                bool allClose = LoadLockDevice.LoadLockAtmDoorState == LoadLockDoorState.Closed;
                if (allClose)
                {
                    LogObject.Info(nameof(LoadLockDevice), "AtmDoor Close Success");
                    return true;
                }
                else
                {
                    LogObject.Error(nameof(LoadLockDevice), $"AtmDoor Close Error");
                    return false;
                }


            }
            return true;
        }

        /// <summary>
        /// As with the VTM door, an already-closed ATM door skips the CloseAtmDoor call. A refused
        /// command logs an error and returns false.
        /// </summary>
        private bool fLoadLockCloseAtmDoor()
        {
            if (LoadLockDoorControlByStation)
            {
                bool allClose = LoadLockDevice.LoadLockAtmDoorState == LoadLockDoorState.Closed ||LoadLockDevice.CloseAtmDoor(out var desc);
                if (allClose)
                {
                    LogObject.Info(nameof(LoadLockDevice), "AtmDoor Close Start");
                    return true;
                }
                else
                {
                    LogObject.Error(nameof(LoadLockDevice), $"AtmDoor Close can not excute!");
                    return false;
                }


            }
            return true;
        }
        /// <summary>
        /// Returns false only while aligner2 exists, has no error and is still busy. Without the
        /// aligner it returns true at once.
        /// </summary>
        private bool fCheckAligner2Home()
        {
            if (aligner2 != null)
            {
                string desc = "";
                if (aligner2.Error)
                {
                    LogObject.Error("aligner2", "Home failed!");
                    return true;
                }
                else if (!aligner2.Busy)
                {
                    LogObject.Info("aligner2", "Home Succeed!");
                    return true;
                }
                return false;
            }
            else
                return true;
            
        }
        /// <summary>
        /// Returns Home's own result, so a refused home command fails the action rather than the
        /// check. A missing aligner counts as success.
        /// </summary>
        private bool fAligner2Home()
        {
            if (aligner2 != null)
            {
                string desc = "";
                return aligner2.Home(out desc);
            }
            else
                return true;
            
        }


        /// <summary>
        /// Same decision order as the aligner2 check: the Error flag first, then busy state, and
        /// true when the device is absent.
        /// </summary>
        private bool fCheckAligner1Home()
        {
            if (aligner1!=null)
            {
                string desc = "";
                if (aligner1.Error)
                {
                    LogObject.Error("aligner1", "Home failed!");
                    return true;
                }
                else if (!aligner1.Busy)
                {
                    LogObject.Info("aligner1", "Home Succeed!");
                    return true;
                }
                return false;
            }
            else
                return true;
            
        }
        /// <summary>
        /// Returns Home's own result when the aligner exists, and returns true when aligner1 is
        /// null.
        /// </summary>
        private bool fAligner1Home()
        {
            if (aligner1 != null)
            {
                string desc = "";
                return aligner1.Home(out desc);
            }
            else
                return true;
        }

        /// <summary>
        /// When buffers are installed, both the moved-down position and not-busy are required; an
        /// error ends the wait with false and a log entry. The install flag is re-read on every
        /// poll.
        /// </summary>
        private bool fCheckCoolingBufferHome2()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("CoolingBufferInstalled") == true)
            {
                if (buffer2.Error)
                {
                    LogObject.Error("Coolingbuffer2", "home Error");
                    return false;
                }
                else if (buffer2.CheckMovedDown() && !buffer2.Busy)
                {
                    LogObject.Info("Coolingbuffer2", "Moved Down Over");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Issues the home command without checking its result and always returns true. Completion
        /// is judged only by fCheckCoolingBufferHome2.
        /// </summary>
        private bool fCoolingBufferHome2()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("CoolingBufferInstalled") == true)
            {
                buffer2.Home(out string desc);
            }
            return true;
        }

        /// <summary>
        /// Mirrors the buffer2 check for buffer1: an error gives false, moved down and idle gives
        /// true, and anything else keeps waiting.
        /// </summary>
        private bool fCheckCoolingBufferHome1()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("CoolingBufferInstalled") == true)
            {
                if (buffer1.Error)
                {
                    LogObject.Error("Coolingbuffer1", "home Error");
                    return false;
                }
                else if (buffer1.CheckMovedDown() && !buffer1.Busy)
                {
                    LogObject.Info("Coolingbuffer1", "Moved Down Over");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Also writes a trace line before homing. When the install flag is not true, nothing is
        /// sent and the step passes.
        /// </summary>
        private bool fCoolingBufferHome1()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("CoolingBufferInstalled") == true)
            {
                Trace.WriteLine("buffer1 Home");
                buffer1.Home(out string desc);
            }
            return true;
        }
        /// <summary>
        /// Used as the check after grip or release, so the next step waits until the robot has
        /// finished that blade command.
        /// </summary>
        private bool fRobotNoBusy()
        {
            if (robot.IsBusy)
            {
                return false;
            }
            LogObject.Info("robot", "检查robot状态不忙");
            return true;
        }

        /// <summary>
        /// Reads the flipper entity's state machine through RouteManager1 and is true only while it
        /// sits in Idle.
        /// </summary>
        private bool fFlipperIdle()
        {
            return Singleton<RouteManager1>.Instance.GetFlipper()
                .State == FlipperState.Idle;
        }

        /// <summary>
        /// Posts the Home message to the flipper entity and returns at once; the message is handled
        /// by that entity, not here.
        /// </summary>
        private bool fFlipperHome()
        {
            Singleton<RouteManager1>.Instance.GetFlipper().PostMsg(FlipperMSG.Home);
            return true;
        }

        /// <summary>
        /// Wafer slot 1 maps to the upper arm. Grip is used when a wafer is recorded there and
        /// Release when the slot is empty, and a refused command fails the step.
        /// </summary>
        private bool fHomeGripAndUngripRobotBlade2()
        {
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
            {
                if (!robot.Grip(RobotArmEnum.Upper))
                {
                    LogObject.Error("robot", "Grip失败");
                    return false;
                }
            }
            else
            {
                if (!robot.Release(RobotArmEnum.Upper))
                {
                    LogObject.Error("robot", "Release失败");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wafer slot 0 maps to the lower arm, with the same rule as slot 1: grip when a wafer is
        /// recorded, otherwise release.
        /// </summary>
        private bool fHomeGripAndUngripRobotBlade1()
        {
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
            {
                if (!robot.Grip(RobotArmEnum.Lower))
                {
                    LogObject.Error("robot", "Grip失败");
                    return false;
                }
            }
            else
            {
                if (!robot.Release(RobotArmEnum.Lower))
                {
                    LogObject.Error("robot", "Release失败");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Makes the tracked record for robot slot 1 match the blade 2 presence sensor. A sensed
        /// wafer with no record gets a Normal wafer created, and a record with no sensed wafer is
        /// deleted. When the two already agree, nothing changes.
        /// </summary>
        private bool fConfirmRobotBlade2Wafer()
        {
            var waferPresenceOnBlade2 =robot.IsWaferPresenceOnBlade2;
            var waferIndex = 1;
            if (waferPresenceOnBlade2)
            {

                if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, waferIndex))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Robot, waferIndex, WaferStatus.Normal);
                }
            }
            else
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, waferIndex))
                {
                    WaferManager.Instance.DeleteWafer(ModuleName.Robot, waferIndex, 1);
                }
            }

            return true;
        }

        /// <summary>
        /// Same sync for slot 0 against the blade 1 sensor, so the grip or release step that
        /// follows sees a record that matches the hardware.
        /// </summary>
        private bool fConfirmRobotBlade1Wafer()
        {
            var waferPresenceOnBlade1 = robot.IsWaferPresenceOnBlade1;
            var waferIndex = 0;
            if (waferPresenceOnBlade1)
            {

                if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, waferIndex))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Robot, waferIndex, WaferStatus.Normal);
                }
            }
            else
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, waferIndex))
                {
                    WaferManager.Instance.DeleteWafer(ModuleName.Robot, waferIndex, 1);
                }
            }
            return true;
        }

        /// <summary>
        /// Issues the presence read for blade index 1, using the interval loaded from
        /// Robot.Robot.ExistInterval at construction. If ReadParameter returns false, it logs an
        /// error and returns false.
        /// </summary>
        private bool fCheckBlade2WaferIsExist()
        {
            var ready = robot.ReadParameter("CheckWaferIsPresence", 1, _existInterval);
            if (ready)
            {
                LogObject.Info("Robot", "Check Blade2 Wafer Is Exist");
                return true;
            }
            LogObject.Error("Robot", "Check Blade2 Wafer Is not Exist");
            return false;
        }

        /// <summary>
        /// Presence read for blade index 0. Success only means the read was accepted;
        /// fWaitRobotMotion then waits for the robot to become ready again.
        /// </summary>
        private bool fCheckBlade1WaferIsExist()
        {
            var ready = robot.ReadParameter("CheckWaferIsPresence", 0, _existInterval);
            if (ready)
            {
                LogObject.Info("Robot", "Check Blade1 Wafer Is Exist");
                return true;
            }
            LogObject.Error("Robot", "Check Blade1 Wafer Is not Exist");
            return false;
        }

        /// <summary>
        /// Shared by the home step and both presence reads. It stays false until the robot reports
        /// IsReady.
        /// </summary>
        private bool fWaitRobotMotion()
        {
            if (robot.IsReady())
            {
                LogObject.Info("Robot", "等待Robot准备完毕");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Home is called with a null argument and its result is not checked. Completion depends on
        /// fWaitRobotMotion.
        /// </summary>
        private bool fRobotHome()
        {
            robot.Home(null);
            LogObject.Info("Robot", "RobotHome start");
            return true;
        }

        private bool fRobotReset()
        {
            robot.RobotReset();
            LogObject.Info("Robot", "RobotReset start");
            return true;
        }

        /// <summary>
        /// Requires the robot to be not busy and in the Idle state before the reset step counts as
        /// done.
        /// </summary>
        private bool fcheckRobotState()
        {
            if (!robot.IsBusy && robot.RobotState != RobotStateEnum.Alarm && robot.RobotState == RobotStateEnum.Idle)
            {
                LogObject.Info("Robot", "CheckRobotState end");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only acts when the FfuMemoBusControl flag is true. The null-conditional call skips the
        /// speed command if no device named "FFU" exists.
        /// </summary>
        private bool fFfuSpeedSet1()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("FfuMemoBusControl") == true)
            {
                var ffuName = "FFU";
                var ffu = DEVICE.GetDevice<Ffu>(ffuName);
                ffu?.StartAndSetSpeed(_scFfuSpeed);
                LogObject.Info(ffuName, "fFfuSpeedSet start");
            }
            return true;
        }

        /// <summary>
        /// Starts the second FFU, named "FFU2", at the same configured speed when the
        /// FfuMemoBusControl flag is true.
        /// </summary>
        private bool fFfuSpeedSet2()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("FfuMemoBusControl") == true)
            {
                var ffuName = "FFU2";
                var ffu = DEVICE.GetDevice<Ffu>(ffuName);
                ffu.StartAndSetSpeed(_scFfuSpeed);
                LogObject.Info(ffuName, "FfuSpeedSet start");
            }
            return true;
        }

        private bool fCheckFfuStatus1()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("FfuMemoBusControl") == true)
            {
                if (Ffu.SpeedSet1)
                {
                    LogObject.Info("FFU", "FfuSpeedSet end");
                    return true;
                }
            }
            return true;
        }
        /// <summary>
        /// When FFU control is on, it reads the static Ffu.SpeedSet2 flag and returns false with an
        /// error log until that flag is set. With control off it returns true.
        /// </summary>
        private bool fCheckFfuStatus2()
        {
            if (DeviceDefineManager.Instance.GetValue<bool>("FfuMemoBusControl") == true)
            {
                if (Ffu.SpeedSet2)
                {
                    LogObject.Info("FFU2", "FfuSpeedSet end");
                    return true;
                }
                else
                {
                    LogObject.Error("FFU2", "FfuSpeedSet error");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Posts Reset to the device entity and returns at once. With no check function, this step
        /// relies on DeviceResetTimeout.
        /// </summary>
        private bool fDeviceReset()
        {
            Singleton<DeviceEntity>.Instance.PostMsg(DeviceEntityT<DeviceManager>.MSG.Reset);
            LogObject.Info("Device", "设备重置");
            return true;
        }

        /// <summary>
        /// The order here matters: Reset clears earlier run state, config-driven timeouts and
        /// speeds are loaded, then the aligner wafer sync runs once, and only then does the runner
        /// start. The objs arguments are not used.
        /// </summary>
        public RState Start(params object[] objs)
        {
            Reset();
            System.Diagnostics.Trace.WriteLine($"检查是否更新timeout参数：{_scRobotHomeTimeout.IntValue}");
            // Config values are in seconds and are converted to milliseconds here on every Start,
            // unlike _existInterval, which is read once at construction.
            _timeoutRobot = _scRobotHomeTimeout.IntValue * 1000;
            _timeoutBuffer = SC.GetValue<int>("Coolbuffer.DownTimeout") * 1000;
            RbSetRoutine.Speed = SC.GetValue<int>("Robot.Robot.SpeedLevel");
            // The FFU speed is refreshed only when the FfuMemoBusControl flag is true; otherwise
            // the previous value stays.
            if (DeviceDefineManager.Instance.GetValue<bool>("FfuMemoBusControl") == true)_scFfuSpeed = SC.GetValue<int>("System.FFUSetSpeed");
            _scanBuffer = true;
            WaferSensorResetCreate();

            return Runner.Start(ModuleName.System, "initRoutine");
        }

        public void Abort()
        {
        }
        /// <summary>
        /// Creates a Normal wafer at pre-aligner slot 0 when the sensor exists, reads false and no
        /// wafer is tracked. Otherwise, if the sensor is absent or reads true and AlignerInstalled
        /// is true, the tracked wafer at slot 0 is deleted.
        /// </summary>
        private void WaferSensorResetCreate()
        {
            if (!_scanBuffer) return;
            if (DeviceModel.SensorPreAlignerWaferOn != null && !DeviceModel.SensorPreAlignerWaferOn.Value && WaferManager.Instance.CheckNoWafer(ModuleName.PreAligner, 0)) 
                WaferManager.Instance.CreateWafer(ModuleName.PreAligner, 0, WaferStatus.Normal);
            else if((DeviceModel.SensorPreAlignerWaferOn == null || DeviceModel.SensorPreAlignerWaferOn.Value) && DeviceDefineManager.Instance.GetValue<bool>("AlignerInstalled")==true) WaferManager.Instance.DeleteWafer(ModuleName.PreAligner, 0, 1);
            _scanBuffer = false;
        }

    }
}
