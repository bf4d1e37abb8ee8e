/*
 * Reads the cassette ID of a load port. Execute checks the port's state and function support, then
 * starts the read. Monitor waits for the port device and returns the lot ID it read as the result.
 */
using Aitex.Core.RT.Device;
using briteDor.Devices.EFEM.ABS;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Devices.EFEM.Task
{
    public class CstidTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string target = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            IServerModule unit = GetEntity(target);
            // The argument must resolve to a load port server module; an empty or unknown token,
            // or a unit that is not a port, gives PARAM_NG.
            if (unit == null || !(unit is LoadPortServerModule)) {
                result = PARAM_NG;
                return false;
            }
            // Each policy is tried in order, and the first failure returns with its reason; unlike
            // the door tasks, this list checks no air, arm-extend, power-down or vacuum policy.
            if (!Check<NoReadyPolicy>(target, out result) 
                || !Check<NoInitCompletedPolicy>(target, out result) 
                || !Check<EMSPolicy>(target, out result)
                || !Check<ErrorPolicy>(target, out result) 
                || !Check<BusyPolicy>(target, out result) 
                || !Check<NoPodPolicy>(target, out result)
                || !Check<HoldPolicy>(target, out result)
                || !Check<RemovePolicy>(target, out result) 
                || !Check<MaintenancePolicy>(target, out result) 
                || !Check<LinkPolicy>(target, out result))
                return false;
            // NoFuncPolicy runs only after every state policy above has passed.
            if (!Check<NoFuncPolicy>(target, out result))
                return false;
            LoadPortServerModule loadport = GetEntity(target) as LoadPortServerModule;
            if(loadport == null) {
                result = PARAM_NG;
                return false;
            }
            return loadport.Read(out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string target = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(target);
            if (device.IsError)
            {
                // A read failure selects every flag in all three lists, the same full set
                // ExchangeTask uses.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;
                return CheckError(target, out result);
            }
            else if (device.IsBusy)
            {
                // Only busy counts as in progress here; a device that is neither busy nor in error
                // is treated as finished.
                return null;
            }
            // On completion the result carries the port's lot ID, or an empty string when the
            // device has none.
            result = device.LPLotID ?? "";
            return true;
        }
    }
}
