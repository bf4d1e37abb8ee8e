/*
 * Runs one flipper station as a message-driven state machine. Operator commands registered with
 * OP, and accepted Check calls, post messages, and the transition table maps each message in a
 * given state to a start action and a busy state. While busy, timer ticks call a matching *Timeout
 * handler that polls the JetFlipper device; it returns false to keep waiting and true to move on,
 * usually to Idle. Homing is delegated to FlipperHomeRoutine, whose Monitor is polled the same
 * way. Device failures become a posted Error message, and Error is left only through Reset.
 */
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using briteDor.Devices;
using briteDor.tool;
using Common.DataCenter;
using Common.OP;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using SuperSocket.Common;
using System;
using System.Threading;
using Aitex.Sorter.Common;
using briteDor.Devices.FLP;

namespace briteDor.Modules.FLP
{
    public class FlipperEntity : Entity, IEntity
    {
        /// <summary>
        /// Message codes for the state machine; each name also forms the suffix of an OP command
        /// name, so a module named X receives "X.TurnOver".
        /// </summary>
        public enum FlipperMSG
        {
            Home = 1,
            TurnOver = 0x02,
            Clamp = 0x03,
            UnClamp = 0x04,
            Error = 0x05,
            Reset = 0x06,
            Abort = 0x07,
            PrepareTransfer = 0x08,
            EndTransfer = 0x09,
            manualTurn = 0x0A,
            manualTurnStop = 0x0B,
            manualClamp = 0x0C,
            manualClampStop = 0x0D,
        }
        public ModuleName _modulename;
        FlipperHomeRoutine flipperhomeroutine = null;
        public FlipperEntity(ModuleName name) 
        {
            _modulename = name;
            // _flipper is read here once, so the routine keeps this instance; if TurnOverStation
            // is null at this point, the routine's Start returns Failed and fStartHome returns
            // false.
            flipperhomeroutine = new FlipperHomeRoutine(_modulename, _flipper);
            fsm = new StateMachine<FlipperEntity>(_modulename.ToString(), (int)FlipperState.Init, 50);

            BuildTransitionTable();
            // Registers one wafer slot for this module; the turn-over handler reads it as slot 0.
            Singleton<WaferManager>.Instance.SubscribeLocation(_modulename, 1);

            // 设备自身OP
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.TurnOver), (cmd, args) =>
            {
               // Each handler only queues the message and returns true; whether it is acted on
               // depends on the transition table for the state at that time.
               PostMsg(FlipperMSG.TurnOver);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.Clamp), (cmd, args) =>
            {
               PostMsg(FlipperMSG.Clamp);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.UnClamp), (cmd, args) =>
            {
               PostMsg(FlipperMSG.UnClamp);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.Home), (cmd, args) =>
            {
               PostMsg(FlipperMSG.Home);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.Abort), (cmd, args) =>
            {
               PostMsg(FlipperMSG.Abort);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.Reset), (cmd, args) =>
            {
               PostMsg(FlipperMSG.Reset);
                return true;
            });

            // Jog commands forward the OP arguments; fStartTurnJog and fStartTurnJogStop read the
            // first one as the direction string.
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.manualTurn), (cmd, args) =>
            {
                PostMsg(FlipperMSG.manualTurn, args);
                return true;
            });
            
            OP.Subscribe(string.Format("{0}.{1}", _modulename, FlipperMSG.manualTurnStop), (cmd, args) =>
            {
                PostMsg(FlipperMSG.manualTurnStop, args);
                return true;
            });
            
            
            // 发布数据
            DATA.Subscribe(string.Format("{0}.Status", _modulename), () => ((FlipperState)fsm.State).ToString());
            // These go through the null-guarded properties below, so they report false when no
            // TurnOverStation device is present.
            DATA.Subscribe(string.Format("{0}.IsFlipperOrigin", _modulename), () => IsFlipperOrigin);
            DATA.Subscribe(string.Format("{0}.IsFlipperHorizontal", _modulename), () => IsFlipperHorizontal);
        }
        public bool IsTransfer => fsm.State == (int)FlipperState.TransferState;
        public bool IsIdle => fsm.State == (int)FlipperState.Idle;

        /// <summary>
        /// Re-read from DeviceModel on every access, unlike the instance handed to the home
        /// routine.
        /// </summary>
        private JetFlipper _flipper => DeviceModel.TurnOverStation;
        public FlipperState State => (FlipperState)fsm.State;
        public bool ClampOpen => _flipper!=null&&_flipper.IsClampOpen;
        public bool ClampClose => _flipper!=null&&_flipper.IsClampClose;
        public bool IsFlipperOrigin => _flipper!=null&&_flipper.IsFlipperOrigin;
        public bool IsFlipperHorizontal => _flipper!=null&&_flipper.IsFlipperHorizontal;

       

        void BuildTransitionTable()
        {
            AnyStateTransition(FlipperMSG.Home, fStartHome, FlipperState.Homing);

            Transition(FlipperState.Init, FlipperMSG.Home, fStartHome, FlipperState.Homing);
            Transition(FlipperState.Idle, FlipperMSG.Home, fStartHome, FlipperState.Homing);
            // Timer ticks in Homing poll the home routine. Idle is reached when fHomeTimeout
            // returns true, including after a failure; the Error it posted then moves the machine
            // on to Error.
            Transition(FlipperState.Homing, FSM_MSG.TIMER, fHomeTimeout, FlipperState.Idle);
            Transition(FlipperState.Homing, FlipperMSG.Abort, fReset, FlipperState.Idle);

            

            // 翻转
            Transition(FlipperState.Idle, FlipperMSG.TurnOver, fStartTurnOver, FlipperState.Turning);
            Transition(FlipperState.Turning, FSM_MSG.TIMER, fTurnOverTimeout, FlipperState.Idle);
            Transition(FlipperState.Turning, FlipperMSG.Abort, fReset, FlipperState.Idle);
            
            Transition(FlipperState.Idle, FlipperMSG.manualTurn, fStartTurnJog, FlipperState.TurnOverJog);
            // The handler always returns true and the target is the same state, so the device is
            // polled every tick until manualTurnStop; Abort has no entry from this state.
            Transition(FlipperState.TurnOverJog, FSM_MSG.TIMER, fTurnOverJogTimeout, FlipperState.TurnOverJog);
            Transition(FlipperState.TurnOverJog, FlipperMSG.manualTurnStop, fStartTurnJogStop, FlipperState.Idle);

            // 夹取
            Transition(FlipperState.Idle, FlipperMSG.Clamp, fStartGrip, FlipperState.Gripping);
            Transition(FlipperState.Gripping, FSM_MSG.TIMER, fGripTimeout, FlipperState.Idle);
            Transition(FlipperState.Gripping, FlipperMSG.Abort, fReset, FlipperState.Idle);

            Transition(FlipperState.Idle, FlipperMSG.UnClamp, fStartUnGrip, FlipperState.UnGripping);
            Transition(FlipperState.UnGripping, FSM_MSG.TIMER, fUnGripTimeout, FlipperState.Idle);
            Transition(FlipperState.UnGripping, FlipperMSG.Abort, fReset, FlipperState.Idle);

            // Transfer handshake: PrepareTransfer opens the clamp in StartTransfer, and once the
            // device reports Idle the machine waits in TransferState, where IsTransfer is true;
            // EndTransfer closes the clamp and returns to Idle.
            Transition(FlipperState.Idle, FlipperMSG.PrepareTransfer, fStartUnGrip, FlipperState.StartTransfer);
            Transition(FlipperState.StartTransfer, FSM_MSG.TIMER, fUnGripTimeout, FlipperState.TransferState);

            Transition(FlipperState.TransferState, FlipperMSG.EndTransfer, fStartGrip, FlipperState.EndTransfer);
            Transition(FlipperState.EndTransfer, FSM_MSG.TIMER, fGripTimeout, FlipperState.Idle);


            // Error has a null action, so any state can enter it; from Error only Reset leads out,
            // and only when fReset finds the device Idle.
            AnyStateTransition(FlipperMSG.Error, null, FlipperState.Error);
            Transition(FlipperState.Error, FlipperMSG.Reset, fReset, FlipperState.Idle);
            Transition(FlipperState.Idle, FlipperMSG.Reset, fReset, FlipperState.Idle);

            Running = true;
        }

        #region 状态转移执行

        #region 夹取

        /// <summary>
        /// Start actions refuse while the device is busy; the result of Clamp decides whether the
        /// machine enters the busy state.
        /// </summary>
        bool fStartGrip(object[] param)
        {
            LogObject.Info(_modulename.ToString(), "start Grip!");
            if (!_flipper.IsBusy)   
            {
               return _flipper.Clamp(true);
            }
            return false;
        }
        bool fStartUnGrip(object[] param)
        {
            LogObject.Info(_modulename.ToString(), "start UnGrip!");
            if (!_flipper.IsBusy) 
            {
               return _flipper.Clamp(false);
            }
            return false;
        }
        /// <summary>
        /// Polls the device each tick: false while it still reports Gripping, true once Idle. Any
        /// other device state posts Error and also returns true, so the machine first reaches the
        /// target state and the queued Error then moves it to Error.
        /// </summary>
        bool fGripTimeout(object[] param)
        {
            _flipper.Monitor();
            switch (_flipper.State)
            {
                case FlipperState.Gripping:
                    return false;
                case FlipperState.Idle:
                    
                    return true;
                default:
                    PostMsg(FlipperMSG.Error);
                    return true;
            }
        }
        /// <summary>
        /// Same polling rule as fGripTimeout, waiting on UnGripping; it also serves StartTransfer,
        /// where true leads to TransferState instead of Idle.
        /// </summary>
        bool fUnGripTimeout(object[] param)
        {
            _flipper.Monitor();
            
            switch (_flipper.State)
            {
                case FlipperState.UnGripping:
                    return false;
                
                case FlipperState.Idle:
                    return true;
                default:
                    PostMsg(FlipperMSG.Error);
                    return true;
            }
        }
        /// <summary>
        /// param[0] must hold the direction; an empty argument list throws here, before the busy
        /// check.
        /// </summary>
        bool fStartTurnJog(object[] param)
        {
            LogObject.Info(_modulename.ToString(), "fStartTurnJog----"+param[0].ToString());
            string dir = param[0].ToString();
            if (!_flipper.IsBusy) 
            {
                return _flipper.TurnOverJog(dir);
            }
            LogObject.Info(_modulename.ToString(), "is busy!");
            return false;
        }
        /// <summary>
        /// No busy check: the stop goes straight to the device with the same direction argument.
        /// </summary>
        bool fStartTurnJogStop(object[] param)
        {
            string dir = param[0].ToString();
            return _flipper.TurnOverJogStop(dir);
           
        }
        #endregion

        #region 翻转

        bool fStartTurnOver(object[] param)
        {
            LogObject.Info(_modulename.ToString(), "Start TurnOver!");
            if (!_flipper.IsBusy) 
            {
               return _flipper.TurnOver();
            }
            return false;
        }
        /// <summary>
        /// TrunOver, Turning and Homing all count as still moving. On Idle, a wafer present in slot
        /// 0 is marked IsChecked, so a finished turn is recorded on the wafer.
        /// </summary>
        bool fTurnOverTimeout(object[] param)
        {
            _flipper.Monitor();
            switch (_flipper.State)
            {
                case FlipperState.TrunOver:
                case FlipperState.Turning:
                case FlipperState.Homing:
                    return false;
                
                case FlipperState.Idle:
                    LogObject.Info(_modulename.ToString(), "已完成旋转");
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(_modulename, 0))
                        Singleton<WaferManager>.Instance.GetWafer(_modulename, 0).IsChecked = true;
                    return true;
                default:
                    PostMsg(FlipperMSG.Error);
                    return true;
            }
        }

        bool fTurnOverJogTimeout(object[] param)
        {
            _flipper.Monitor();
            return true;
        }
        #endregion

        #region Homing

        bool fStartHome(object[] param)
        {
            // Only Running counts as started; Failed, for example with no device, returns false.
            return flipperhomeroutine.Start(param) == FSM.RState.Running;
        }

        /// <summary>
        /// End finishes homing. Failed or Timeout posts Error and returns true, so the machine
        /// passes through Idle into Error. Any other status keeps polling.
        /// </summary>
        bool fHomeTimeout(object[] param)
        {
            var state = flipperhomeroutine.Monitor();
            if (state == FSM.RState.End)
            {
                return true;
            }
            else if (state == FSM.RState.Failed || state == FSM.RState.Timeout)
            {
                PostMsg(FlipperMSG.Error);
                return true;
            }
            return false;
        }
        #endregion

        #region reset
        /// <summary>
        /// Serves both Abort and Reset transitions; it returns true only if the device already
        /// reports Idle right after Reset.
        /// </summary>
        bool fReset(object[] param)
        {
            _flipper.Reset();
            return _flipper.State == FlipperState.Idle;
        }
        #endregion


        #endregion
        // sync functions
        public bool Check(int msg, out string reason, params object[] args)
        {
            // Validates against the transition table for the current state and posts only when a
            // transition exists. reason is empty on success; a rejection names the module, the
            // state and the message, for example Clamp while Turning.
            if (!fsm.FindTransition(fsm.State, msg))
            {
                reason = string.Format("{0} is in {1} state，can not do {2}", _modulename, (FlipperState)fsm.State, (FlipperMSG)msg);
                
                return false;
            }

            reason = "";
            PostMsg(msg);
            return true;
         }
    }
}
