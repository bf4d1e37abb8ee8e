/*
 * Robot calls that PickExtendRoutine uses as chain actions, each returning the robot's bool as is:
 * GoTo to the pick position, Grip on Blade, then Pick, which takes the station as a string.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;

namespace briteDor.Modules.EFEMs.Routine
{
    /// <summary>
    /// MPNT 取片的机械手动作: G1/GB 到取片位, G4 夹紧后回缩 (带片离开)
    /// </summary>
    public partial class PickExtendRoutine
    {
        private bool RobotGoto()
        {
            return robot.GoTo(Blade, Source, Slot, RobotPostionEnum.GOTO_PICK);
        }

        private bool GripRobotBlade()
        {
            return robot.Grip(Blade);
        }

        private bool RobotGotoPickRetracted()
        {
            return robot.Pick(Blade, Source.ToString(), Slot);
        }
    }
}
