/*
 * Pauses a moving robot and puts the EFEM into system hold. Execute runs the robot policy checks
 * and rejects an idle robot with NOTINMOTION. It then stops the robot and sets system hold only if
 * the stop succeeds. Monitor returns false on a robot error, true once the robot is ready, and
 * null in between.
 */
using Aitex.Core.RT.Device;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules.EFEMs;
using Aitex.Core.Util;

namespace briteDor.Devices.EFEM.Task
{
    public class HoldTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = "Robot";
            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<NoInitCompletedPolicy>(unit, out result)
                || !Check<NoOriginCompletedPolicy>(unit, out result)
                || !Check<EMSPolicy>(unit, out result)
                || !Check<ErrorPolicy>(unit, out result)
                || !Check<NoMovingPolicy>(unit, out result)
                || !Check<HoldPolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<PowerDownPolicy>(unit, out result)) return false;

            RobotBaseDevice robotInstance = DEVICE.GetDevice<RobotBaseDevice>(unit);
            if (!robotInstance.IsBusy)
            {
                result = "NOTINMOTION";
                return false;
            }

            // If Stop fails, SetSystemHold is skipped and result keeps whatever the last policy
            // check wrote.
            if (!robotInstance.Stop())
                return false;

            Singleton<EfemEntity>.Instance.SetSystemHold();
            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            RobotBaseDevice robotInstance = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            if (robotInstance.IsError)
            {
                // No error categories are mapped here, so result stays empty when the robot is in
                // error.
                return false;
            }
            
            if (robotInstance.IsReady())
                return true;
            else
                return null;
        }
    }
}
