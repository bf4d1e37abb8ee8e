/*
 * Drives the EFEM robot through one place operation, putting the wafer or wafers held on the
 * chosen blade into a target station slot. Start checks that wafer tracking shows the target slot
 * empty, works out a post-place delay and chooses one of two step chains. Monitor is then polled
 * and returns Runner.Status; each step pairs an action with a completion check and a timeout. For
 * a turnover station the chain handshakes with the flipper entity before and after the place.
 * Otherwise it reads blade presence, runs interlocks, places, closes the load lock ATM door where
 * the station controls it, waits and lowers a cooling buffer. Station, Slot and Blade must be set
 * before Start.
 */
using System.Collections.Generic;
using Aitex.Core.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using briteDor.Devices;
using briteDor.FSM;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using MECF.Framework.Common.SubstrateTrackings;
using System.Reflection;
using System.Threading;
using static briteDor.Modules.FLP.FlipperEntity;
using briteDor.Modules.FLP;
using briteDor.Modules.PM;
using briteDor.tool;
using EV = briteDor.tool.EV;


namespace briteDor.Modules.EFEMs.Routine
{
    public class PlaceRoutine : ModuleRoutineBase, IRoutine
    {

        /// <summary>
        /// Step keys for the Runner. The order here is not the run order; the chains in Monitor set
        /// that order, and each chain uses only some of these steps.
        /// </summary>
        public enum PlaceStep
        {
            WaitForPlaceModuleIdle,
            CoolBufferMoveUP,
            CheckBladeWaferIsExist,
            CheckBeforePlace,
            PlaceWafer,
            LoadLockCloseAtmDoor,
            WaitForCoolBuffer,
            CoolBufferMoveDown,
            WaitCoolBufferMoveDown,
            CheckAfterPlace,
            NotifyFlipperPrepare,
            NotifyFlipperOver
        }
        private string _routinename = "PlaceRoutine";
        private string _errorhead = "cannot place for the reason:";
        /// <summary>
        /// Static readonly, so it is read once for the class. A missing define gives false, and
        /// then both load lock door steps only log and pass.
        /// </summary>
        protected static readonly bool LoadLockDoorControlByStation = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("LLDoorControlByStation").GetValueOrDefault();
        public LoadPort _lpDevice = null;
        protected bool MultiWaferSize = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MultiWaferSize").GetValueOrDefault();
        private bool _skipWait = false;
        private SCConfigItem _scPlaceTimeout = null;
        MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase.RobotBaseDevice robot = null;
        protected Aligner aligner = null;
        private int _timeout = 0;
        private int _axisTimeout = 0;
        private int _axisSpeed = 0;
        protected IoCoolingBuffer buffer1 = null;
        protected IoCoolingBuffer buffer2 = null;
        protected briteDor.Devices.PA.PreAligner aligner1 = null;
        protected briteDor.Devices.PA.PreAligner aligner2 = null;
        protected briteDor.Devices.LoadLockDevice ll1 = null;
        protected briteDor.Devices.LoadLockDevice ll2 = null;
        /// <summary>
        /// Only when this define is true does the constructor read the axis timeout and speed;
        /// otherwise both stay 0.
        /// </summary>
        protected readonly bool HaveMotionAxis = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MotionAxisInstalled").GetValueOrDefault();
        protected IoCoolingBuffer _ioCoolBuffer = null;
        private int _alignerdelay = 0;
        private int _coolingdelay = 0;

        /// <summary>
        /// Read when the instance is created and passed as the third argument to
        /// robot.ReadParameter in CheckBladeWaferIsExist.
        /// </summary>
        private int _existInterval = SC.GetValue<int>("Robot.Robot.ExistInterval");

        /// <summary>
        /// When any of the three is nonzero, PlaceWafer sends PlaceEx with these offsets; when all
        /// are 0 it sends the plain Place command.
        /// </summary>
        protected int OffsetX = 0;
        protected int OffsetY = 0;
        protected int OffsetZ = 0;

        /// <summary>
        /// Looks up devices by name once. The two pin-down delays read here are read again in
        /// Start, so each run uses the current config values.
        /// </summary>
        public PlaceRoutine(ModuleName module) : base(module)
        {
            robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            _alignerdelay = SC.GetValue<int>("System.AlignerPinDownDelay");
            _coolingdelay = SC.GetValue<int>("System.CoolingPinDownDelay");
            _scPlaceTimeout = SC.GetConfigItem("Robot.TimeLimitForPlaceWafer");
            aligner = DEVICE.GetDevice<Aligner>("Aligner");
            buffer1 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer1");
            buffer2 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer2");
            aligner1 = DEVICE.GetDevice<briteDor.Devices.PA.PreAligner>("Aligner1");
            aligner2 = DEVICE.GetDevice<briteDor.Devices.PA.PreAligner>("Aligner2");
            if (HaveMotionAxis)
            {
                _axisTimeout = SC.GetValue<int>("MotionAxis.MoveTimeout");
                _axisSpeed = SC.GetValue<int>("MotionAxis.AutoSpeed");
            }
        }

        /// <summary>
        /// 将机械手Blade1还是blade2上面的wafer放到当前的站点
        /// </summary>
        public ModuleName Station { get; set; }

        /// <summary>
        /// 目标station的slot位置
        /// </summary>
        public int Slot { get; set; }

        /// <summary>
        /// 盛放wafer那只blade 根据 <see cref="Hand"/> 取值
        /// </summary>
        public Hand Blade { get; set; }

        /// <summary>
        /// Set by Start when Station is a turnover station; Monitor uses it to choose between the
        /// flipper chain and the normal chain.
        /// </summary>
        private bool _isFlipper = false;
        public RState Start(params object[] objs)
        {
            // The flag is cleared on every start, so a flipper run does not change the chain used
            // for a later place to another station.
            Reset();
            _isFlipper = false;
            _alignerdelay = SC.GetValue<int>("System.AlignerPinDownDelay");
            _coolingdelay = SC.GetValue<int>("System.CoolingPinDownDelay");
            // Scaled by 1000, so a RobotCommandTimeout of 30 gives 30000. That value is the
            // timeout for every step except the place motion, which uses the fixed 600000.
            _timeout = robot.RobotCommandTimeout * 1000;
            // A wait after placing is needed only when offline and the target is a cooling buffer
            // or aligner. For example, a CoolingPinDownDelay of 5 at CoolingBuffer1 gives
            // delaytime 5000. The same delay at an aligner would use AlignerPinDownDelay instead.
            if (!Singleton<EfemEntity>.Instance.IsOnlineMode && (ModuleHelper.IsCoolingBuffer(Station) || ModuleHelper.IsAligner(Station)))
            {
                delaytime = ModuleHelper.IsCoolingBuffer(Station) ? _coolingdelay * 1000 : _alignerdelay * 1000;
            }
            else
            {
                delaytime = 0;
            }
            // Refuses before the Runner starts if tracking already records a wafer at the target
            // slot, so no step runs and Failed is returned.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(Station, Slot))
            {
                LogObject.Error(Station.ToString(), "站点有wafer 无法Place");
                return RState.Failed;
            }
            if (ModuleHelper.IsTurnOverStation(Station))
                _isFlipper = true;
            return Runner.Start(Module, "Place Routine");
        }

        /// <summary>
        /// Polled after Start. Each call goes through the chain for the current path and reports
        /// Runner.Status to the caller.
        /// </summary>
        public RState Monitor()
        {

            if (_isFlipper)
            {
                // Flipper path: wait for the flipper to be idle, post PrepareTransfer and wait for
                // IsTransfer, run the interlocks, place, post EndTransfer and wait for idle again,
                // then confirm the blades are empty. It does not read blade presence or move a
                // cooling buffer, and delaytime is not used.
                Runner.Wait(PlaceStep.WaitForPlaceModuleIdle, CheckFlipperIsIdle, _timeout)
                    .Run(PlaceStep.NotifyFlipperPrepare, NotifyFlipperOpen, CheckFlipperOpen, _timeout)
                    .Run(PlaceStep.CheckBeforePlace, NullFun, CheckBeforePlace, _timeout)
                    .Run(PlaceStep.PlaceWafer, PlaceWafer, WaitRobotMotion, 600000)
                    .Run(PlaceStep.NotifyFlipperOver, NotifyFlipperClose, CheckFlipperIsIdle, _timeout)
                    .End(PlaceStep.CheckAfterPlace, NullFun, CheckAfterPlace, _timeout);

            }
            else
            {
                // Normal path. The blade presence read is followed by a wait for the robot to be
                // ready, because the read goes through the robot. The Delay step uses the
                // delaytime from Start, which is 0 online and for stations other than buffers and
                // aligners.
                Runner
                    .Run(PlaceStep.CoolBufferMoveUP, CoolBufferMoveUP, WaitCoolBufferMoveUp, _timeout)
                    .Run(PlaceStep.CheckBladeWaferIsExist, CheckBladeWaferIsExist, WaitRobotMotion, _timeout)
                    .Run(PlaceStep.CheckBeforePlace, NullFun, CheckBeforePlace, _timeout)
                    .Run(PlaceStep.PlaceWafer, PlaceWafer, WaitRobotMotion, 600000)
                    .Run(PlaceStep.LoadLockCloseAtmDoor, LoadLockCloseAtmDoor, LoadLockCloseAtmDoorOut, _timeout)
                    .Delay(PlaceStep.WaitForCoolBuffer, delaytime)
                    .Run(PlaceStep.CoolBufferMoveDown, CoolBufferMoveDown, WaitCoolBufferMoveDown, _timeout)
                    .End(PlaceStep.CheckAfterPlace, NullFun, CheckAfterPlace, _timeout);

            }

            return Runner.Status;
        }
        bool CheckFlipperIsIdle()
        {
            return Singleton<RouteManager1>.Instance.GetFlipper().IsIdle;
        }
        /// <summary>
        /// Returns true as soon as the message is posted; whether the flipper has switched to
        /// transfer is judged separately by CheckFlipperOpen.
        /// </summary>
        bool NotifyFlipperOpen()
        {
            Singleton<RouteManager1>.Instance.GetFlipper().PostMsg(FlipperMSG.PrepareTransfer);
            return true;
        }
        /// <summary>
        /// Sent after the robot has finished placing; the step completes only when
        /// CheckFlipperIsIdle sees the flipper idle again.
        /// </summary>
        bool NotifyFlipperClose()
        {
            Singleton<RouteManager1>.Instance.GetFlipper().PostMsg(FlipperMSG.EndTransfer);
            return true;
        }
        bool CheckFlipperOpen()
        {
            return Singleton<RouteManager1>.Instance.GetFlipper().IsTransfer;
        }
        /// <summary>
        /// Completion check after the place: every robot slot used by Blade must read empty. If any
        /// does not, it asks a load port target to abort, posts a system alert and returns false.
        /// Blade1 checks slot (int)Blade only.
        /// </summary>
        private bool CheckAfterPlace()
        {
            switch (Blade)
            {
                case Hand.Blade1:
                    if (!CheckSensorNoWafer(ModuleName.Robot, (int)Blade))
                    {
                        LogObject.Error("Robot", "Wafer Is Still Detected on blade1 After Place!");
                        if (ModuleHelper.IsLoadPort(Station))
                            Singleton<RouteManager1>.Instance.GetLP(Station).PostMsg(EnumEFEMMSG.AbortRequest);
                        EV.PostMessage(ModuleName.System.ToString(), EventEnum.DefaultAlert);
                        return false;
                    }
                    break;

                case Hand.Blade2:
                    // Blade2 checks Blade2Slots slots starting at (int)Blade. With Blade2Slots 5
                    // and Blade2 at index 1, that is robot slots 1 to 5.
                    for (int s = 0; s < robot.Blade2Slots; s++)
                    {
                        if (!CheckSensorNoWafer(ModuleName.Robot, (int)Blade + s))
                        {
                            LogObject.Error("Robot", "Wafer Is Still Detected on blade2 After Place!");
                            if (ModuleHelper.IsLoadPort(Station))
                                Singleton<RouteManager1>.Instance.GetLP(Station).PostMsg(EnumEFEMMSG.AbortRequest);
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.DefaultAlert);
                            return false;
                        }
                    }
                    break;

                default:
                    // Any other hand value covers both blades, slots 0 to Blade2Slots. With
                    // Blade2Slots 5 that is 6 slots, 0 to 5.
                    for (int s = 0; s < robot.Blade2Slots + 1; s++)
                    {
                        if (!CheckSensorNoWafer(ModuleName.Robot, s))
                        {
                            if (ModuleHelper.IsLoadPort(Station))
                                Singleton<RouteManager1>.Instance.GetLP(Station).PostMsg(EnumEFEMMSG.AbortRequest);
                            EV.PostMessage(ModuleName.System.ToString(), EventEnum.DefaultAlert);
                            return false;
                        }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Only an offline cooling buffer target has anything to wait for. It needs the buffer
        /// reporting moved down and not busy, and a buffer in error keeps the check false.
        /// </summary>
        private bool WaitCoolBufferMoveDown()
        {
            if (!Singleton<EfemEntity>.Instance.IsOnlineMode && ModuleHelper.IsCoolingBuffer(Station))
            {
                IoCoolingBuffer cooling = GetCoolBuffer(Station);
                if (!cooling.Error)
                    return cooling.CheckMovedDown() && !cooling.Busy;
                else
                    return false;
            }
            else
                return true;
        }
        /// <summary>
        /// Lowers the buffer pins only for an offline cooling buffer target. Every other station
        /// returns true without a command.
        /// </summary>
        private bool CoolBufferMoveDown()
        {
            if (!Singleton<EfemEntity>.Instance.IsOnlineMode && ModuleHelper.IsCoolingBuffer(Station))
            {
                IoCoolingBuffer cooling = GetCoolBuffer(Station);
                string reason = "";
                // The || stops Move being sent when the pins already read down. Otherwise the move
                // uses the wafer size that tracking now records at the station slot, which is the
                // wafer just placed.
                if (cooling.CheckPinDown() || cooling.Move(Singleton<WaferManager>.Instance.GetWaferSize(Station, Slot), false, out reason))
                {
                    return true;
                }
                else
                {
                    LogObject.Error(_routinename, _errorhead + reason);
                    return false;
                }
            }
            else if (ModuleHelper.IsAligner(Station))
            {
                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// Simulator mode, or any module other than Robot, is answered from wafer tracking. For the
        /// robot, slot 0 reads the Blade1 sensor and every other slot reads the one Blade2 sensor,
        /// so robot slots 1 to 5 all give the same answer.
        /// </summary>
        private bool CheckSensorNoWafer(ModuleName chamber, int slot)
        {
            return SC.GetValue<bool>("System.IsSimulatorMode") || chamber != ModuleName.Robot
                ? Singleton<WaferManager>.Instance.CheckNoWafer(chamber, slot)
                : slot == 0 ? !robot.IsWaferPresenceOnBlade1 : !robot.IsWaferPresenceOnBlade2;
        }

        /// <summary>
        /// Acts only when the load lock door is controlled by station, the target is a load lock
        /// and the EFEM is offline. A door that already reads Closed gets no command. Failure to
        /// send the close returns false and logs the message from CloseAtmDoor.
        /// </summary>
        private bool LoadLockCloseAtmDoor()
        {
            if (LoadLockDoorControlByStation && ModuleHelper.IsLoadLock(Station) && !Singleton<EfemEntity>.Instance.IsOnlineMode)
            {
                string msg = string.Empty;
                if (LoadLockDevice.LoadLockAtmDoorState == LoadLockDoorState.Closed || LoadLockDevice.CloseAtmDoor(out msg))
                {
                    LogObject.Info("LL", "ATM Door Closed");
                    return true;
                }
                else
                {
                    LogObject.Error("LL", "ATM Door cannot Closed " + msg);
                    return false;
                }
            }
            else
            {
                LogObject.Info("LL", "LL not has to control ATM");
                return true;
            }

        }
        /// <summary>
        /// Completion check for the door step. It sends nothing and passes once the shared door
        /// state reads Closed; when no door control applies it passes at once.
        /// </summary>
        private bool LoadLockCloseAtmDoorOut()
        {
            if (LoadLockDoorControlByStation && ModuleHelper.IsLoadLock(Station) && !Singleton<EfemEntity>.Instance.IsOnlineMode)
            {
                string msg = string.Empty;
                if (LoadLockDevice.LoadLockAtmDoorState == LoadLockDoorState.Closed)
                {
                    LogObject.Info("LL", "ATM Door Closed");
                    return true;
                }
                else
                {
                    LogObject.Error("LL", "ATM Door not Closed");
                    return false;
                }
            }
            else
            {
                LogObject.Info("LL", "LL not has to control ATM");
                return true;
            }
        }

        /// <summary>
        /// The return value only tells whether the command was accepted. The motion itself is
        /// judged complete by WaitRobotMotion under the 600000 timeout.
        /// </summary>
        private bool PlaceWafer()
        {
            var placed = OffsetX != 0 || OffsetY != 0 || OffsetZ != 0 ?
                robot.PlaceEx(Blade, Station.ToString(), Slot, OffsetX, OffsetY, OffsetZ, 0) :
                robot.Place(Blade, Station.ToString(), Slot);
            if (placed)
            {
                LogObject.Info("Place", $"执行成功:{Station}-{Slot}");
                return true;
            }
            else
            {
                LogObject.Error("Place", "执行失败");
                return false;
            }
        }

        /// <summary>
        /// Used as the completion check of its step, with NullFun as the action. It passes only
        /// when the robot interlocks allow the target, tracking and sensors agree the blade holds
        /// wafers and the station slots are empty, and a cooling buffer target has its pins up.
        /// </summary>
        private bool CheckBeforePlace()
        {
            string reason = "";
            if (!CheckRobotMotionInterlock(Station, Slot, out reason))
            {
                LogObject.Error("Place", "cannot place for the reason:" + reason);
                return false;
            }
            switch (Blade)
            {
                case Hand.Blade1:
                    // Blade1 needs the station slot empty in tracking, robot slot (int)Blade
                    // recorded as Normal, and the presence sensor confirming a wafer.
                    if (!Singleton<WaferManager>.Instance.CheckWafer(Station, Slot, WaferStatus.NoExist))
                    {
                        return false;
                    }
                    if (!Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Robot, (int)Blade, WaferStatus.Normal))
                    {
                        return false;
                    }
                    if (!CheckSensorHasWafer(ModuleName.Robot, (int)Blade))
                    {
                        return false;
                    }
                    break;

                case Hand.Blade2:
                default:
                    bool robotHasWafers = true;
                    int first = Blade == Hand.Blade2 ? (int)Hand.Blade2 : 0;//Blade2 用机械手槽 1..Blade2Slots, 双臂用槽 0..Blade2Slots
                    // Trace with Blade2Slots 5: Blade2 gives first 1 and s from 0 to 4, so station
                    // slots Slot to Slot+4 pair with robot slots 1 to 5. The default case gives
                    // first 0 and s from 0 to 5, so station slots Slot to Slot+5 pair with robot
                    // slots 0 to 5.
                    for (int s = 0; s < robot.Blade2Slots + 1 - first; s++)
                    {
                        if (!Singleton<WaferManager>.Instance.CheckWafer(Station, Slot + s, WaferStatus.NoExist))
                        {
                            return false;
                        }
                        // The Normal status is collected over every slot and tested only after the
                        // loop. An occupied station slot or a missing sensor reading fails at
                        // once.
                        robotHasWafers &= Singleton<WaferManager>.Instance.CheckWafer(ModuleName.Robot, first + s, WaferStatus.Normal);
                        if (!CheckSensorHasWafer(ModuleName.Robot, first + s))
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
            // Only a cooling buffer target has an extra condition: its pins must be up. Any other
            // station passes here, and a buffer with pins down posts a warning and fails.
            if (!ModuleHelper.IsCoolingBuffer(this.Station) || DEVICE.GetDevice<IoCoolingBuffer>(this.Station.ToString()).CheckPinUp())
            {
                return true;
            }
            EV.PostWarningLog(this.Station.ToString(), "Can not place wafer to buffer, buffer isn't pick position.");
            return false;
        }
        /// <summary>
        /// Same source rule as CheckSensorNoWafer: tracking in simulator mode or for non-robot
        /// modules, otherwise the Blade1 sensor for slot 0 and the Blade2 sensor for any other
        /// slot.
        /// </summary>
        private bool CheckSensorHasWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode") || chamber != ModuleName.Robot)
                return Singleton<WaferManager>.Instance.CheckHasWafer(chamber, slot);
            return slot == 0 ? this.robot.IsWaferPresenceOnBlade1 : this.robot.IsWaferPresenceOnBlade2;
        }
        /// <summary>
        /// Asks the robot to check wafer presence on blade index 0 for Blade1, and on index 1 for
        /// every other hand value. A refused request fails the action; the reply is awaited through
        /// WaitRobotMotion.
        /// </summary>
        private bool CheckBladeWaferIsExist()
        {
            if (!robot.ReadParameter("CheckWaferIsPresence", Blade == Hand.Blade1 ? 0 : 1, _existInterval))
            {
                LogObject.Error("Robot", "手臂上无片 无法place");
                return false;
            }
            else
            {
                LogObject.Info("Robot", "手臂上有片 可以正常place");
                return true;
            }
        }
        /// <summary>
        /// Shared completion check for robot commands. An error state is only logged, and the check
        /// keeps returning false while the robot is not ready.
        /// </summary>
        private bool WaitRobotMotion()
        {
            if (robot.IsReady())
            {
                LogObject.Info("Robot", "robot is ready.");
                return true;
            }
            else
            {
                if (robot.IsError)
                {
                    LogObject.Info("Robot", "Robot进入Error");
                }

                return false;
            }

        }
        private bool WaitCoolBufferMoveUp()
        {
            if (ModuleHelper.IsAligner(Station))
            {
                return true;
            }
            else
                return true;
        }
        private bool CoolBufferMoveUP()
        {
            if (ModuleHelper.IsAligner(Station))
            {
                return true;
            }
            else
                return true;
        }

        public void Abort()
        {
        }
        /// <summary>
        /// Written in Start and read by the Delay step in Monitor's normal chain.
        /// </summary>
        private int delaytime = 0;

        /// <summary>
        /// Maps CoolingBuffer1 and CoolingBuffer2 to their devices. Any other name returns whatever
        /// _ioCoolBuffer last held, which is null until one of the two has been mapped.
        /// </summary>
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
        /// Gate checked in this order: a robot in Error state fails and aborts a load port target;
        /// a robot that is not ready fails; then target-specific rules apply. reason carries the
        /// text that CheckBeforePlace logs.
        /// </summary>
        protected bool CheckRobotMotionInterlock(ModuleName chamber, int slot, out string reason)
        {
            reason = string.Empty;
            if (robot.RobotState == MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotStateEnum.Error)
            {
                reason = "robot is error.";
                if (ModuleHelper.IsLoadPort(Station))
                    Singleton<RouteManager1>.Instance.GetLP(Station).PostMsg(EnumEFEMMSG.AbortRequest);
                return false;
            }
            else if (!robot.IsReady())
            {
                reason = string.Format("robot isn't Ready.");
                return false;
            }
            else if (chamber == ModuleName.Aligner)
            {
                if (robot.IsReady())
                    return true;
                else
                {
                    reason = string.Format($"aligner isn't Ready.");
                    return false;
                }

            }
            else
            {
                // A turnover station passes as soon as the robot is ready. The flipper's own
                // readiness is handled by the handshake steps in Monitor.
                if (ModuleHelper.IsTurnOverStation(chamber))
                {
                    if (robot.IsReady())
                        return true;
                }
                if (ModuleHelper.IsLoadPort(chamber))
                {
                    // A load port must allow wafer transfer and must have no map error. When it is
                    // not loaded, its door-open, present and ready signals are also tested before
                    // it passes.
                    MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase.LoadPortBaseDevice module = DEVICE.GetDevice<MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase.LoadPortBaseDevice>(chamber.ToString());
                    if (!module.IsEnableTransferWafer(out reason))
                    {
                        reason = string.Format($"{string.Format("{0} isn't Ready.The reason is {1}", chamber, reason)}");
                        return false;
                    }
                    else if (module.MapError)
                    {
                        reason = string.Format($"{chamber.ToString()} Map has crossed error.");
                        return false;
                    }
                    else
                    {
                        if (ModuleHelper.IsLoadPort(chamber) && !Singleton<RouteManager1>.Instance.GetLP(chamber).IsLoaded)
                        {
                            if (Singleton<RouteManager1>.Instance.GetLP(chamber).IsDoorOpen)
                            {
                                reason = string.Format($"{chamber.ToString()} SMIF1PODOPEN signal is Off.");
                                return false;
                            }
                            if (Singleton<RouteManager1>.Instance.GetLP(chamber).IsPresent)
                            {
                                reason = string.Format($"{chamber.ToString()} SensorSMIF1PODPRESENT signal is Off,Foup is presence.");
                                return false;
                            }
                            if (Singleton<RouteManager1>.Instance.GetLP(chamber).IsReady)
                            {
                                reason = string.Format($"{chamber.ToString()} SensorSMIF1READY signal is Off.");
                                return false;
                            }
                        }
                        return true;
                    }
                }
                else
                {
                    if (ModuleHelper.IsLoadLock(chamber) || ModuleHelper.IsPm(chamber))
                    {
                        // For a load lock the result is the door-open signal for its group and
                        // slot 0 being empty in tracking. A door message set later replaces the
                        // tracked-wafer message, so reason holds the last cause found.
                        if (Singleton<WaferManager>.Instance.CheckHasWafer(chamber, 0))
                            reason = "记录中该位置有wafer";
                        switch (chamber)
                        {
                            case ModuleName.LoadLock1:
                            case ModuleName.LoadLock1Inner:
                            case ModuleName.LoadLock1Outer:
                                if (!DeviceModel.LL1DoorIsOpen.Value)
                                    reason = $@"{chamber}门信号未开启 无法传送";
                                return DeviceModel.LL1DoorIsOpen.Value && Singleton<WaferManager>.Instance.CheckNoWafer(chamber, 0);
                            case ModuleName.LoadLock2:
                            case ModuleName.LoadLock2Inner:
                            case ModuleName.LoadLock2Outer:
                                if (!DeviceModel.LL2DoorIsOpen.Value)
                                    reason = $@"{chamber}门信号未开启 无法传送";
                                return DeviceModel.LL2DoorIsOpen.Value && Singleton<WaferManager>.Instance.CheckNoWafer(chamber, 0);
                            default:
                                return true;
                        }
                    }
                    else if (ModuleHelper.IsCoolingBuffer(chamber))
                    {
                        // A cooling buffer must not be busy and must have its pins up, the
                        // position where the robot can place onto it.
                        IoCoolingBuffer buffer = DEVICE.GetDevice<IoCoolingBuffer>(chamber.ToString());
                        if (buffer.Busy)
                        {
                            reason = "buffer is not idle";
                            return false;
                        }
                        else if (buffer.CheckPinUp()) return true;
                        else
                        {
                            reason = "buffer pin not up position";
                            return false;
                        }
                    }
                    else if (ModuleHelper.IsAligner(Station))
                    {
                        return true;
                    }
                    else if (ModuleHelper.IsBuffer(Station))
                    {
                        return true;
                    }
                    else
                    {
                        reason = "error target";
                        return false;
                    }
                }
            }
        }
    }
}
