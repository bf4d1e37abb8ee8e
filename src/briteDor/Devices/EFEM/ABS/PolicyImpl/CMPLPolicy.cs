/*
 * Passes only while the device's module is Busy, the reverse of BusyPolicy. An idle module fails
 * with the reason "CMPL:<device> not busy.".
 */
using MECF.Framework.Common;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.tool;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class CMPLPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (GetEntity(device).Busy)
                 return true;
            reason = $"CMPL:{device} not busy.";
            return false;
           
        }
    }

}
