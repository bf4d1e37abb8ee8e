/*
 * Turns a system event on or off. Execute parses args[0] as an EfemEventType and args[1] as an
 * EfemEventValue. It checks readiness and maintenance, then applies the value through
 * SystemServerModule.SetEvent. Monitor completes at once, and the constructor turns HasInfoMessage
 * off.
 */
using System;

using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class SetEventTask : CheckImp, ITask
    {
        public SetEventTask()
        {
            HasInfoMessage = false;
        }

        public bool Execute(out string result, params string[] args)
        {
            string unit = "System";

            EfemEventType eventType;

            if (!Enum.TryParse(args[0], out eventType))
            {
                result = PARAM_NG;
                return false;
            }

            EfemEventValue value;
            if (!Enum.TryParse(args[1], out value))
            {
                result = PARAM_NG;
                return false;
            }

            // The event changes only when both checks pass; a parse failure or a failed policy
            // leaves it unchanged.
            if (!Check<NoReadyPolicy>(unit, out result) || !Check<MaintenancePolicy>(unit, out result))
                return false;

            ((SystemServerModule)GetEntity(unit)).SetEvent(eventType, value);

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            return true;
        }
    }
}
