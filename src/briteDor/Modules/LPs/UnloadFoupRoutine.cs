/*
 * Undocks a FOUP from a load port and, once the port has stopped moving, clears its wafer records.
 * Start runs three checks in order before the runner starts: the port must be docked, the robot
 * interlock must hold when the System.LPRobotActionIntervene setting is on, and the device must
 * allow unloading. If any check fails, Start returns Failed. Monitor then issues Unload and waits,
 * within the fixed timeout, for the port to stop running and report ready, and finishes with a
 * no-op step.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.FSM;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;


namespace briteDor.Modules.LPs
{
    public class UnloadFoupRoutine : ModuleRoutineBase, IRoutine
    {
        public ModuleName _chamber { get; set; }

        private int _timeout = -1;

        private MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase.RobotBaseDevice _robot = null;

        LoadPortBaseDevice _device = null;


        public enum UnloadFoupStep
        {
            Unload,
            WaitLoadportMotion,
        }

        string _reason = string.Empty;

        public UnloadFoupRoutine(ModuleName chamber, MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase.RobotBaseDevice robot) : base(chamber)
        {
            _chamber = chamber;
            // Fixed here rather than read from configuration; it is the timeout of the Unload
            // step.
            _timeout = 3000;
            _robot = robot;
            return;
        }

        public void Abort()
        {
        }
        public RState Start(params object[] objs)
        {
            Reset();
            _device = DEVICE.GetDevice<LoadPortBaseDevice>(_chamber.ToString());
            LogObject.Info(this._chamber.ToString(), "Check DockState");
            // An undocked port is refused, so a second unload is not sent to the device.
            if (_device.DockState == Aitex.Sorter.Common.FoupDockState.Undock)
            {
                LogObject.Warning(this._chamber.ToString(), "lp is unload, can't do again"); ;
                return RState.Failed;
            }
            LogObject.Info(this._chamber.ToString(), "Check LPRobotActionIntervene && CheckLoadportMotionInterlock");
            // Because of the short-circuit, the robot interlock is checked only when the setting
            // is true.
            if (SC.GetValue<bool>("System.LPRobotActionIntervene") && !CheckLoadportMotionInterlock())
            {
                LogObject.Warning(this._chamber.ToString(), "LPRobotActionIntervene && CheckLoadportMotionInterlock");
                return RState.Failed;
            }
            LogObject.Info(this._chamber.ToString(), "Check Is Enable Unload");
            if (!_device.IsEnableUnload(out _reason))
            {
                LogObject.Warning(this._chamber.ToString(), "Is not Enable Unload");
                return RState.Failed;
            }
            LogObject.Info(this._chamber.ToString(), "Is going to Unloadfoup");
            return Runner.Start(Module, $"{Module}=>UnloadFoup");
        }

        public RState Monitor()
        {
            Runner.Run(UnloadFoupStep.Unload, Unload, WaitLoadportMotion, _timeout)
                .End(UnloadFoupStep.WaitLoadportMotion, NullFun, 500);
            return Runner.Status;
        }

        public bool Unload()
        {
            return _device.Unload(out _reason);
        }

        /// <summary>
        /// Keeps returning false while the port's state is Running or IsReady is false. The wafer
        /// records are deleted only after both conditions clear.
        /// </summary>
        protected bool WaitLoadportMotion()
        {
            LogObject.Info(Module.ToString(), "正在等待LoadportMotion");

            if (_device.CurrentState == LoadPortStateEnum.Running)
            {
                return false;
            }
            if (!_device.IsReady())
            {
                return false;
            }
            LogObject.Info(Module.ToString(), "等待Load port Motion完毕");

            Singleton<WaferManager>.Instance.DeleteWafer(Module, 0, 25);
            return true;
        }

        /// <summary>
        /// Passes only when the robot state is Idle and its IsReady reports true; any other
        /// combination blocks the unload.
        /// </summary>
        public bool CheckLoadportMotionInterlock()
        {
            if (_robot.RobotState != MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotStateEnum.Idle)
            {
                LogObject.Info(Module.ToString(), "robot非空闲状态");
                return false;
            }
            if (_robot.IsReady())
            {
                LogObject.Info(Module.ToString(), "robot尚未准备好");
                return true;
            }
            return false;
        }
    }
}
