/*
 * Blocks a command on a device while the robot module is busy and either of its blades is
 * targeting that device; in every other case it passes.
 */
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using briteDor.Devices.EFEM.Task;
using Aitex.Core.RT.Device;

namespace briteDor.Devices.EFEM.ABS
{
    public class ArmExtendPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
           
            IServerModule mdl = GetEntity("Robot");
            var proxy = DEVICE.GetDevice<RobotBaseDevice>("Robot");

            // Passes when the robot is idle, or when neither Blade1Target nor Blade2Target equals
            // the converted device. A busy robot aimed elsewhere therefore does not block.
            if (!mdl.Busy || (proxy.Blade1Target != ModuleHelper.Converter(device) && proxy.Blade2Target != ModuleHelper.Converter(device)))
            {
                return true;
            }
          

            reason = "ARMEXTEND";
            
            return false;
        }
    }
}
