/*
 * Fails with "ERROR" when a load port's own module is in error, or when RouteManager1 reports a
 * global error. Devices that are not load ports see only the global flag.
 */
using MECF.Framework.Common;
using Aitex.Core.Util;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Equipment;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class ErrorPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            // Enum.Parse throws for text that is not a ModuleName name, so device must be a valid
            // module name here.
            if (ModuleHelper.IsLoadPort((ModuleName)System.Enum.Parse(typeof(ModuleName), device)) && GetEntity(device).Error)
            {
                reason = "ERROR";
                return false;
            }
            if (!Singleton<RouteManager1>.Instance.IsError)
                return true;
            reason = "ERROR";
            return false;
        }
    }

}
