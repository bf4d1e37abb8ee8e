/*
 * Passes the check only while the device's entity reports Busy; otherwise it fails with the reason
 * code NOTINMOTION.
 */
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoMovingPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            IServerModule entity = GetEntity(device);
            if (entity.Busy)
                return true;

            reason = "NOTINMOTION";
            return false;
        }
    }
}
