/*
 * Inverse of HoldPolicy: passes only while the System "IsHold" data item is true, and fails with
 * "NOHOLD" when the system is not held.
 */
using Common.DataCenter;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class NoHoldPolicy : CheckImp, IPolicy
    {

        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if ((bool)DATA.Poll(ModuleName.System.ToString(), "IsHold"))
                return true;
            reason = "NOHOLD";
            return false;

        }

    }

}
