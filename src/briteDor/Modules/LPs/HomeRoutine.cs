/*
 * Returns a load port to its home position as a two-step routine driven by the base Runner. Start
 * resolves the load port device named after the chamber and may refuse to begin unless the shared
 * robot is idle and ready. It logs when the robot's extend sensor for that port is set, then
 * starts the Runner. Monitor is then polled: the first step clears the port's error and waits for
 * it to report ready, and the second commands Home and waits until the port is ready and not in
 * Error. Both steps use the same timeout.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices;
using briteDor.FSM;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using RState = briteDor.FSM.RState;

namespace briteDor.Modules.LPs
{
    /// <summary>
    /// 通过，返回原点
    /// </summary>
    public class HomeRoutine : ModuleRoutineBase, IRoutine
    {
        protected readonly ModuleName _chamber;
        RobotBaseDevice _robot;
        /// <summary>
        /// Stays -1 until the constructor sets 3000; that one value bounds both Runner steps.
        /// </summary>
        private int _timeout = -1;
        private LoadPortBaseDevice _device = null;
        /// <summary>
        /// Receives the failure text from each Home call and is overwritten each time, not
        /// accumulated.
        /// </summary>
        private string _reason = string.Empty;
        public HomeRoutine(ModuleName chamber,RobotBaseDevice robot) : base(chamber)
        {
            _chamber = chamber;
            _robot=robot;
            _timeout = 3000;
        }

        public void Abort()
        {

        }

        public enum HomeStep
        {
            LoadportReset, WaitLoadportReset, LoadportInit, LoadportMotion, WaitLoadportMotion
        }
        public RState Monitor()
        {
            Runner.Run(HomeStep.LoadportReset, LoadportReset,WaitLoadportReset,_timeout)
                .End(HomeStep.LoadportInit, LoadportInit, LoadportMotion, _timeout);
            return Runner.Status;
        }
        


        public RState Start(params object[] objs)
        {
            Trace.WriteLine("执行home start");
            // _device must be resolved here before Monitor runs, since every step method
            // dereferences it.
            _device = DEVICE.GetDevice<LoadPortBaseDevice>(_chamber.ToString());
            string reason = string.Empty;
            // The robot interlock is checked only when this config switch is true; otherwise the
            // routine starts whatever the robot is doing.
            if (SC.GetValue<bool>("System.LPRobotActionIntervene") == true) 
            { 
                if (!CheckLoadportMotionInterlock()) { return RState.Failed; }
            }

            // Any chamber other than LP1 reads the LP2 sensor. A set sensor is only logged and
            // does not stop the start.
            if (_chamber == ModuleName.LP1)
            { 
                if( DeviceModel.SensorRBNotExtendSIMF1 != null &&  DeviceModel.SensorRBNotExtendSIMF1.Value == true)
                    LogObject.Info(GetName.GetCurrentName(), "robot Extend to LP1.");
            }
            else  
            {
                if (DeviceModel.SensorRBNotExtendSIMF2 != null && DeviceModel.SensorRBNotExtendSIMF2.Value == true)
                    LogObject.Info(GetName.GetCurrentName(), "robot Extend to LP2.");
            }
                Trace.WriteLine("执行home start结束");
                return Runner.Start(_chamber, _chamber.ToString());
        }

        public bool LoadportReset()
        {
            LogObject.Info("LP Home", "LoadportReset");
            string strResult;
            bool isFinish=false ;
            LogObject.Info("LP", _device.Name + " clear error");
            isFinish=_device.LoadportReset(out strResult);
            Trace.WriteLine($"执行Home{isFinish}");
            return isFinish;
        }

        public bool LoadportInit()
        {
            return _device.Home(out _reason);
        }

        public bool LoadportMotion()
        {
            Trace.WriteLine("LoadportMotion");
            // Returning false leaves this step unfinished; an Error state and a port that is not
            // ready both count as not done.
            if (_device.CurrentState == LoadPortStateEnum.Error || !_device.IsReady())
            {
                Trace.WriteLine("1" + Runner.Status.ToString() + " 2" + _device.CurrentState.ToString() + " 3" + _device.IsReady().ToString());
                return false;
            }
            return true;
        }

        public bool WaitLoadportMotion()
        {
            Trace.WriteLine("WaitLoadportMotion");
            return true;
        }

        public bool WaitLoadportReset()
        {
            return _device.IsReady();
        }

        public bool CheckLoadportMotionInterlock()
        {
            // Both conditions must hold: a robot in any state other than NoAction fails at once,
            // and a robot in NoAction still needs IsReady to be true.
            if (_robot.RobotState != RobotStateEnum.NoAction)
            {
                LogObject.Info("LP and robot", "robot非空闲状态");
                return false;
            }
            if (_robot.IsReady() == true)
            {
                LogObject.Info("LP and robot", "robot准备好");
                return true;
            }
            else { return false; }
        }
        

    }
}
