/*
 * Requires a pod on load ports. The signal tower and any module that is not a load port pass at
 * once. A load port passes only when its device reports a pod present and placed; otherwise the
 * check fails with NONPOD.
 */
using briteDor.Devices.EFEM.Task;
using Aitex.Core.RT.Device;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoPodPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (device == "SignalTower")
                return true;
            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(device)))
                return true;
            LoadPortBaseDevice loadPortBaseDevice = DEVICE.GetDevice<LoadPortBaseDevice>(device);
            // Both sensors must agree, so a pod that is present but not placed still fails.
            if (loadPortBaseDevice.IsPresent && loadPortBaseDevice.IsPlacement)
                return true;
            reason = "NONPOD";
            return false;
        }
    }
}
