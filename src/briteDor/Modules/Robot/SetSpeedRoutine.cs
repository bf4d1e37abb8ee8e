/*
 * Sets the robot's speed level from configuration as a three-step routine. Each call to Start
 * reads the timeout and the speed from configuration. Monitor then sends the speed once as a home
 * speed, sends it again through the low-speed-area path, and ends with a step that only waits for
 * the robot to be ready. Each send also posts ExtendLowSpeed to the robot entity when accepted or
 * Failed when refused, and every wait step checks IsReady.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.FSM;
using briteDor.tool;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System.Diagnostics;
using ModuleName = MECF.Framework.Common.Equipment.ModuleName;
using RState = briteDor.FSM.RState;


namespace briteDor.Modules.Robot
{
    public class SetSpeedRoutine : ModuleRoutineBase, IRoutine
    {
        SCConfigItem _scItemSpeed;
        SCConfigItem _scItemTimeout;
        RobotBaseDevice robot;
        /// <summary>
        /// The default 5 is replaced on each Start by the Robot.Robot.SpeedLevel value.
        /// </summary>
        public int Speed = 5;
        /// <summary>
        /// Start overwrites this with the configured home time limit times 1000; for example, 10
        /// becomes 10000.
        /// </summary>
        private int _timeout = 5; //5s

        public SetSpeedRoutine(ModuleName chamber) : base(chamber)
        {
            // The robot is looked up once by the fixed name Robot, whatever chamber is passed in.
            robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            _scItemTimeout = SC.GetConfigItem("Robot.TimeLimitRobotHome");
            _scItemSpeed = SC.GetConfigItem("Robot.Robot.SpeedLevel");
        }

        public void Terminate()
        {
        }

        public RState Start(params object[] objs)
        {
            Reset();
            _timeout = _scItemTimeout.IntValue * 1000;
            Speed = SC.GetValue<int>("Robot.Robot.SpeedLevel");
            return Runner.Start(ModuleName.Robot, "SetSpeed");
        }
        public enum SetSpeedStep
        {
            NoWaferSpeed,
            WithWaferSpeed,
            LowSpeed,
            HomeSpeed,
            LowSpeedAreaSpeed,
            WaitSetOver
        }

        public RState Monitor()
        {
            LogObject.Info("robot", "home speed set");
            Runner.Run(SetSpeedStep.HomeSpeed, HomeSpeed, CheckRobotState, _timeout)
                .Run(SetSpeedStep.LowSpeedAreaSpeed, LowSpeedAreaSpeed, CheckRobotState, _timeout)
                 .End(SetSpeedStep.WaitSetOver, NullFun, CheckRobotState, _delay_1s);
            return Runner.Status;
        }

        private bool CheckRobotState()
        {
            Trace.WriteLine("Comfirm robot status:" + robot.RobotState.ToString());
            return robot.IsReady();
        }

        private bool LowSpeedAreaSpeed()
        {
            return SetSpeed(SpeedType.LowSpeedArea, Speed);
        }


        private bool HomeSpeed()
        {
            return SetRobotSpeed(Speed);
        }

        private bool LowSpeed()
        {
            return SetSpeed(SpeedType.LowSpeed, Speed);
        }

        private bool WithWaferSpeed()
        {
            return SetSpeed(SpeedType.WaferSpeed, Speed);
        }
        private bool NoWaferSpeed()
        {
            return SetSpeed(SpeedType.NoWaferSpeed, Speed);
        }

        /// <summary>
        /// Only spd reaches the robot and speedtype is not used here, so LowSpeed, WithWaferSpeed,
        /// NoWaferSpeed and LowSpeedAreaSpeed all send the same value as SetRobotSpeed.
        /// </summary>
        public bool SetSpeed(SpeedType speedtype, int spd)
        {
            Trace.WriteLine("Comfirm robot status is busy:" + robot.IsBusy.ToString());
            Trace.WriteLine("Comfirm robot status:" + robot.RobotState.ToString());
            bool isFinish = true;
            isFinish = robot.SetSpeed(spd);
            // The posted message follows the device's answer: ExtendLowSpeed when SetSpeed accepts
            // and Failed when it refuses. The return value tells Runner whether the step's action
            // succeeded.
            if (isFinish == true)
            {
                LogObject.Info("robot", "setspeedRoutine成功");
                Trace.WriteLine("Comfirm robot status:" + robot.IsBusy.ToString());
                ((Entity)robot).PostMsg((int)RobotBaseDevice.RobotActionEnum.ExtendLowSpeed);
                return true;
            }
            else
            {
                LogObject.Error("robot", "setspeedRoutine失败");
                ((Entity)robot).PostMsg((int)RobotBaseDevice.RobotActionEnum.Failed);
                return false;
            }
        }
        public bool SetRobotSpeed(int spd)
        {
            bool isFinish = true;
            isFinish = robot.SetSpeed(spd);
            if (isFinish == true)
            {
                LogObject.Info("robot", "setspeedRoutine成功");
                Trace.WriteLine("Comfirm robot status:" + robot.IsBusy.ToString());
                ((Entity)robot).PostMsg((int)RobotBaseDevice.RobotActionEnum.ExtendLowSpeed);
                return true;
            }
            else
            {
                LogObject.Error("robot", "setspeedRoutine失败");
                ((Entity)robot).PostMsg((int)RobotBaseDevice.RobotActionEnum.Failed);
                return false;
            }
        }

        public void Abort()
        {

        }



    }

}
