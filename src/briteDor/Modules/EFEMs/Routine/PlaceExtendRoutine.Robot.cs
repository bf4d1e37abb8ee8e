/*
 * Robot calls that PlaceExtendRoutine uses as chain actions, returning the robot's bool as is:
 * GoTo to the place position, then Place with the station as a string.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;

namespace briteDor.Modules.EFEMs.Routine
{
    /// <summary>
    /// MPNT 放片的机械手动作: P1/PB 到放片位, P4 放下后回缩
    /// </summary>
    public partial class PlaceExtendRoutine
    {
        private bool fRobotGoto()
        {
            return robot.GoTo(Blade, Station, Slot, RobotPostionEnum.GOTO_PLACE);
        }

        private bool fRobotGotoPlaceRetract()
        {
            return robot.Place(Blade, Station.ToString(), Slot);
        }
    }
}
