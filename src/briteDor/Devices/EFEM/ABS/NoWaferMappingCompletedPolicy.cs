/*
 * A module that is not a load port passes. A load port passes only once its device reports
 * IsMapped; otherwise the check fails with NOMAPCMPL.
 */
using briteDor.Devices.EFEM.Task;
using Aitex.Core.RT.Device;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoWaferMappingCompletedPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            // The || short-circuits, so the load port device is fetched only for load ports.
            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(device)) || DEVICE.GetDevice<LoadPortBaseDevice>(device).IsMapped)
                return true;
            reason = "NOMAPCMPL";
            return false;
        }
    }
}
