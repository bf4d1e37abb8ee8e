/*
 * Checks a thickness query for one port and answers it from configuration. Execute resolves the
 * unit, runs the readiness and init-complete checks and accepts only ports. Monitor then reads the
 * unit's thickness-type setting and always finishes on the first poll.
 */
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class GetThicknessTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = (Args2Unit(args.Length > 0 ? args[0] : string.Empty));
            if (unit == null)
            {
                result = PARAM_NG;
                return false;
            }

            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<NoInitCompletedPolicy>(unit, out result)) return false;

            if (CheckIsPort(unit)) return true;
            else
            {
                result = PARAM_NG;
                return false;
            }
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = (Args2Unit(args.Length > 0 ? args[0] : string.Empty));
            // The key is built from the resolved unit name, so unit LP1 reads
            // CarrierInfo.LP1ThicknessType; the string read becomes the reply.
            result = Aitex.Core.RT.SCCore.SC.GetStringValue(string.Format("CarrierInfo.{0}ThicknessType", unit));
            return true;
        }
    }
}
