/*
 * Runs the abort command for the robot. After an ordered series of policy checks, it clears the
 * system hold on EfemEntity and starts a robot home. Monitor then follows the robot until it is
 * idle or in error.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Aitex.Core.Util;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.ABS;


namespace briteDor.Devices.EFEM.Task
{
    public class AbortTask : CheckImp,ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            var deviceID = "Robot";
            // Abort takes no arguments. Any argument is rejected with PARAM_NG before any policy
            // check runs.
            if (args.Length > 0)
            {
                result = PARAM_NG;
                return false;
            }

            // The checks run in this order and stop at the first one that fails, leaving that
            // policy's result as the reply.
            if (!this.Check<NoReadyPolicy>(deviceID, out result)) return false;
            if (!this.Check<VacPolicy>(deviceID, out result)) return false;
            if (!this.Check<EMSPolicy>(deviceID, out result)) return false;
            if (!this.Check<CMPLPolicy>(deviceID, out result)) return false;
            if (!this.Check<ErrorPolicy>(deviceID, out result)) return false;
            if (!this.Check<NoHoldPolicy>(deviceID, out result)) return false;
            if (!this.Check<MaintenancePolicy>(deviceID, out result)) return false;
            if (!this.Check<PowerDownPolicy>(deviceID, out result)) return false;

        
            Singleton<EfemEntity>.Instance.SetSystemUnHold();


            return DEVICE.GetDevice<RobotBaseDevice>(deviceID).Home(null);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            var robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            // Error is tested before idle: false on error, null while the robot is not idle, and
            // true once it is idle without error.
            if (robot.IsError) return false;
            if (!robot.IsIdle)
                return null;
            return true;
        }
    }
}
