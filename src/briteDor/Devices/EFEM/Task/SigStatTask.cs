/*
 * Validates and answers a signal-status query. Execute accepts only a load-port unit or "System"
 * and then requires the NoReady, Maintenance and Remove policies to pass. Monitor reads two 32-bit
 * status words for the unit from EfemEntity and reports them as text.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules.EFEMs;

namespace briteDor.Devices.EFEM.Task
{
    public class SigStatTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            if (unit == null)
            {
                result = PARAM_NG;
                return false;
            }
            if (!CheckIsPort(unit) && unit != "System")
            {
                result = PARAM_NG;
                return false;
            }

            if (!Check<NoReadyPolicy>(unit, out result))
                return false;

            if (!Check<MaintenancePolicy>(unit, out result))
                return false;

            if (!Check<RemovePolicy>(unit, out result))
                return false;

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            // For a port unit the first character is dropped before the EfemEntity lookups, while
            // "System" is passed on unchanged.
            if (CheckIsPort(unit))
                unit = unit.Substring(1);
            if (0 < args.Length)
            {
                uint data = Singleton<EfemEntity>.Instance.GetSigStatData1(unit);
                // Each word becomes eight uppercase hex digits, so 0x1A and 0x80000000 give
                // "0000001A/80000000". With no args the result stays empty, and Monitor still
                // completes on its first poll.
                result = data.ToString("X8");
                data = Singleton<EfemEntity>.Instance.GetSigStatData2(unit);
                result += "/" + data.ToString("X8");
            }
            return true;
        }
    }
}
