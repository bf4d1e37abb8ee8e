/*
 * Stops the robot for an emergency stop and records in the route manager when the stop is
 * complete. Execute clears the IsEMSStop flag and issues Stop. Monitor sets the flag once the
 * robot is ready again.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Devices.EFEM.Task
{
    public class EmsTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string target = "Robot";
            if (!(Check<NoReadyPolicy>(target, out result)
                && Check<EMSPolicy>(target, out result)
                && Check<ErrorPolicy>(target, out result)
                && Check<HoldPolicy>(target, out result)
                && Check<MaintenancePolicy>(target, out result)
                && Check<NoReadyPolicy>(target, out result)))
                return false;
            RobotBaseDevice robot = DEVICE.GetDevice<RobotBaseDevice>(target);
            // The flag is cleared before the stop so that it stays false until Monitor sees the
            // robot ready.
            Singleton<RouteManager1>.Instance.IsEMSStop = false;

            return robot.Stop();
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            RobotBaseDevice robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            if (robot.IsError)
            {
                // A robot error ends the task with false and an empty result, without running
                // CheckError.
                return false;
            }
            else if (!robot.IsReady())
            {
                return null;
            }
            else
            {
                Singleton<RouteManager1>.Instance.IsEMSStop = true;
            }
            return true;
        }
    }
}
