/*
 * Routine that marks the robot busy in one step, so routines that wait on IsBusy, such as the
 * blade grip routines, see the robot as occupied. Start resets and starts the runner under the
 * constructor's module, and Monitor returns the runner status.
 */
using Aitex.Core.RT.Fsm;
using briteDor.FSM;
using Aitex.Core.RT.Event;

using MECF.Framework.Common.Equipment;

using Aitex.Core.RT.Device;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using static MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.Robot.TransferRobotDevice;
using briteDor.tool;

namespace briteDor.tool
{
    /// <summary>
    /// reserve机械臂
    /// </summary>
    public class ReserveRobotToBusy : ModuleRoutineBase, IRoutine
    {
        ModuleName module;
        RobotBaseDevice robot = null;

        public enum ReserveRobotToBusyStep { ReserveRobotToBusy }

        int timeout = 0;
        string header = "ReserveRobotToBusy";

        public ReserveRobotToBusy(ModuleName _module, RobotBaseDevice _robot, int _timeout) : base(_module)
        {
            robot = _robot;
            timeout = _timeout;
            module = _module;
        }

        public void Abort()
        {
        }

        /// <summary>
        /// 监控FSM
        /// </summary>
        public RState Monitor()
        {
            // The step action always returns true, so completion depends only on the flag being
            // set and not on any reply from the robot.
            Runner.End(ReserveRobotToBusyStep.ReserveRobotToBusy, fReserveRobotToBusy, timeout);
            return Runner.Status;
        }

        private bool fReserveRobotToBusy()
        {
            LogObject.Info(header, "将设备置为Busy状态");
            // Nothing in this routine clears the flag again.
            robot.IsBusy = true;
            return true;
        }

        /// <summary>
        /// 开始FSM
        /// </summary>        
        public RState Start(params object[] objs)
        {
            Reset();
            return Runner.Start(module, header);
        }
    }
}
