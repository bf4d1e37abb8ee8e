/*
 * Gates a command on compressed-air pressure for the target device. It reads one IoSensor for load
 * ports and another for the robot or the system module. Check returns true when the air is fine or
 * no air check applies to the device. On failure it fills reason with an "AIR/<module>" code for
 * the caller to report.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using briteDor.Devices.EFEM.Task;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Equipment;
using briteDor.tool;

namespace briteDor.Devices.EFEM.ABS
{
    internal class AirPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            reason = string.Empty;

            // SignalTower is accepted outright, before any attempt to parse the name as a module.
            if (device == "SignalTower")
            {
                return true;
            }
            else if (!Enum.TryParse<ModuleName>(device, out ModuleName module))
            {
                // Text that does not parse as a ModuleName fails with the shared parameter error
                // code.
                reason = PARAM_NG;
                return false;
            }
            else if (ModuleHelper.IsLoadPort(module))
            {
                IoSensor sensor = DEVICE.GetDevice<IoSensor>("SensorAirPressureErrorForLoadport");
                // When no such sensor is registered, the check passes instead of blocking the load
                // port.
                if (sensor == null)
                {
                    return true; ;
                }

                // A true sensor value means the pressure is acceptable; false leaves the port
                // blocked with reason "AIR/<module>".
                if (sensor.Value)
                {
                    return true;
                }

                reason = $"AIR/{module}";
                return false;
            }
            else if (module == ModuleName.Robot || module == ModuleName.System)
            {
                // Robot and System share the robot-side sensor, so either fails when that one
                // input is false.
                IoSensor sensor = DEVICE.GetDevice<IoSensor>($"SensorAirPressureErrorForRobot");
                if (sensor == null)
                {
                    return true; ;
                }

                if (sensor.Value)
                {
                    return true;
                }

                reason = $"AIR/{module}";
                return false;
            }
            else
            {
                // Any other parsed module is not checked for air and always passes.
                reason = "";
                return true;
            }
            
        }

    }

}
