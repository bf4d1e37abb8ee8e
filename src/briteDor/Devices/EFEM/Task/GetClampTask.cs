/*
 * Handles a clamp query that cannot be executed and can only be monitored for robot arm arguments.
 */
using Aitex.Core.RT.Device;
using briteDor.Devices.EFEM.ABS;
using Aitex.Sorter.Common;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using System.Threading.Tasks;

namespace briteDor.Devices.EFEM.Task
{
    public class GetClampTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            // Execute always refuses, with reason NOFUNC.
            result = "NOFUNC";
            return false;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            // An argument that does not start with the ARM token completes at once with an empty
            // result.
            if(!args[0].StartsWith(MsgHelper.ARM))
                return true;
            string robot = "Robot";
            Hand src = Hand.Blade1;
            // The combined both-blade hand is refused, as are tokens that ParseMoveArm rejects.
            if (!ParseMoveArm(args[0], out src) || src == Hand.Blade1_2)
            {
                result = PARAM_NG;
                return false;
            }
            RobotBaseDevice device = DEVICE.GetDevice<RobotBaseDevice>(robot);
            if (device.IsError) {
                return false;
            }
            else if (device.IsBusy) {
                return null;
            }
            return true;
        }
    }
}
