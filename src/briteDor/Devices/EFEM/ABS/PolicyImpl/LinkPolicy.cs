/*
 * Fails with "NOLINK" when the device's module reports IsLinkOk false. SignalTower short-circuits
 * before GetEntity is called.
 */
using Aitex.Core.RT.Device;
using Common.DataCenter;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class LinkPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;

            if (device == "SignalTower" || GetEntity(device).IsLinkOk)
            {
                return true;
            }

            reason = "NOLINK";

            return false;


        }
    }

}
