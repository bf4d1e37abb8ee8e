/*
 * Fails with "EMS:Is Stop" whenever the shared RouteManager1 singleton reports an emergency stop.
 * The device argument is ignored.
 */
using MECF.Framework.Common;
using Aitex.Core.Util;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class EMSPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (!Singleton<RouteManager1>.Instance.IsEMSStop)
                return true;
            reason = "EMS:Is Stop";
            return false;
            
        }
    }
}
