/*
 * Routine that grips one robot blade and then waits for the robot to leave its busy state. Monitor
 * chains three steps: the grip, bounded by the constructor timeout; a wait until IsBusy is false,
 * bounded by _delay_1s from the base class; and an empty closing step.
 */
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using briteDor.FSM;
using Aitex.Sorter.Common;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using briteDor.tool;

namespace briteDor.tool
{
    public class GripRobotBlade : ModuleRoutineBase, IRoutine
    {
        ModuleName module;
        Hand blade;
        RobotBaseDevice robot = null;
        int timeout = 0;
        private string header = "GripRobotBlade";

        public enum GripRobotBladeStep { GripRobotBlade, WaitRobot, End }
        public GripRobotBlade(ModuleName _module, Hand _blade, RobotBaseDevice _robot, int _timeout): base(_module)
        {
            robot = _robot;
            module = _module;
            timeout = _timeout;
            blade = _blade;
        }
        public void Abort()
        {
        }
        public RState Monitor()
        {
            // Start resets and starts the runner before Monitor is polled.
            Runner.Run(GripRobotBladeStep.GripRobotBlade, fGripRobotBlade, timeout)
                .Wait(GripRobotBladeStep.WaitRobot, fWaitRobot, _delay_1s)
                .End(GripRobotBladeStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        private bool fWaitRobot()
        {
            // Completes once the robot reports that it is not busy, and logs at that point.
            if(!robot.IsBusy)
            {
                LogObject.Info(header, "robot非忙");
                return true;
            }
            return false;
            
        }

        private bool fGripRobotBlade()
        {
            // The step succeeds only when Grip(blade) returns true.
            if (robot.Grip(blade))
            {
                LogObject.Info(header, "释放成功");
                return true;
            }
            return false;
            
        }

        public RState Start(params object[] objs)
        {
            Reset();
            return Runner.Start(module, header);
        }
    }
}
