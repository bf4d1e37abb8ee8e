/*
 * Routine that waits for the robot to report ready, bounded by the constructor timeout, and then
 * ends with an empty step given a zero limit. Start resets and starts the runner under the stored
 * module, and Monitor is polled and returns the runner status.
 */
using System.Diagnostics;
using Aitex.Core.RT.Fsm;
using briteDor.FSM;
using Aitex.Core.RT.Event;

using MECF.Framework.Common.Equipment;

using Aitex.Core.RT.Device;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

using briteDor.tool;

using briteDor.Devices;

namespace briteDor.tool
{
    public class WaitRobotMotion : ModuleRoutineBase, IRoutine
    {
        ModuleName module;
        RobotBaseDevice robot = null;

        public enum WaitRobotMotionStep { WaitRobotMotion, End }

        int timeout = 0;
        string header = "WaitRobotMotion";

        public WaitRobotMotion(ModuleName _module, RobotBaseDevice _robot, int _timeout) : base(_module)
        {
            module = _module;
            robot = _robot;
            timeout = _timeout;
        }

        public void Abort()
        {

        }

        /// <summary>
        /// 监控FSM
        /// </summary>
        public RState Monitor()
        {
            Runner.Run(WaitRobotMotionStep.WaitRobotMotion, fWaitRobotMotion, timeout)
                .End(WaitRobotMotionStep.End, NullFun, 0);
            return Runner.Status;
        }

        private bool fWaitRobotMotion()
        {
            // Traces on every poll, whereas the info log is written only once, when IsReady first
            // returns true.
            Trace.WriteLine("WaitRobotMotion");
            // IsReady is queried afresh on each call, so no state is kept between polls.
            if (robot.IsReady())
            {
                LogObject.Info(header, "状态切换为准备态");
                return true;
            }
            return false;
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
