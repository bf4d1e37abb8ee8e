/*
 * Passes only once the EfemEntity singleton reports that communication is OK, otherwise fails with
 * "NOREADY". The device is not consulted.
 */
using Aitex.Core.Util;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class InitNoReadyPolicy : CheckImp, IPolicy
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
