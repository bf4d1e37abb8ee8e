/*
 * Checks that args[0] parses as an EfemEventType and args[1] as an EfemEventValue, and that the
 * system is ready. Monitor then reports "ON" or "OFF" for that event type, as SystemServerModule
 * records it.
 */
using System;

using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class QueryEventTask : CheckImp, ITask
    {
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

            if (!Check<NoReadyPolicy>(unit, out result))
                return false;

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = "ON";

            EfemEventType eventType;
            // The parse result is ignored here; on failure Enum.TryParse leaves the default enum
            // value, but Execute has already refused unparsable input.
            Enum.TryParse(args[0], out eventType);

            result = ((SystemServerModule)GetEntity("System")).IsEventEnabled(eventType) ? string.Format("ON") : string.Format("OFF");

            return true;
        }
    }
}
