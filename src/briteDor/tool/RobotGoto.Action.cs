/*
 * A single robot move step that passes the class's blade, module, slot and postype to robot.GoTo.
 */
namespace briteDor.tool
{
    public partial class RobotGoto
    {
        private bool robotgoto()
        {
            return robot.GoTo(blade, module, slot, postype);
        }
    }
}
