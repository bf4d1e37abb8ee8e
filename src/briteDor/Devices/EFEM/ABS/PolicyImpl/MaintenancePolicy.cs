/*
 * Requires that RouteManager1 is not in maintenance mode and that EfemEntity is online. If either
 * condition fails, the reason is "MAINTENANCE".
 */
using Aitex.Core.Util;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class MaintenancePolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (!Singleton<RouteManager1>.Instance.IsMaintenanceMode && Singleton<EfemEntity>.Instance.IsOnlineMode)
                return true;
            reason = "MAINTENANCE";
            return false;

        }
    }
}
