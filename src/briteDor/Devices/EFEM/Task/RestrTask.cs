/*
 * Releases the system hold after checks on the robot. The release happens inside Execute itself,
 * so Monitor completes at once with an empty result. The constructor turns HasInfoMessage off for
 * this task.
 */
using Aitex.Core.Util;

using briteDor.Devices.EFEM.ABS;
using briteDor.Modules.EFEMs;

namespace briteDor.Devices.EFEM.Task
{
    public class RestrTask : CheckImp, ITask
    {
        public RestrTask()
        {
            HasInfoMessage = false;
        }

        public bool Execute(out string result, params string[] args)
        {
            string unit = "Robot";

            // NoHoldPolicy is used here, not the HoldPolicy that other tasks use, which fits a
            // command that removes a hold.
            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<VacPolicy>(unit, out result)
                || !Check<EMSPolicy>(unit, out result)
                || !Check<ErrorPolicy>(unit, out result)
                || !Check<NoHoldPolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result))
                return false;

            if (!Check<PowerDownPolicy>(unit, out result))
                return false;

            // The unhold happens only after every policy, including PowerDown, has passed.
            Singleton<EfemEntity>.Instance.SetSystemUnHold();

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            return true;
        }
    }
}
