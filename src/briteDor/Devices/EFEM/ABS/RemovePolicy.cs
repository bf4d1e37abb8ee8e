/*
 * Reports REMOVE when a load port's number is above the configured load port quantity, or when the
 * module has no entity or its entity is disabled. The signal tower always passes.
 */
using briteDor.Devices.EFEM.Task;
using MECF.Framework.Common.Equipment;
using System;
using System.Text.RegularExpressions;

namespace briteDor.Devices.EFEM.ABS
{
    public class RemovePolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (device == "SignalTower")
                return true;
            // The regex takes the first digit run that starts with 1 to 9: digits 3 with
            // LoadPortQuantity 2 fail. A load port name with no such digits makes int.Parse throw
            // FormatException.
            if (ModuleHelper.IsLoadPort((ModuleName)Enum.Parse(typeof(ModuleName), device)) && int.Parse(new Regex("[1-9]\\d*").Match(device).ToString()) > LoadPortQuantity)
            {
                reason = "REMOVE";
                return false;
            }
            IServerModule entity = GetEntity(device);
            if (entity != null && !entity.Disabled)
                return true;
            reason = "REMOVE";
            return false;
        }
    }
}
