/*
 * Routine that releases one robot blade and then finishes once the robot is no longer busy.
 * Monitor registers the release as the first step, passing fWaitRobot alongside it, and follows it
 * with an empty closing step. Both steps are limited by the constructor timeout.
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
    public class UnGripRobotBlade : ModuleRoutineBase, IRoutine
    {
        ModuleName module;
        Hand blade;
        RobotBaseDevice robot = null;
        int timeout = 0;
        private string header = "UnGripRobotBlade";

        public enum UnGripRobotBladeStep { UnGripRobotBlade, WaitRobot }
        public UnGripRobotBlade(ModuleName _module, Hand _blade, RobotBaseDevice _robot, int _timeout): base(_module)
        {
            robot = _robot;
            timeout = _timeout;
            module = _module;
            blade = _blade;
        }
        public void Abort()
        {
        }
        public RState Monitor()
        {
            Runner.Run(UnGripRobotBladeStep.UnGripRobotBlade, fUnGripRobotBlade, fWaitRobot, timeout)
                .End(UnGripRobotBladeStep.WaitRobot, NullFun, timeout );
            return Runner.Status;
        }

        private bool fWaitRobot()
        {
            // Returns true as soon as IsBusy is false, and logs at that point.
            if(!robot.IsBusy)
            {
                LogObject.Info(header, "robot非忙");
                return true;
            }
            return false;

        }

        private bool fUnGripRobotBlade()
        {
            // Unlike the grip routine, this routine logs a failed call as an error.
            if (robot.Release(blade))
            {
                LogObject.Info(header, "释放成功");
                return true;
            }
            LogObject.Error(header, "释放失败");
            return false;
            
        }

        public RState Start(params object[] objs)
        {
            // Starts under the constructor's module, as the grip routine does.
            Reset();
            return Runner.Start(module, header);
        }
    }
}
