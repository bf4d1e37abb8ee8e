/*
 * Fails with "NOINITCMPL" when the device's module exists but is not Initialized. SignalTower
 * passes without a lookup.
 */
using MECF.Framework.Common;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoInitCompletedPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;

            if (device == "SignalTower")
            {
                return true;
            }


            IServerModule mdl = GetEntity(device);
            // A device with no module, where GetEntity returns null, passes instead of failing.
            if (mdl == null || mdl.Initialized)
            {
                return true; ;
            }

            reason = "NOINITCMPL";

            return false;

        }

    }

}
