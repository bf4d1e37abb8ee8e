/*
 * Routine that runs the robotgoto step for the robot with a stored blade, slot and position type.
 * The constructor stores those values, and Start resets and starts the runner under the given
 * module. Monitor then registers robotgoto as the only step and returns the runner status.
 */
using Aitex.Core.RT.Fsm;
using briteDor.FSM;
using Aitex.Core.RT.Event;

using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using Aitex.Core.RT.Device;

using Aitex.Sorter.Common;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

using static MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.CoolChamberBase;
using briteDor.tool;

namespace briteDor.tool
{
      

    public partial class RobotGoto : ModuleRoutineBase, IRoutine
    {
        ModuleName module;
        Hand blade;
        RobotBaseDevice robot = null;

        public enum RobotGotoStep { RobotGoto }

        int timeout = 0;
        string header = "RobotGoto";

        public RobotGoto(ModuleName _module, RobotBaseDevice _robot, int _timeout, Hand _blade, int _slot, RobotPostionEnum _postype) : base(_module)
        {
            robot = _robot;

            module = _module;
            timeout = _timeout;
            blade = _blade;
            // slot and postype are declared below the constructor, but they are ordinary instance
            // fields, so assigning them here works the same.
            slot = _slot;
            postype = _postype;
        }

        int slot;
        RobotPostionEnum postype;

        public void Abort()
        {

        }

        /// <summary>
        /// 监控FSM
        /// </summary>
        public RState Monitor()
        {
            // The timeout passed to the constructor bounds this step.
            Runner.End(RobotGotoStep.RobotGoto, robotgoto, timeout);
            return Runner.Status;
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
