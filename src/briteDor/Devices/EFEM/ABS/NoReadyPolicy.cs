/*
 * Passes any device while the shared EFEM entity reports communication OK, and fails with NOREADY
 * otherwise; the device argument is not consulted.
 */
using briteDor.Devices.EFEM.Task;
using briteDor.Modules.EFEMs;
using Aitex.Core.Util;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoReadyPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (Singleton<EfemEntity>.Instance.IsCommunicationOk)
                return true;
            reason = "NOREADY";
            return false;
        }
    }
}
