/*
 * Runs a wafer exchange at Source/Slot with the EFEM robot: the blade named by PlaceBlade holds
 * the wafer to put down, and the other blade takes the wafer that is already there. Source, Slot
 * and PlaceBlade must be set before Start. Start reads the timeout and delay settings, chooses the
 * pick hand and the flipper flag, then starts Runner. Monitor chains the step functions through
 * Runner, and each step pairs an action with a completion check and the shared _timeout. Monitor
 * builds one of three sequences: turnover station, buffer, or a single robot swap command.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using briteDor.Devices;
using briteDor.Devices.PA;
using briteDor.FSM;
using briteDor.Modules.FLP;
using briteDor.tool;
using Aitex.Core.Common;
using EventEnum = Aitex.Core.RT.Event.EventEnum;

namespace briteDor.Modules.EFEMs.Routine
{
    public class SwapRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Step keys passed to Runner; each Wait, Run, Delay and End call in Monitor names one of
        /// these.
        /// </summary>
        public enum SwapStep
        {
            WaitForSwapIdle,
            CoolBufferMoveUP,
            WaitCoolBufferMoveUp,
            CheckBlade1WaferIsExist,
            CheckBlade2WaferIsExist,
            CheckBeforeSwap,
            SwapWafer,
            PickWafer,
            WaitRobotMotion,
            PlaceWafer,
            CoolBufferMoveDown,
            WaitCoolBufferMoveDown,
            CheckAfterSwap,
            TimeDelay,
            NotifyFlipperPrepare,
            NotifyFlipperOver
        }

        private SCConfigItem _scSwapTimeout = null;

        /// <summary>
        /// Shared timeout for every Runner step in Monitor. Start sets it to RobotCommandTimeout
        /// times 1000, so a setting of 30 gives 30000.
        /// </summary>
        private int _timeout = 0;//ms
        private int _alignerdelay = 0;
        private int _coolingdelay = 0;
        /// <summary>
        /// Pause after the place or swap step, before the pins go down or the flipper is released.
        /// It is nonzero only offline, and only when Source is a cooling buffer or an aligner.
        /// </summary>
        private int delaytime = 0;
        /// <summary>
        /// Used only by fSwapWafer: if any of the three is nonzero, SwapEx is called with them,
        /// otherwise plain Swap.
        /// </summary>
        protected int OffsetX;
        protected int OffsetY;
        protected int OffsetZ;

        RobotBaseDevice robot;
        protected MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.Aligner aligner = null;
        protected IoCoolingBuffer _ioCoolBuffer;
        protected IoCoolingBuffer buffer1 = null;
        protected IoCoolingBuffer buffer2 = null;
        protected PreAligner aligner1 = null;
        protected PreAligner aligner2 = null;
        protected LoadLockDevice ll1 = null;
        protected LoadLockDevice ll2 = null;

        public MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPort _lpDevice;    
        /// <summary>
        /// Pick offsets for fPickWafer: if any of the three is nonzero, PickEx is used instead of
        /// Pick.
        /// </summary>
        private int _offsetXPick;
        private int _offsetYPick;
        private int _offsetZPick;
        /// <summary>
        /// Place offsets for fPlaceWafer, chosen the same way between PlaceEx and Place.
        /// </summary>
        private int _offsetXPlace;
        private int _offsetYPlace;
        private int _offsetZPlace;

        /// <summary>
        /// Read once when the routine is constructed, then passed as the third argument of both
        /// blade presence reads.
        /// </summary>
        private int _existInterval = SC.GetValue<int>("Robot.Robot.ExistInterval");

        /// <summary>
        /// Target chamber. It chooses the Monitor branch, the delay, and which device checks and
        /// motions apply.
        /// </summary>
        public ModuleName Source { get; set; }
        public int Slot { get; set; }
        /// <summary>
        /// Blade that carries the wafer into Source. Start makes _pickHand the opposite blade, and
        /// fCheckAfterSwap expects this blade to end empty.
        /// </summary>
        public Hand PlaceBlade { get; set; }
        /// <summary>
        /// Set only in Start: Blade2 when PlaceBlade is Blade1, otherwise Blade1.
        /// </summary>
        private Hand _pickHand;
        /// <summary>
        /// True only when Start finds Source to be a turnover station. It selects the flipper
        /// sequence in Monitor.
        /// </summary>
        private bool _IsFlipper = false;

        /// <summary>
        /// 初始化
        /// </summary>
        public SwapRoutine(ModuleName module) : base(module)
        {
            Module = module;
            Name = "Swap Routine";

            // Devices are looked up by name once here. GetCoolBuffer depends on buffer1 and
            // buffer2 resolved at this point.
            _scSwapTimeout = SC.GetConfigItem("Robot.TimeLimitForPlaceWafer");
            robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            aligner = DEVICE.GetDevice<MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.Aligner>("Aligner");
            buffer1 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer1");
            buffer2 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer2");           
            aligner1 = DEVICE.GetDevice<PreAligner>("Aligner1");
            aligner2 = DEVICE.GetDevice<PreAligner>("Aligner2");
        }

        public RState Monitor()
        {
            // Turnover path: wait for the flipper to be idle, post PrepareTransfer and wait for
            // IsTransfer, then check both blades and the interlocks. Next, pick into the empty
            // blade and then place the carried wafer, so the slot is emptied before the robot puts
            // a wafer into it. After the delay, post EndTransfer and wait for idle again. The
            // buffer branch below follows the same pick-then-place order, but wraps it in the
            // cooling buffer pin moves instead of the flipper handshake.
            if (_IsFlipper)
            {
                //处理flipper的换片
                Runner.Wait(SwapStep.WaitForSwapIdle, CheckFlipperIsIdle, this._timeout)
                  .Run(SwapStep.NotifyFlipperPrepare, NotifyFlipperOpen, CheckFlipperOpen, this._timeout)
                  .Run(SwapStep.CheckBlade1WaferIsExist, fCheckBlade1WaferIsExist, fRobotReady, this._timeout)
                  .Run(SwapStep.CheckBlade2WaferIsExist, fCheckBlade2WaferIsExist, fRobotReady, this._timeout)
                  .Run(SwapStep.CheckBeforeSwap, NullFun, fCheckBeforeSwap, this._timeout)                 
                  .Run(SwapStep.PickWafer, fPickWafer, fWaitRobotMotion, _timeout)
                  .Run(SwapStep.PlaceWafer, fPlaceWafer, fWaitRobotMotion, _timeout)
                  .Delay(SwapStep.TimeDelay, delaytime)
                  .Run(SwapStep.NotifyFlipperOver,NotifyFlipperClose,CheckFlipperIsIdle ,this._timeout)
                  .End(SwapStep.CheckAfterSwap, NullFun,fCheckAfterSwap,this._timeout);

            }
            else if (ModuleHelper.IsBuffer(Source))
            {
                //coolBuffer不用参与swap 
                Runner.Run(SwapStep.CoolBufferMoveUP, fCoolBufferMoveUP, fWaitCoolBufferMoveUp,this._timeout)
               .Run(SwapStep.CheckBlade1WaferIsExist, fCheckBlade1WaferIsExist, fRobotReady, _timeout)
               .Run(SwapStep.CheckBlade2WaferIsExist, fCheckBlade2WaferIsExist, fRobotReady, _timeout)
               .Run(SwapStep.CheckBeforeSwap, NullFun, fCheckBeforeSwap, _timeout)
               .Run(SwapStep.PickWafer, fPickWafer, fWaitRobotMotion, _timeout)
               .Run(SwapStep.PlaceWafer, fPlaceWafer, fWaitRobotMotion, _timeout)
               .Delay(SwapStep.TimeDelay, delaytime)
               .Run(SwapStep.CoolBufferMoveDown, fCoolBufferMoveDown, fWaitCoolBufferMoveDown,_timeout)
               .End(SwapStep.CheckAfterSwap, NullFun, fCheckAfterSwap, _timeout);
            }
            else
            {
                // Default path: raise the cooling buffer pins if Source is one, check both blades
                // and the interlocks, issue one combined swap motion, wait the delay, lower the
                // pins, then verify the blades.
                Runner.Run(SwapStep.CoolBufferMoveUP, fCoolBufferMoveUP, fWaitCoolBufferMoveUp, this._timeout)
              .Run(SwapStep.CheckBlade1WaferIsExist, fCheckBlade1WaferIsExist, fRobotReady, _timeout)
              .Run(SwapStep.CheckBlade2WaferIsExist, fCheckBlade2WaferIsExist, fRobotReady, _timeout)
              .Run(SwapStep.CheckBeforeSwap, NullFun, fCheckBeforeSwap, _timeout)
              .Run(SwapStep.SwapWafer, fSwapWafer, fWaitRobotMotion, _timeout)
              .Delay(SwapStep.TimeDelay, delaytime)
              .Run(SwapStep.CoolBufferMoveDown, fCoolBufferMoveDown, fWaitCoolBufferMoveDown, _timeout)

              .End(SwapStep.CheckAfterSwap, NullFun, fCheckAfterSwap, _timeout);
            }
            // Runner.Status reports the sequence's progress to the caller.
            return Runner.Status;
        }

        /// <summary>
        /// Completion check for the pins-down step. For a cooling buffer it needs CheckMovedDown
        /// true and Busy false. Error gives false, the same result as a move still in progress. Any
        /// other source counts as done at once.
        /// </summary>
        private bool fWaitCoolBufferMoveDown()
        {
            if (ModuleHelper.IsCoolingBuffer(Source))
            {
                IoCoolingBuffer ioCoolBuffer = GetCoolBuffer(Source);
                if (ioCoolBuffer.Error)
                    return false;
                else
                    return ioCoolBuffer.CheckMovedDown() && !ioCoolBuffer.Busy;
            }
            else if (ModuleHelper.IsAligner(Source))
            {              
                return true;
            }
            else
                return true;
        }

        //从腔体获取片，放入robot槽
        private bool fCheckAfterSwap()
        {
            // Final check: the blade that placed must now read empty, and the blade that picked
            // must read a wafer. For example, with PlaceBlade Blade1, robot slot 0 (Blade1) must
            // be empty and slot 1 (Blade2) loaded. Only that Blade1 case posts RobotSwapWaferError
            // when the picked wafer is missing.
            if (PlaceBlade == Hand.Blade1)
            {
                if (!CheckSensorNoWafer(ModuleName.Robot, 0))
                {
                    return false;
                }

                if (!CheckSensorHasWafer(ModuleName.Robot, 1))
                {
                    EV.PostMessage($"{ModuleName.System}", EventEnum.RobotSwapWaferError);
                    return false;
                }
            }
            else
            {                
                if (!CheckSensorNoWafer(ModuleName.Robot, 1))
                {
                    return false;
                }

                if (!CheckSensorHasWafer(ModuleName.Robot, 0))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Skips the move when the pins already read down. The second Move argument is false here
        /// and true in fCoolBufferMoveUP. The failure reason from Move is not kept.
        /// </summary>
        private bool fCoolBufferMoveDown()
        {
            if (ModuleHelper.IsCoolingBuffer(Source))
            {
                IoCoolingBuffer ioCoolBuffer = GetCoolBuffer(Source);
                if (ioCoolBuffer.CheckPinDown())
                    return true;

                // Move is given the size of the wafer tracked at Source/Slot.
                if (!ioCoolBuffer.Move(WaferManager.Instance.GetWaferSize(Source, Slot), false, out string reason))
                    return false;

                return true;
            }
            else if (ModuleHelper.IsAligner(Source))
            {
                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// 放置wafer到chamber
        /// </summary>
        private bool fPlaceWafer()
        {
            // Load locks and cooling buffers get no place command. For them this action returns
            // true without moving the robot.
            if (!ModuleHelper.IsLoadLock(Source))
            {
                if(!ModuleHelper.IsCoolingBuffer(Source))
                {
                    bool ret;
                    if (_offsetXPlace != 0 || _offsetYPlace != 0 || _offsetZPlace != 0)
                        ret = robot.PlaceEx(PlaceBlade, Source.ToString(), Slot, _offsetXPlace, _offsetYPlace, _offsetZPlace);
                    else
                        ret = robot.Place(PlaceBlade, Source.ToString(), Slot);
                    if (ret)
                    {
                        LogObject.Info(ModuleName.System.ToString(), $"Swap place成功");
                        return true;
                    }else
                    {
                        LogObject.Error(ModuleName.System.ToString(), $"Swap place失败");
                        return false;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Shared completion check for pick, place and swap motions. While the robot is in error it
        /// returns false and logs on each call.
        /// </summary>
        private bool fWaitRobotMotion()
        {
            if (robot.IsError)
            {
                LogObject.Info(ModuleName.Robot.ToString(), $"Robot进入Error");
                return false;
            }
            else
                return robot.IsReady();
        }

        private bool fPickWafer()
        {
            // Same source filter as fPlaceWafer. It picks with _pickHand, the blade that
            // fCheckBeforeSwap required to be empty.
            if (!ModuleHelper.IsLoadLock(Source))
            {
                if (!ModuleHelper.IsCoolingBuffer(Source))
                {
                    bool ret;
                    if (_offsetXPick != 0 || _offsetYPick != 0 || _offsetZPick != 0)
                        ret = robot.PickEx(_pickHand, Source.ToString(), Slot, _offsetXPick, _offsetYPick, _offsetZPick);
                    else
                        ret = robot.Pick(_pickHand, Source.ToString(), Slot);
                    if (ret)
                    {
                        LogObject.Info(ModuleName.System.ToString(), $"Swap pick成功");
                        return true;
                    }
                    else
                    {
                        LogObject.Error(ModuleName.System.ToString(), $"Swap pick失败");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A load lock always gets a swap command. Any other source gets one unless it is a cooling
        /// buffer, aligner or turnover station; those return true with no robot motion.
        /// </summary>
        private bool fSwapWafer()
        {
            if (!ModuleHelper.IsLoadLock(Source))
            {
                if (!ModuleHelper.IsCoolingBuffer(Source) && !ModuleHelper.IsAligner(Source) && !ModuleHelper.IsTurnOverStation(Source))
                {
                    bool ret;
                    if (OffsetX != 0 || OffsetY != 0 || OffsetZ != 0)
                        ret = robot.SwapEx(_pickHand, Source.ToString(), Slot, OffsetX, OffsetY, OffsetZ);
                    else
                        ret = robot.Swap(_pickHand, Source.ToString(), Slot);
                    if (ret)
                    {
                        LogObject.Info(ModuleName.System.ToString(), $"Swap成功");
                        return true;
                    }
                    else
                    {
                        LogObject.Error(ModuleName.System.ToString(), $"Swap失败");
                        return false;
                    }
                }
            }
            else
            {
                bool ret;
                if (OffsetX != 0 || OffsetY != 0 || OffsetZ != 0)
                    ret = robot.SwapEx(_pickHand, Source.ToString(), Slot, OffsetX, OffsetY, OffsetZ);
                else
                    ret = robot.Swap(_pickHand, Source.ToString(), Slot);
                if (ret)
                {
                    LogObject.Info(ModuleName.System.ToString(), $"Swap成功");
                    return true;
                }
                else
                {
                    LogObject.Error(ModuleName.System.ToString(), $"Swap失败");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Used as the completion check of the CheckBeforeSwap step, with NullFun as its action.
        /// The interlock reason is not kept.
        /// </summary>
        private bool fCheckBeforeSwap()
        {
            //执行robot的检查
            if (!CheckRobotMotionInterlock(Source, Slot, out string reason))
            {
                return false;
            }

            // When picking with Blade1, the mirror of the else branch applies. Source/Slot must
            // track a Normal wafer. Robot slot 0 must track none and its sensor must read empty.
            // Robot slot 1 must track a Normal wafer and its sensor must read one.
            if (_pickHand == Hand.Blade1)
            {
                #region check wafer and sensor
                if (!WaferManager.Instance.CheckWafer(Source, Slot, WaferStatus.Normal))
                {
                    return false;
                }

                if (WaferManager.Instance.CheckWafer(ModuleName.Robot, 0, WaferStatus.Normal))
                {
                    return false;
                }

                // Outside simulator mode this reads the real blade sensor, not the tracking data.
                if (CheckSensorHasWafer(ModuleName.Robot, 0))
                {
                    return false;
                }


                if (!WaferManager.Instance.CheckWafer(ModuleName.Robot, 1, WaferStatus.Normal))
                {
                    return false;
                }

                if (CheckSensorNoWafer(ModuleName.Robot, 1))
                {
                    return false;
                }
                #endregion
            }
            else
            {
                #region check wafer and sensor
                if (!WaferManager.Instance.CheckWafer(Source, Slot, WaferStatus.Normal))
                {
                    return false;
                }

                if (WaferManager.Instance.CheckWafer(ModuleName.Robot, 1, WaferStatus.Normal))
                {
                    return false;
                }

                if (CheckSensorHasWafer(ModuleName.Robot, 1))
                {
                    return false;
                }


                if (!WaferManager.Instance.CheckWafer(ModuleName.Robot, 0, WaferStatus.Normal))
                {
                    return false;
                }

                if (CheckSensorNoWafer(ModuleName.Robot, 0))
                {
                    return false;
                }
                #endregion
            }

            return true;
        }   
        
        /// <summary>
        /// Completion check that follows each blade presence read.
        /// </summary>
        private bool fRobotReady()
        {
            if (robot.IsReady())
            {
                LogObject.Info("robot", $"RobotReady");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Argument 1 goes with the Blade2 log text, and 0 in fCheckBlade1WaferIsExist goes with
        /// Blade1. Both reads run in every sequence, whichever blade is placing.
        /// </summary>
        private bool fCheckBlade2WaferIsExist()
        {
            if (robot.ReadParameter("CheckWaferIsPresence", 1, _existInterval))
            {
                LogObject.Info(ModuleName.System.ToString(), $"Blade2存在wafer");
                return true;
            }else
            {
                LogObject.Error(ModuleName.System.ToString(), $"Blade2不存在wafer");
                return false;
            }
        }

        private bool fCheckBlade1WaferIsExist()
        {
            if (robot.ReadParameter("CheckWaferIsPresence", 0, _existInterval))
            {
                LogObject.Info(ModuleName.System.ToString(), $"Blade1存在wafer");
                return true;
            }
            else
            {
                LogObject.Error(ModuleName.System.ToString(), $"Blade1不存在wafer");
                return false;
            }
        }
        /// <summary>
        /// Mirror of fWaitCoolBufferMoveDown, using CheckMovedUp instead.
        /// </summary>
        private bool fWaitCoolBufferMoveUp()
        {
            if (ModuleHelper.IsCoolingBuffer(Source))
            {
                IoCoolingBuffer ioCoolBuffer = GetCoolBuffer(Source);
                if (ioCoolBuffer.Error)
                    return false;
                else
                    return ioCoolBuffer.CheckMovedUp() && !ioCoolBuffer.Busy;
            }
            else if (ModuleHelper.IsAligner(Source))
            {              
                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// The pins must be up before CheckBeforeSwap runs, because CheckRobotMotionInterlock
        /// rejects a cooling buffer whose pins are not up.
        /// </summary>
        private bool fCoolBufferMoveUP()
        {
            if (ModuleHelper.IsCoolingBuffer(Source))
            {
                IoCoolingBuffer ioCoolBuffer = GetCoolBuffer(Source);
                if(ioCoolBuffer.CheckPinUp())
                    return true;
             
                if (!ioCoolBuffer.Move(WaferManager.Instance.GetWaferSize(Source, Slot), true, out string reason))
                    return false;

                return true;
            }
            else if (ModuleHelper.IsAligner(Source))
            {
                return true;
            }
            else
                return true;
        }
        #region RouteManager1
        /// <summary>
        /// Each flipper query and message goes through the flipper entity returned by the
        /// RouteManager1 singleton.
        /// </summary>
        private bool CheckFlipperIsIdle()
        {
            return Singleton<RouteManager1>.Instance.GetFlipper().IsIdle;
        }

        private bool NotifyFlipperOpen()
        {
            // Posting the message completes the action at once. CheckFlipperOpen, the paired
            // check, waits for the flipper to report IsTransfer.
            Singleton<RouteManager1>.Instance.GetFlipper().PostMsg<FlipperEntity.FlipperMSG>(FlipperEntity.FlipperMSG.PrepareTransfer);
            return true;
        }

        private bool NotifyFlipperClose()
        {
            Singleton<RouteManager1>.Instance.GetFlipper().PostMsg<FlipperEntity.FlipperMSG>(FlipperEntity.FlipperMSG.EndTransfer);
            return true;
        }
        private bool CheckFlipperOpen()
        {
            return Singleton<RouteManager1>.Instance.GetFlipper().IsTransfer;
        }
        #endregion
        #region RState
        /// <summary>
        /// Reset clears the previous run, then every per-run value is recomputed before Runner
        /// starts.
        /// </summary>
        public RState Start(params object[] objs)
        {
            //启动运动前初始化
            this.Reset();
            _IsFlipper = false;
            _timeout = this.robot.RobotCommandTimeout;
            this._alignerdelay = SC.GetValue<int>("System.AlignerPinDownDelay");
            this._coolingdelay = SC.GetValue<int>("System.CoolingPinDownDelay");
            // Multiplies the robot command timeout by 1000 to match the millisecond unit of
            // _timeout.
            this._timeout = this.robot.RobotCommandTimeout * 1000;
            if (ModuleHelper.IsTurnOverStation(Source))
                _IsFlipper = true;

            // Only applies offline. For example, a CoolingPinDownDelay of 3 gives delaytime 3000
            // for a cooling buffer, and online the delay is always 0.
            if (!Singleton<EfemEntity>.Instance.IsOnlineMode && (ModuleHelper.IsCoolingBuffer(Source) || ModuleHelper.IsAligner(Source)))
            {
                if(ModuleHelper.IsCoolingBuffer(Source))
                    delaytime = this._coolingdelay * 1000;
                else
                    delaytime = this._alignerdelay * 1000;
            }
            else
            {
                delaytime = 0;
            }

            // The pick hand is always the blade opposite PlaceBlade.
            this._pickHand = Hand.Blade1;
            if (PlaceBlade == Hand.Blade1)
                this._pickHand = Hand.Blade2;

            return Runner.Start(this.Module, this.Name);
        }

        public void Abort()
        {

        }

        #endregion

        /// <summary>
        /// Checks run in order and stop at the first failure, which fills reason. The robot must
        /// not be in error and must be ready for any target. After that, aligners and turnover
        /// stations pass. A load port must allow transfer, have no map error, and show the open,
        /// present and ready SMIF signals for its port. A load lock defers to its device. A cooling
        /// buffer must be idle with its pins up. Aligners and buffers pass, and any other chamber
        /// fails as "error target".
        /// </summary>
        protected bool CheckRobotMotionInterlock(ModuleName chamber, int slot, out string reason)
        {
            reason = string.Empty;

            if (robot.RobotState == RobotStateEnum.Error)
            {
                reason = $"robot is error.";
                return false;
            }

            if (!robot.IsReady())
            {
                reason = $"robot isn't Ready.";
                return false;
            }

            if (chamber == ModuleName.Aligner || ModuleHelper.IsTurnOverStation(chamber))
            {
                if (robot.IsReady())
                    return true;

                reason = $"aligner isn't Ready.";
                return false;
            }

            if (ModuleHelper.IsLoadPort(chamber))
            {
                LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(chamber.ToString());
                if (!device.IsEnableTransferWafer(out reason))
                {
                    reason = $"{chamber} isn't Ready.The reason is {reason}";
                    return false;
                }

                if (device.MapError)
                {
                    reason = $"{chamber.ToString()} Map has crossed error.";
                    return false;
                }
                if (chamber.Equals(ModuleName.LoadPort1))
                {
                    if (!DeviceModel.SensorSMIF1PODOPEN.Value)
                    {
                        reason = $"{chamber.ToString()} SMIF1PODOPEN signal is Off.";
                        return false;
                    }

                    if (!DeviceModel.SensorSMIF1PODPRESENT.Value)
                    {
                        reason = $"{chamber.ToString()} SensorSMIF1PODPRESENT signal is Off,Foup is presence.";
                        return false;
                    }
                    if (!DeviceModel.SensorSMIF1READY.Value)
                    {
                        reason = $"{chamber.ToString()} SensorSMIF1READY signal is Off.";
                        return false;
                    }
                }
                else if (chamber.Equals(ModuleName.LoadPort2))
                {
                    if (!DeviceModel.SensorSMIF2PODOPEN.Value)
                    {
                        reason = $"{chamber.ToString()} SMIF2PODOPEN signal is Off.";
                        return false;
                    }

                    if (!DeviceModel.SensorSMIF2PODPRESENT.Value)
                    {
                        reason = $"{chamber.ToString()} SensorSMIF2PODPRESENT signal is Off,Foup is not presence .";
                        return false;
                    }
                    if (!DeviceModel.SensorSMIF2READY.Value)
                    {
                        reason = $"{chamber.ToString()} SensorSMIF2READY signal is Off.";
                        return false;
                    }
                }

                return true;
            }

            if (ModuleHelper.IsLoadLock(chamber))
                return DEVICE.GetDevice<LoadLockDevice>(chamber.ToString()).IsEnableTransferWafer(out reason);


            if (ModuleHelper.IsCoolingBuffer(chamber))
            {
               
                IoCoolingBuffer ioCoolBuffer = DEVICE.GetDevice<IoCoolingBuffer>(chamber.ToString());
                if (ioCoolBuffer.Busy)
                {
                    reason = "buffer is not idle";
                    return false;
                }

                if(ioCoolBuffer.CheckPinUp())
                    return true;

                reason = "buffer pin not up position";
                return false;
            }
            if (ModuleHelper.IsAligner(chamber))
            {
                return true;
            }
            if (ModuleHelper.IsBuffer(chamber))
            {
                return true;
            }
            reason = "error target";
            return false;
        }

        /// <summary>
        /// In simulator mode only the tracking data is used. Otherwise, for the robot, slot 0 reads
        /// the Blade1 sensor and any other slot reads the Blade2 sensor. Other chambers always use
        /// tracking data.
        /// </summary>
        protected bool CheckSensorNoWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
                return WaferManager.Instance.CheckNoWafer(chamber, slot);

            if (chamber == ModuleName.Robot)
                return slot == 0 ? !robot.IsWaferPresenceOnBlade1 : !robot.IsWaferPresenceOnBlade2;

            return WaferManager.Instance.CheckNoWafer(chamber, slot);
        }

        /// <summary>
        /// Positive counterpart of CheckSensorNoWafer, with the same simulator and slot-to-blade
        /// mapping.
        /// </summary>
        protected bool CheckSensorHasWafer(ModuleName chamber, int slot)
        {
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
                return WaferManager.Instance.CheckHasWafer(chamber, slot);

            if (chamber == ModuleName.Robot)
                return slot == 0 ? robot.IsWaferPresenceOnBlade1 : robot.IsWaferPresenceOnBlade2;

            return WaferManager.Instance.CheckHasWafer(chamber, slot);
        }

        /// <summary>
        /// Maps CoolingBuffer1 and CoolingBuffer2 to their devices and caches the result in
        /// _ioCoolBuffer. Any other name returns whatever was cached last, which is null before the
        /// first match.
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
    }
}
