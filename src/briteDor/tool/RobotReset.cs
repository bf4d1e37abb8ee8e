/*
 * Three robot routines built on the same runner pattern: reset and then confirm idle, home in one
 * step, and an arm home that also posts status codes to the robot. Each Start resets and starts
 * the runner, and Monitor is then polled and returns the runner status. RobotReset and RobotHome
 * start under ModuleName.VMTransfer whatever module the constructor received, while RobotArmHome
 * uses its stored module.
 */
using System.Diagnostics;

using Aitex.Core.RT.Fsm;
using briteDor.FSM;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.Util;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Device;
using Aitex.Core.Common;
using Aitex.Core.RT.SCCore;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using Aitex.Sorter.Common;
using System.Threading;
using Aitex.Core.Common.DeviceData;
using static MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.CoolChamberBase;
using static Aitex.Core.Common.Switch;
using static MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase.LoadPortBaseDevice;
using EnumTransferObject = MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase.EnumTransferObject;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Aitex.Core.RT.DataCenter;
using briteDor.Devices.PA;
using briteDor.Devices;
using briteDor.tool;

namespace briteDor.tool
{
    /// <summary>
    /// 机械臂复位例程
    /// </summary>
    public class RobotReset : ModuleRoutineBase, IRoutine
    {
        RobotBaseDevice robot = null;

        public enum RobotResetStep
        {
            RobotReset,
            CheckRobotState,
        }

        int timeout = 0;
        string header = "RobotReset";
        public RobotReset(ModuleName module, RobotBaseDevice _robot, int _timeout) : base(module)
        {
            robot = _robot;
            timeout = _timeout;
        }

        /// <summary>
        /// 监控FSM
        /// </summary>
        public RState Monitor()
        {
            // Two steps: the first only issues the reset command and the second checks the
            // outcome. Both are bounded by the same timeout.
            Runner.Run(RobotResetStep.RobotReset, fRobotReset, timeout)
                                  .End(RobotResetStep.CheckRobotState, fCheckRobotState, timeout);
            return Runner.Status;
        }

        private bool fRobotReset()
        {
            // The call's result is not checked, and this step returns true right after issuing the
            // command.
            robot.RobotReset();
            LogObject.Info(header, "机械臂开始重置");

            return true;

        }

        private bool fCheckRobotState()
        {

            // Success requires the robot to be not busy and in the IDLE state.
            if (!robot.IsBusy && robot.RobotState != RobotStateEnum.INITFAIL && robot.RobotState == RobotStateEnum.IDLE)
            {
                LogObject.Info(header, "重置成功 机械臂处于空闲状态");
                return true;
            }

            // Reached on every check that finds the robot busy or not idle, so the error is logged
            // each time the condition fails.
            LogObject.Error(header, "重置失败 请检查机械臂");
            return false;


        }




        /// <summary>
        /// 开始FSM
        /// </summary>        
        public RState Start(params object[] objs)
        {
            Reset();
            // The runner is started under ModuleName.VMTransfer rather than the module passed to
            // the constructor.
            return Runner.Start(ModuleName.VMTransfer, header);
        }

        /// <summary>
        /// 终止FSM
        /// </summary>
        public void Abort()
        {
        }
    }



    /// <summary>
    /// Homes the robot in one timed step, logging before the Home call.
    /// </summary>
    public class RobotHome : ModuleRoutineBase, IRoutine
    {
        RobotBaseDevice robot = null;

        public enum RobotHomeStep
        {
            RobotHome
        }

        int timeout = 0;
        string header = "RobotHome";
        public RobotHome(ModuleName module, RobotBaseDevice _robot, int _timeout) : base(module)
        {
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
            // Single step, in which the result of Home(null) decides whether it finishes.
            Runner.End(RobotHomeStep.RobotHome, fRobotHome, timeout);
            return Runner.Status;
        }

        private bool fRobotHome()
        {
            LogObject.Info(header, "机械臂执行home操作");
            return robot.Home(null);
        }

        /// <summary>
        /// 开始FSM
        /// </summary>        
        public RState Start(params object[] objs)
        {
            Reset();
            // Uses the same fixed ModuleName.VMTransfer as RobotReset.
            return Runner.Start(ModuleName.VMTransfer, header);
        }
    }




    /// <summary>
    /// Like RobotHome, but it traces the robot state, posts codes around the Home call and ends
    /// with a trace-only step.
    /// </summary>
    public class RobotArmHome : ModuleRoutineBase, IRoutine
    {
        ModuleName module;
        RobotBaseDevice robot = null;

        public enum RobotArmHomeStep { RobotArmHome, End }

        int timeout = 0;
        string header = "RobotArmHome";

        public RobotArmHome(ModuleName _module, RobotBaseDevice _robot, int _timeout) : base(_module)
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
            // Homes the arm first; the closing step only traces the robot state and returns true.
            Runner.Run(RobotArmHomeStep.RobotArmHome, fRobotArmHome, timeout)
                .End(RobotArmHomeStep.End, fLogRobotState, timeout);
            return Runner.Status;
        }

        private bool fLogRobotState()
        {
            Trace.WriteLine("robot status:" + robot.RobotState.ToString());
            return true;
        }
        private bool fRobotArmHome()
        {
            Trace.WriteLine(header + " and  state is " + robot.RobotState.ToString());
            // Posts one message code before homing and another on success or failure. The codes
            // are passed through exactly as given.
            robot.PostMsg(9);
            // When Home returns false, this step returns false and posts a failure code, but
            // writes no LogObject entry.
            if (robot.Home(null))
            {

                Trace.WriteLine("home成功");
                LogObject.Info(header, "home成功");
                robot.PostMsg(10);
                return true;
            }
            else
            {
                Trace.WriteLine("home失败");
                robot.PostMsg(6);
                return false;
            }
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
