/*
 * Execute always refuses the clamp command with "NOFUNC". Monitor checks an "ARM" argument and
 * reports the robot's state. The constructor turns HasInfoMessage off.
 */
using Aitex.Core.RT.Device;
using Aitex.Sorter.Common;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class SetClampTask : CheckImp, ITask
    {
        public SetClampTask()
        {
            HasInfoMessage = false;
        }

        public bool Execute(out string result, params string[] args)
        {
            result = "NOFUNC";

            return false;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            // Any first argument not starting with "ARM" completes at once with an empty result.
            if (!args[0].StartsWith("ARM"))
                return true;

            string unit = "Robot";

            Hand arm;
            // Only a single blade is accepted; an arm that cannot be parsed, or Hand.Both, gives
            // PARAM_NG.
            if (!ParseMoveArm(args[0], out arm) || arm == Hand.Both)
            {
                result = PARAM_NG;
                return false;
            }

            var device = DEVICE.GetDevice<RobotBaseDevice>(unit);

            // A robot error returns false directly, without CheckError; a busy robot returns null
            // so polling continues.
            if (device.IsError)
                return false;

            if (device.IsBusy)
                return null;

            return true;
        }
    }
}
