/*
 * Refuses a command for a device whose server module is Busy or InUsed, returning reason "BUSY"
 * and logging a warning for each flag that is set. SignalTower always passes.
 */
using MECF.Framework.Common;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.tool;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    public class BusyPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;

            if (device == "SignalTower")
            {
                return true;
            }

            IServerModule mdl = GetEntity(device);

            if (!mdl.Busy && !mdl.InUsed)
            {
                return true;
            }
            else
            {
                // The flags are tested separately, so a module that is both busy and in use logs
                // two warnings before failing.
                if (mdl.Busy)
                {
                    LogObject.Warning("BusyPolicy", $"{device} is Busy.");
                }
                if (mdl.InUsed)
                {
                    LogObject.Warning("BusyPolicy", $"{device} is InUsed.");
                }

                reason = "BUSY";

                return false;

            }


        }


    }

}
