/*
 * Holds a stateless always-pass helper and a set of IPolicy classes, each named after an error
 * code such as STALL, LIMIT, VACON or READFAIL. Every one of these classes has a Check that
 * ignores the device and returns true with an empty reason, so running any of them never blocks a
 * command. Because they are separate types, each code has its own policy that can be named in a
 * Check call, even though no condition is tested for it.
 */
using Aitex.Core.RT.Device;
using briteDor.Devices.EFEM.Task;

namespace briteDor.Devices.EFEM.ABS
{
    /// <summary>
    /// EmptyPolicy is static and holds no state, so any policy here can call it.
    /// </summary>
    public static class EmptyPolicy
    {
        /// <summary>
        /// Always returns true after setting reason, giving every caller a passing result.
        /// </summary>
        public static bool Empty_Policy(out string reason)
        {
            // reason is cleared so that a caller reading it after a pass sees an empty string.
            reason = string.Empty;
            return true;
        }
    }
    /// <summary>
    /// Named after the STALL code that the tasks' Monitor sets in ErrorCheckList1. It passes
    /// unconditionally, like every class below.
    /// </summary>
    public class StallPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            // The out parameter flows straight through, so the caller receives EmptyPolicy's empty
            // reason and true.
            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after LIMIT in ErrorCheckList1; no limit state is read.
    /// </summary>
    public class LIMITPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after SENSOR in ErrorCheckList1; no sensor input is read.
    /// </summary>
    public class SENSORPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after POSITION in ErrorCheckList1; no position is compared.
    /// </summary>
    public class POSITIONPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// COMM and COMM2 below both match ErrorCheckList1 flags, and neither checks communication.
    /// </summary>
    public class COMMPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class COMM2Policy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The vacuum on and off policies both pass whatever the vacuum state is.
    /// </summary>
    public class VACONPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class VACOFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }

    /// <summary>
    /// The clamp on and off policies pass without reading the clamp.
    /// </summary>
    public class CLAMPONPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }

    public class CLAMPOFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The wafer-related policies from here through BOWWAF pass without inspecting any wafer.
    /// </summary>
    public class PRTWAFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after CRSWAF in ErrorCheckList2.
    /// </summary>
    public class CRSWAFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class THICKWAFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class THINWAFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class DBLWAFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class BOWWAFPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after COMMAND in ErrorCheckList2; the command itself is not examined.
    /// </summary>
    public class COMMANDPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The pod policies PODNG and PODMISMATCH pass without reading pod presence or type.
    /// </summary>
    public class PODNGPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class PODMISMATCHPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// VAC_S and CLAMP_S pass without checking vacuum or clamp sensors.
    /// </summary>
    public class VAC_SPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class CLAMP_SPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after SAFTY in ErrorCheckList2.
    /// </summary>
    public class SAFTYPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The lock policies, including LOCKNG, UNLOCKNG and both key-lock states, pass without reading
    /// lock state.
    /// </summary>
    public class LOCKNGPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class UNLOCKNGPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class L_KEY_LKPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class L_KEY_ULPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The mapping policies MAP_S, MAP_S1 and MAP_S2 match ErrorCheckList3 flags and pass without
    /// reading mapping sensors.
    /// </summary>
    public class MAP_SPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class MAP_S1Policy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class MAP_S2Policy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after WAFLOST in ErrorCheckList3.
    /// </summary>
    public class WAFLOSTPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after ALIGNNG in ErrorCheckList3.
    /// </summary>
    public class ALIGNNGPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The driver and power-down policies pass without reading any drive state.
    /// </summary>
    public class DRIVERPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class DRPOWERDOWNPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The hardware and internal policies match ErrorCheckList3 flags and always pass.
    /// </summary>
    public class HARDWAREPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class INTERNALPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// The two E84 policies pass without reading any handoff signals.
    /// </summary>
    public class E84_TIMEOUTxPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    public class E84_CS_VALIDPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }
    /// <summary>
    /// Named after READFAIL, the last flag the tasks set in ErrorCheckList3.
    /// </summary>
    public class READFAILPolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {

            return EmptyPolicy.Empty_Policy(out reason);
        }

    }

     

}
