/*
 * Stores a carrier thickness type for a load port. Execute needs a unit and a value and must pass
 * the NoReady and NoInitCompleted policies; it then writes args[1] to the config item
 * "CarrierInfo.<unit>ThicknessType", with no separator before ThicknessType. Monitor completes at
 * once with an empty result.
 */
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class ThicknessTask : CheckImp, ITask
    {

        public bool Execute(out string result, params string[] args)
        {
            HasInfoMessage = false;

            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            if (unit == null)
            {
                result = PARAM_NG;
                return false;
            }
            if (args.Length < 2)
            {
                result = PARAM_NG;
                return false;
            }

            // The || short-circuits, so result carries the reason from whichever policy failed
            // first.
            if (!Check<NoReadyPolicy>(unit, out result) || !Check<NoInitCompletedPolicy>(unit, out result))
                return false;

            if (CheckIsPort(unit))
            {
                SC.SetItemValueFromString("CarrierInfo." + unit + "ThicknessType", args[1]);
             
                return true;
            }
            else
            {
                result = PARAM_NG;
                return false;
            }
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            
            return true;
        }
    }
}
