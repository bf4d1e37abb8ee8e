/*
 * Checks only system readiness when accepted. It then always completes, with result
 * "INTERNAL/UNDEFINITION" when RouteManager1 reports an error and an empty string otherwise.
 */
using Aitex.Core.Util;

using briteDor.Devices.EFEM.ABS;
using briteDor.Modules;

namespace briteDor.Devices.EFEM.Task
{
    public class QueryErrorTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            return Check<NoReadyPolicy>("System", out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            if (Singleton<RouteManager1>.Instance.IsError)
            {
                result = "INTERNAL/UNDEFINITION";
            }

            return true;
        }
    }
}
