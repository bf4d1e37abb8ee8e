/*
 * Blocks load-lock access with NOPOS when the dock handler's door is open but its clamp state is
 * unknown; every other case passes, including any module that is not a load lock.
 */
using briteDor.Devices.EFEM.Task;
using Aitex.Core.RT.Device;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using System;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoPosPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            GetEntity(device);
            // Enum.Parse throws ArgumentException when the device string is not the exact name of
            // a ModuleName member, so callers must pass module names as spelled.
            if (ModuleHelper.IsLoadLock((ModuleName)Enum.Parse(typeof(ModuleName), device)))
            {
                // The dock handler is looked up by its own module name, not by the device
                // argument.
                LoadPortBaseDevice dockHandler = DEVICE.GetDevice<LoadPortBaseDevice>(ModuleName.DockHandler.ToString());
                if (dockHandler.DoorState == FoupDoorState.Open && dockHandler.ClampState == FoupClampState.Unknown)
                {
                    reason = "NOPOS";
                    return false;
                }
            }
            return true;
        }
    }
}
