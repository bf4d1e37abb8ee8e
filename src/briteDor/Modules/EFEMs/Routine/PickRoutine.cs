/*
 * Picks one wafer from a slot of a source module onto a robot blade, as a step sequence that a
 * caller starts once and then polls. Start checks the wafer record, picks the path and arms the
 * step runner. Each Monitor call then walks a chain of steps, each pairing an action with a
 * completion check and a millisecond timeout. A turnover-station source is bracketed by flipper
 * prepare and end messages, while other sources get a delay and a cooling-buffer pin raise.
 * Source, Slot, Blade and the offsets must be set before Start, and the sensor helpers fall back
 * to the wafer record in simulator mode or for non-robot modules.
 */
using System;
using System.Windows.Forms;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices;
using briteDor.Devices.PA;
using briteDor.FSM;
using briteDor.Modules.PM;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using EV = briteDor.tool.EV;

namespace briteDor.Modules.EFEMs.Routine
{
    public class PickRoutine : ModuleRoutineBase, IRoutine
    {
        #region 变量与定义

        private LoadPort _lpDevice;

        private SCConfigItem _scPickTimeout = null;
        /// <summary>
        /// Robot step timeout in milliseconds, recomputed by Start from the robot's command timeout
        /// in seconds, e.g. 30 becomes 30000.
        /// </summary>
        private int _timeout = 0;

        /// <summary>
        /// Seconds to wait before the first step; Monitor casts seconds times 1000 to int, so 1.5
        /// gives 1500 ms and anything under 0.001 gives 0.
        /// </summary>
        public double WaitForPickTime = 0;

        private bool _skipWait;

        /// <summary>
        /// Module to pick from; Start, the interlock and every check read it, so it must not change
        /// while the routine runs.
        /// </summary>
        public ModuleName Source { get; set; }

        /// <summary>
        /// Zero-based slot; messages print it plus one with two digits, so slot 4 is shown as 05.
        /// </summary>
        public int Slot { get; set; }

        /// <summary>
        /// Blade choice decides which robot record slots and sensors CheckBeforePick and
        /// CheckAfterPick test.
        /// </summary>
        public Hand Blade { get; set; }

        /// <summary>
        /// If any of the three offsets is nonzero, PickWafer sends the offset pick command instead
        /// of the plain one.
        /// </summary>
        protected int OffsetX;
        protected int OffsetY;
        protected int OffsetZ;

        /// <summary>
        /// Resolved once in the constructor under the robot module name; every robot step goes
        /// through it.
        /// </summary>
        public RobotBaseDevice robot;
        protected LoadLockDevice ll1;
        protected LoadLockDevice ll2;
        protected Aligner aligner = null;
        protected IoCoolingBuffer buffer1 = null;
        protected IoCoolingBuffer buffer2 = null;
        protected PreAligner aligner1 = null;
        protected PreAligner aligner2 = null;

        /// <summary>
        /// Step ids for the runner; the flipper path uses NotifyFlipperPrepare and
        /// NotifyFlipperOver and skips CoolBufferMoveUP, while the other path does the reverse.
        /// </summary>
        public enum PickStep
        {
            WaitForPickModuleIdle = 0,
            CoolBufferMoveUP,
            CheckBladeWaferIsExist,
            CheckBeforePick,
            PickWafer,
            CheckAfterPick,

            NotifyFlipperPrepare,
            NotifyFlipperOver,
        }
        /// <summary>
        /// A device-define entry that is missing gives a null, which falls back to false.
        /// </summary>
        protected bool MultiWaferSize = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MultiWaferSize")??false;
        /// <summary>
        /// Gates the motion-axis settings read at the end of the constructor.
        /// </summary>
        protected readonly bool HaveMotionAxis = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MotionAxisInstalled") ?? false;


        /// <summary>
        /// Motion-axis timeout and speed stay 0 unless a motion axis is installed.
        /// </summary>
        private int _axisTimeout = 0;
        private int _axisSpeed = 0;
        #endregion

        #region 构造

        public PickRoutine(ModuleName module)
            : base(module)
        {
            robot = DEVICE.GetDevice<RobotBaseDevice>(RobotInfo.MODULE.ToString());
            _scPickTimeout = SC.GetConfigItem("Robot.TimeLimitForPickWafer");

            aligner = DEVICE.GetDevice<Aligner>(ModuleName.Aligner.ToString());
            buffer1 = DEVICE.GetDevice<IoCoolingBuffer>(ModuleName.CoolingBuffer1.ToString());
            buffer2 = DEVICE.GetDevice<IoCoolingBuffer>(ModuleName.CoolingBuffer2.ToString());
            aligner1 = DEVICE.GetDevice<PreAligner>("Aligner1");
            aligner2 = DEVICE.GetDevice<PreAligner>("Aligner2");
            // Without a motion axis the constructor stops here and the axis configuration is never
            // read.
            if (!HaveMotionAxis) return;
            _axisTimeout = SC.GetValue<int>("MotionAxis.MoveTimeout");
            _axisSpeed = SC.GetValue<int>("MotionAxis.AutoSpeed");

        }
        #endregion
        #region IModuleRunnable 成员

        /// <summary>
        /// Clears runner state and recomputes the timeout and path flag on every call, so a reused
        /// instance does not keep the last run's path. The arguments are ignored. It fails before
        /// the runner starts if the wafer record shows the source slot empty; this is a record
        /// check, and sensors are read only later.
        /// </summary>
        public RState Start(params object[] objs)
        {
            Reset();
            // Cleared first so a previous turnover-station pick cannot leave the flipper path
            // selected.
            isFlipper = false;
            _timeout = robot.RobotCommandTimeout * 1000;
            string _sDescription = string.Format("{0}{1:D2} by {2}", Source.ToString(), Slot + 1, Blade.ToString());
            if (Source.IsTurnOverStation()) isFlipper = true;
            if (WaferManager.Instance.CheckNoWafer(Source, Slot))
            {
                LogObject.Error("robot", string.Format("cannot pick from Source:{0} Slot:{1} to {2} as no wafer", Source, Slot, Blade));
                return RState.Failed;
            }
            // The caller sees the runner's start state; no step has run yet.
            return Runner.Start(Module, "Pick Routine");
        }

        /// <summary>
        /// Polled repeatedly by the owner; the chain is rebuilt on each call, and the runner's
        /// status is what reports progress, completion or failure.
        /// </summary>
        public RState Monitor()
        {
            if (isFlipper)
            {
                // Flipper path: wait for the flipper to be idle within the pick wait time, ask it
                // to prepare (80000 ms), check the blade, run interlocks, pick (fixed 100000 ms),
                // tell it the transfer is over and wait until it is idle again, then check the
                // blade sensor.
                Runner.Wait(PickStep.WaitForPickModuleIdle, CheckFlipperIsIdle, (int)(WaitForPickTime * 1000))
                .Run(PickStep.NotifyFlipperPrepare, NotifyFlipperOpen, CheckFlipperOpen, 80000)
                .Run(PickStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, WaitRobotMotion, _timeout)
                .Run(PickStep.CheckBeforePick, NullFun, CheckBeforePick, _timeout)
                .Run(PickStep.PickWafer, PickWafer, WaitRobotMotion, 100000)
                .Run(PickStep.NotifyFlipperOver, NotifyFlipperClose, CheckFlipperIsIdle, _timeout)
                .End(PickStep.CheckAfterPick, NullFun, CheckAfterPick, _timeout);
            }
            else
            {
                // Non-flipper path: a plain delay stands in for the idle wait, since no other
                // module has to be ready first.
                Runner.Delay(PickStep.WaitForPickModuleIdle, (int)(WaitForPickTime * 1000))
                // cool buffer must be up.
                .Run(PickStep.CoolBufferMoveUP, CoolBufferMoveUP, WaitCoolBufferMoveUp, _timeout)
                // check sensor 
                .Run(PickStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, WaitRobotMotion, _timeout)
                // check interlock before pick 
                .Run(PickStep.CheckBeforePick, NullFun, CheckBeforePick, _timeout)
                // do pick 
                .Run(PickStep.PickWafer, PickWafer, WaitRobotMotion, 100000)
                 // check sensor 
                .End(PickStep.CheckAfterPick, NullFun, CheckAfterPick, _timeout);
            }
            // Returned as is, so the caller decides when to stop polling.
            return Runner.Status;
        }

        /// <summary>
        /// Confirms the pick by sensor. Blade1 tests the index equal to the Blade value. Blade2
        /// tests indices 1 to Blade2Slots, all nonzero, so on hardware each reads the single
        /// blade-2 presence flag. Any other hand tests 0 to Blade2Slots, so both blades must show a
        /// wafer; in simulator mode each index is checked in the robot's wafer record instead.
        /// </summary>
        private bool CheckAfterPick()
        {
            switch (Blade)
            {
                case Hand.Blade1:
                    if (!CheckSensorHasWafer(RobotInfo.MODULE, (int)Blade))
                    {
                        LogObject.Error("Robot", "Wafer Is Not Detected on blade1 After Pick");
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.WaferIsNotDetectedOnBladeAfterPick);
                        return false;
                    }
                    break;
                case Hand.Blade2:
                    for (int i = 0; i < robot.Blade2Slots; i++)
                    {
                        if (!CheckSensorHasWafer(RobotInfo.MODULE, 1 + i))
                        {
                            LogObject.Error("Robot", "Wafer Is Not Detected on blade2 After Pick");
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.WaferIsNotDetectedOnBladeAfterPick);
                            return false;
                        }
                    }
                    break;
                default:
                    for (int i = 0; i < robot.Blade2Slots + 1; i++)
                    {
                        if (!CheckSensorHasWafer(RobotInfo.MODULE, i))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.WaferIsNotDetectedOnBladeAfterPick);
                            return false;
                        }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Only sends the command; its result says whether the robot accepted it, and
        /// WaitRobotMotion in the same step waits for the motion to end.
        /// </summary>
        private bool PickWafer()
        {
            bool ret;
            // Any single nonzero offset, e.g. Z = 2 with X = Y = 0, is enough to use the offset
            // command.
            if (OffsetX != 0 || OffsetY !=0 || OffsetZ != 0)
            {
                ret = robot.PickEx(Blade, Source.ToString(), Slot, OffsetX, OffsetY, OffsetZ);
            }
            else
            {
                ret = robot.Pick(Blade, Source.ToString(), Slot);
            }
            if (ret)
            {
                LogObject.Info("robot", string.Format("pick from Source:{0} Slot:{1} to {2}", Source, Slot, Blade));
                return true;
            }

            LogObject.Error("robot", string.Format("cannot pick from Source:{0} Slot:{1} to {2}", Source, Slot, Blade));
            return false;
        }

        /// <summary>
        /// Runs as a completion check after a null action, so it is evaluated on each poll until it
        /// passes or the step times out. Order: motion interlock, then per-blade source and blade
        /// checks, then for cooling buffers the pin position. Any failure posts an event or log and
        /// returns false.
        /// </summary>
        private bool CheckBeforePick()
        {
            string reason = "";
            if (!CheckRobotMotionInterlock(Source, Slot, out reason))
            {
                LogObject.Error("System", reason);
                return false;
            }
            //检查记录中是否有wafer
            switch (Blade)
            {
                case Hand.Blade1:
                    // Online mode with a load-lock source skips the source record check, so the
                    // pick can go ahead without a Normal wafer recorded there.
                    if (Source.IsLoadLock() && EfemEntity.Instance.IsOnlineMode)
                    {
                        
                    }
                    else if (!WaferManager.Instance.CheckWafer(Source, Slot, WaferStatus.Normal))
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.ChamberSlotMappingWaferNotExists, $"target {Source.ToString()}{Slot + 1:D2}");
                        return false;
                    }
                    // Robot record slot 0 must be Empty and the blade-1 sensor clear before
                    // picking with blade 1.
                    if (!WaferManager.Instance.CheckWafer(RobotInfo.MODULE, 0, WaferStatus.Empty))
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.Blade1HasValidWaferCannotPick);
                        return false;
                    }
                    if (!CheckSensorNoWafer(RobotInfo.MODULE, 0))
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.Blade1HasValidWaferCannotPick);
                        return false;
                    }
                    //检查pm 是否有片
                    if (Source.IsBuffer() && !CheckSensorHasWafer(Source, Slot))
                    {
                        EV.PostWarningLog(Source.ToString(), "Can not pick wafer from buffer, Buffer slot has no wafer.");
                        return false;
                    }
                    break;
                case Hand.Blade2:
                    // Blade2 checks robot record slots starting at the Blade value, one per
                    // blade-2 slot, and for buffer sources one source slot per blade slot, e.g.
                    // Slot 3 with two blade slots checks source slots 3 and 4.
                    bool bBufferHaveWafer = true;
                    for (int i = 0; i < robot.Blade2Slots; i++)
                    {
                        if (!WaferManager.Instance.CheckWafer(RobotInfo.MODULE, (int)Blade + i, WaferStatus.Empty))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.Blade1HasValidWaferCannotPick);
                            return false;
                        }
                        if (!CheckSensorNoWafer(RobotInfo.MODULE, (int)Blade + i))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.Blade1HasValidWaferCannotPick);
                            return false;
                        }
                        //check pm has wafer
                        if (Source.IsBuffer())
                        {
                            bBufferHaveWafer = CheckSensorHasWafer(Source, Slot + i);
                            if (!bBufferHaveWafer)
                            {
                                EV.PostWarningLog(Source.ToString(), "Can not pick wafer from buffer, Buffer slot has no wafer.");
                                return false;
                            }
                        }
                    }
                    if (!bBufferHaveWafer)
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.ChamberSlotMappingWaferNotExists, $"target {Source.ToString()}{Slot + 1:D2}");
                        return false;
                    }
                    break;
                default:
                    // Any other hand needs every robot slot from 0 to Blade2Slots empty; the
                    // per-slot source sensor check runs only for buffer sources picked with the
                    // Align hand.
                    bool haveWafer = true;
                    for (int i = 0; i < robot.Blade2Slots + 1; i++)
                    {
                        if (!WaferManager.Instance.CheckWafer(RobotInfo.MODULE, i, WaferStatus.Empty))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.Blade1HasValidWaferCannotPick);
                            return false;
                        }
                        if (!CheckSensorNoWafer(RobotInfo.MODULE, i))
                        {
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.Blade1HasValidWaferCannotPick);
                            return false;
                        }
                        if (Source.IsBuffer() && Blade == Hand.Align)
                        {
                            haveWafer &= CheckSensorHasWafer(Source, Slot + i);
                            if (!haveWafer)
                            {
                                EV.PostWarningLog(Source.ToString(), "Can not pick wafer from buffer, Buffer slot has no wafer.");
                                return false;
                            }
                        }
                    }
                    if (!haveWafer)
                    {
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.ChamberSlotMappingWaferNotExists, $"target {Source.ToString()}{Slot:D2}");
                        return false;
                    }
                    break;
            }



            // Starts true so any source other than a cooling buffer passes; a cooling buffer is
            // looked up by the source name and must report its pins up.
            bool pinUp = true;
            if (Source.IsCoolingBuffer())
            {
                pinUp = DEVICE.GetDevice<IoCoolingBuffer>(Source.ToString()).CheckPinUp();
            }

            if (pinUp)
            {
                return true;
            }
            EV.PostWarningLog(Source.ToString(), "Can not pick wafer from buffer, buffer isn't pick position.");
            return false;
        }


        /// <summary>
        /// Completion check for robot steps: false while busy. When idle but in error it also
        /// returns false, so an errored robot never completes the step, and a load-port source gets
        /// an abort request posted to its entity.
        /// </summary>
        private bool WaitRobotMotion()
        {
            if (!robot.IsBusy)
            {
                LogObject.Info("Robot", "Robot准备完毕");
                if (robot.IsError)
                {
                    if (Source.IsLoadPort())
                        RouteManager1.Instance.GetLP(Source).PostMsg((EnumLPMsgClass)EnumEFEMMSG.AbortRequest);
                    LogObject.Info("Robot", "Robot进入Error");
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Presence-check interval, read once when the instance is built.
        /// </summary>
        int _existInterval = SC.GetValue<int>("Robot.Robot.ExistInterval");

        /// <summary>
        /// Runs as the action of a robot step whose completion is WaitRobotMotion. It asks the
        /// robot to check for presence on blade index 0 when the Blade value is 0 and on 1
        /// otherwise; a false result is logged as a wafer already on the arm and fails the step.
        /// </summary>
        private bool CheckBladeWaferIsExist()
        {
            if (!robot.ReadParameter("CheckWaferIsPresence", (int)Blade == 0 ? 0 : 1, _existInterval))
            {
                LogObject.Error("Robot", "手臂上有片 无法pick");
                return false;
            }
            LogObject.Info("Robot", "手臂上无片 可以正常pick");
            return true;
        }


        /// <summary>
        /// Sources other than cooling buffers pass at once. A cooling buffer in error returns
        /// false, and otherwise it must be both moved up and not busy.
        /// </summary>
        private bool WaitCoolBufferMoveUp()
        {
            if (Source.IsCoolingBuffer())
            {
                var buffer = GetCoolBuffer(Source);
                if (buffer.Error)
                    return false;
                return buffer.CheckMovedUp() && !buffer.Busy;
            }
            return true;
        }
        
        /// <summary>
        /// Moves a cooling buffer only if its pins are not already up, using the wafer size
        /// recorded for the source slot. An exception is logged and the method still returns true,
        /// so WaitCoolBufferMoveUp decides whether the step succeeds.
        /// </summary>
        private bool CoolBufferMoveUP()
        {
           
            if (Source.IsCoolingBuffer())
            {
                WaferSize size = WaferManager.Instance.GetWaferSize(Source, Slot); 
                var buffer = GetCoolBuffer(Source);
                try
                {
                    if (!buffer.CheckPinUp()&& !buffer.Move(size,true,out string reason))//防止忘记点INIT
                        return false;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("{0} Error:{1}", Name, ex));
                    LogObject.Error(Name, string.Format("Error:{0}", ex));
                }
            }
            return true;
        }

        #endregion

        #region 方法
        /// <summary>
        /// Holds the last buffer chosen by GetCoolBuffer; a name other than CoolingBuffer1 or
        /// CoolingBuffer2 returns that earlier choice, or null if none was made.
        /// </summary>
        protected IoCoolingBuffer _ioCoolBuffer;
        /// <summary>
        /// 根据模块信息选择响应的cooling buffer
        /// </summary>
        /// <param name="coolbufferName"></param>
        /// <returns></returns>
        public IoCoolingBuffer GetCoolBuffer(ModuleName coolbufferName)
        {
            switch (coolbufferName)
            {
                case ModuleName.CoolingBuffer1:
                   _ioCoolBuffer = buffer1;
                    break;
                case ModuleName.CoolingBuffer2:
                    _ioCoolBuffer = buffer2;
                    break;
            }
            return _ioCoolBuffer;
        }
        /// <summary>
        /// Has an empty body, so aborting does not stop the robot or any module.
        /// </summary>
        public void Abort()
        {
        }

        /// <summary>
        /// Checks in a fixed order that the robot and the target module allow a transfer, and fills
        /// reason on failure. A robot error also asks a load-port source to abort. Aligner and
        /// turnover stations pass once the robot is ready; aligners and buffers in general always
        /// pass; any module type not handled gets "error target".
        /// </summary>
        protected bool CheckRobotMotionInterlock(ModuleName chamber, int slot, out string reason)
        {
            LogObject.Info("Robot", string.Format("chamber:{0},slot:{1}", chamber, slot));
            reason = string.Empty;
            if (robot.RobotState == RobotStateEnum.Error)
            {
                reason = "robot is error.";
                if (Source.IsLoadPort())
                    RouteManager1.Instance.GetLP(Source).PostMsg((EnumLPMsgClass)EnumEFEMMSG.AbortRequest);
                return false;
            }
            if (!robot.IsReady())
            {
                reason = string.Format("robot isn't Ready.");
                return false;
            }
            if (chamber == ModuleName.Aligner || (chamber.IsTurnOverStation()))
            {
                if (!robot.IsReady())
                {
                    reason = string.Format("aligner isn't Ready.");
                    return false;
                }
                return true;
            }
            // A load port must allow wafer transfer and have no map error. If its entity is not
            // loaded, any raised door-open, present or ready flag blocks the pick with a message
            // naming that signal.
            if (chamber.IsLoadPort())
            {
                LoadPortBaseDevice lp = DEVICE.GetDevice<LoadPortBaseDevice>(chamber.ToString());
                string unreadyDesc = string.Empty;
                if (!lp.IsEnableTransferWafer(out unreadyDesc))
                {
                    reason = string.Format("{0} isn't Ready.The reason is {1}", chamber, unreadyDesc);
                    return false;
                }

                if (lp.MapError)
                {
                    reason = string.Format("{0} Map has crossed error.", chamber.ToString());
                    return false;
                }
                if (chamber.IsLoadPort() && !RouteManager1.Instance.GetLP(chamber).IsLoaded)
                {
                    if (RouteManager1.Instance.GetLP(chamber).IsDoorOpen)
                    {
                        reason = string.Format("{0} SMIF1PODOPEN signal is Off.", chamber.ToString());
                        return false;
                    }
                    if (RouteManager1.Instance.GetLP(chamber).IsPresent)
                    {
                        reason = string.Format("{0} SensorSMIF1PODPRESENT signal is Off,Foup is presence.", chamber.ToString());
                        return false;
                    }
                    if (RouteManager1.Instance.GetLP(chamber).IsReady)
                    {
                        reason = string.Format("{0} SensorSMIF1READY signal is Off.", chamber.ToString());
                        return false;
                    }
                }
                return true;
            }

            if (chamber.IsLoadLock())
            {
                // Only sets the reason and does not return. The return below tests the record
                // again, so a door that is open on an empty slot fails with this text, while a
                // closed door replaces it with the door message.
                if (WaferManager.Instance.CheckNoWafer(chamber, 0))
                    reason = "记录中该位置没有wafer";
                switch (chamber)
                {
                    // Load locks 1 and 3 and front-end module 1 share the LL1 door signal; the
                    // cases below share LL2. Any other load lock passes without a door check.
                    case ModuleName.LoadLock1:
                    case ModuleName.LoadLock3:
                    case ModuleName.EquipmentFrontEndModule1:
                        if (!DeviceModel.LL1DoorIsOpen.Value)
                            reason = $"{chamber}门信号未开启 无法传送";
                        return DeviceModel.LL1DoorIsOpen.Value && WaferManager.Instance.CheckHasWafer(chamber, 0);

                    case ModuleName.LoadLock2:
                    case ModuleName.LoadLock4:
                    case ModuleName.EquipmentFrontEndModule2:
                        if (!DeviceModel.LL2DoorIsOpen.Value)
                            reason = $"{chamber}门信号未开启 无法传送";
                        return DeviceModel.LL2DoorIsOpen.Value && WaferManager.Instance.CheckHasWafer(chamber, 0);
                    default:
                        return true;
                }
            }

            // A cooling buffer must be idle and have its pins up; the device is looked up by the
            // chamber name.
            if (chamber.IsCoolingBuffer())
            {
                var buffer = DEVICE.GetDevice<IoCoolingBuffer>(chamber.ToString());
                if (buffer.Busy)
                {
                    reason = "buffer is not idle";
                    return false;
                }
                if (buffer.CheckPinUp())
                {
                    return true;
                }
                reason = "buffer pin not up position";
                return false;
            }

            if (chamber.IsAligner())
            {
                return true;
            }

            if (chamber.IsBuffer())
            {
                return true;
            }

            reason = "error target";
            return false;
        }

        /// <summary>
        /// In simulator mode, and for any module other than the robot, the wafer record decides.
        /// For the robot, slot 0 reads the blade-1 presence sensor and every other slot the blade-2
        /// sensor.
        /// </summary>
        protected bool CheckSensorNoWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                return WaferManager.Instance.CheckNoWafer(chamber, slot);
            }
            if (chamber != RobotInfo.MODULE)
            {
                return WaferManager.Instance.CheckNoWafer(chamber, slot);
            }
            if (slot == 0)
            {
                return !robot.IsWaferPresenceOnBlade1;
            }
            return !robot.IsWaferPresenceOnBlade2;
        }

        /// <summary>
        /// Mirror of CheckSensorNoWafer with the same sources: the record in simulator mode or for
        /// other modules, blade-1 sensor for slot 0 and blade-2 sensor for any other slot.
        /// </summary>
        protected bool CheckSensorHasWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                return WaferManager.Instance.CheckHasWafer(chamber, slot);
            }
            if (chamber != RobotInfo.MODULE)
            {
                return WaferManager.Instance.CheckHasWafer(chamber, slot);
            }
            if (slot == 0)
            {
                return robot.IsWaferPresenceOnBlade1;
            }
            return robot.IsWaferPresenceOnBlade2;
        }
        #endregion

        #region for flipper

        /// <summary>
        /// Set by Start for turnover-station sources; it picks which chain Monitor builds.
        /// </summary>
        bool isFlipper = false;
        private bool CheckFlipperIsIdle()
        {
            return RouteManager1.Instance.GetFlipper().IsIdle;
        }

        /// <summary>
        /// Only posts the request and returns true; CheckFlipperOpen is the completion check that
        /// waits for the flipper to enter transfer.
        /// </summary>
        private bool NotifyFlipperOpen()
        {
            RouteManager1.Instance.GetFlipper().PostMsg(FLP.FlipperEntity.FlipperMSG.PrepareTransfer);
            return true;
        }

        /// <summary>
        /// Posts end-of-transfer and returns true; CheckFlipperIsIdle then waits for the flipper to
        /// go idle.
        /// </summary>
        private bool NotifyFlipperClose()
        {
            RouteManager1.Instance.GetFlipper().PostMsg(FLP.FlipperEntity.FlipperMSG.EndTransfer);
            return true;
        }

        /// <summary>
        /// Posts PrepareTransfer again on every poll until the flipper reports transfer, so a
        /// request it misses is sent again before the 80000 ms step timeout.
        /// </summary>
        private bool CheckFlipperOpen()
        {
            if (!RouteManager1.Instance.GetFlipper().IsTransfer)
            {
                RouteManager1.Instance.GetFlipper().PostMsg(FLP.FlipperEntity.FlipperMSG.PrepareTransfer);
                return false;
            }
            return true;
        }
        #endregion
    }
}
