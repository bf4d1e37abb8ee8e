/*
 * Fails with NOORGCMPL only when an entity exists for the device and its origin search has not
 * completed; a device with no entity passes.
 */
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoOriginCompletedPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            IServerModule entity = GetEntity(device);
            if (entity == null || entity.OriginSearched)
                return true;
            reason = "NOORGCMPL";
            return false;
        }
    }
}
