/*
 * Fails with DRPOWERDOWN only in maintenance mode while the FFU is not OK. Outside maintenance
 * mode, or with the FFU OK, it passes, whatever the device.
 */
using briteDor.Devices.EFEM.Task;
using briteDor.Modules;
using Aitex.Core.Util;

namespace briteDor.Devices.EFEM.ABS
{
    public class PowerDownPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (!Singleton<RouteManager1>.Instance.IsMaintenanceMode || Singleton<RouteManager1>.Instance.IsFFUOk)
                return true;
            reason = "DRPOWERDOWN";
            return false;
        }
    }
}
