/*
 * Homes a flipper as a stepwise routine: Start arms the Runner, and each later Monitor call
 * advances it through reset, clamp close and turn-to-home, returning the Runner status. Each
 * motion step pairs a command with a completion check and a 60 s limit, with a 1 s pause between
 * steps. FlipperEntity polls Monitor from its timer until End, Failed or Timeout.
 */
using Aitex.Core.RT.SCCore;
using briteDor.Devices;
using briteDor.FSM;
using MECF.Framework.Common.Equipment;
using briteDor.Devices.FLP;
using briteDor.tool;

namespace briteDor.Modules.FLP
{
    public class FlipperHomeRoutine : ModuleRoutineBase, IRoutine
    {
        private enum FlipperHomeStep
        {
            WaitForDevice,
            DeviceWait1,
            TurnToHome,
            DeviceWait2,
            ClampOpen,
            ClampClose,
        }

        private FlipperBase _flipper;

        private ModuleName modulename;

        int _WaitTimeout;
        int _ClampTimeout;
        int _TurnTimeout;


        public FlipperHomeRoutine(ModuleName module, FlipperBase flipper) : base(module)
        {
            modulename = module;
            _flipper = flipper;
            // All step limits are in milliseconds: 60 * 1000 = 60 s each.
            _WaitTimeout = 60 * 1000;
            _ClampTimeout = 60 * 1000;
            _TurnTimeout = 60 * 1000;
        }

        public RState Start(params object[] objs)
        {
            // Without a device the Runner is never started and Failed is returned.
            if (_flipper == null)
            {
                LogObject.Error(Module.ToString(), "Flipper is null. Cannot Start");
                return RState.Failed;
            }

            return Runner.Start(modulename, "Flipper Home Start");
        }

        public RState Monitor()
        {
            // Steps run in the order written, not in enum order: reset and wait for Idle, pause,
            // close the clamp and wait for the closed sensor, pause, then send Home and wait for
            // Idle. End marks the final step, whose completion FlipperEntity waits for as
            // RState.End.
            Runner
                .Run(FlipperHomeStep.WaitForDevice, fReset, fCheckMotionOver, _WaitTimeout)
                .Delay(FlipperHomeStep.DeviceWait1,_delay_1s)

                .Run(FlipperHomeStep.ClampClose, fClampClose, fIsClampClose, _ClampTimeout)
                .Delay(FlipperHomeStep.DeviceWait2,_delay_1s)


                .End(FlipperHomeStep.TurnToHome, fTurnToHome, fCheckMotionOver, _TurnTimeout);

            return Runner.Status;
        }
        private bool fIsClampOpen()
        {

            if (_flipper.IsBusy || !_flipper.IsClampOpen)
            {
                LogObject.Info(modulename.ToString(), "busy状态");
                return false;
            }
            LogObject.Info(modulename.ToString(), "进入空闲状态");
            return true;

        }
        /// <summary>
        /// Passes only when the device is not busy and its clamp-closed sensor is on.
        /// </summary>
        private bool fIsClampClose()
        {

            if (_flipper.IsBusy || !_flipper.IsClampClose)
            {
                LogObject.Info(modulename.ToString(), "busy状态");
                return false;
            }
            LogObject.Info(modulename.ToString(), "进入空闲状态");
            return true;

        }

       
        /// <summary>
        /// Always true; waiting for the reset to finish is left to fCheckMotionOver.
        /// </summary>
        private bool fReset()
        {

            _flipper.Reset();
            return true;

        }

        private bool fClampOpen()
        {
            if (_flipper.Clamp(false))
            {
                LogObject.Info(modulename.ToString(), "开始 Clamp Open.");
                return true;
            }
            else
            {
                LogObject.Error(modulename.ToString(), $"HOME Clamp failed.{_flipper.State}");
                return false;
            }
        }
        /// <summary>
        /// A false result from Clamp fails this step and logs the device state.
        /// </summary>
        private bool fClampClose()
        {
            if (_flipper.Clamp(true))
            {
                LogObject.Info(modulename.ToString(), "开始HOME Clamp close.");
                return true;
            }
            else
            {
                LogObject.Error(modulename.ToString(), $"HOME Clamp failed.{_flipper.State}");
                return false;
            }
        }
        private bool fTurnToHome()
        {
            if (_flipper.Home())
            { 
                LogObject.Info(modulename.ToString(), "开始HOME Turn");
                return true;
            }
            else
            {
                LogObject.Error(modulename.ToString(), $"HOME Turn failed.{_flipper.State}");
                return false;
            }
        }
        /// <summary>
        /// Completion check for both the reset and turn steps: the device must be not busy and in
        /// state Idle.
        /// </summary>
        private bool fCheckMotionOver()
        {
            if (_flipper.IsBusy || _flipper.State != FlipperState.Idle)
            {
                LogObject.Info(modulename.ToString(), "busy状态");
                return false;
            }
            LogObject.Info(modulename.ToString(), "进入空闲状态");
            return true;

        }
        public void Abort()
        {
           
        }
    }
}
