/*
 * Passes any device while the vacuum pressure switch sensor reads true, else fails with the reason
 * VAC; the device is ignored.
 */
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class VacPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (DeviceModel.SensorVACPressureSW.Value)
                return true;
            reason = string.Format("VAC");
            return false;
        }
    }
}
