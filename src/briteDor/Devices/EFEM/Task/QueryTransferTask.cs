/*
 * Checks system readiness, then always completes with the fixed answer "LOAD".
 */
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class QueryTransferTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            return Check<NoReadyPolicy>("System", out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = "LOAD";
            return true;
        }
    }
}
