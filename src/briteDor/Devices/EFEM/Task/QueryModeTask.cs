/*
 * Checks system readiness, then always completes with the fixed answer "AUTO".
 */
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class QueryModeTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            return Check<NoReadyPolicy>("System", out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = "AUTO";
            return true;
        }
    }
}
