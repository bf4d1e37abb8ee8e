/*
 * Writes a carrier ID to a load port. Execute needs a load port unit in args[0] and the ID text in
 * args[1]. It records args[0] in _port, runs the load port policy chain and then calls Write on
 * the LoadPortServerModule. Monitor polls the load port device by the same unit name. It returns
 * the CheckError outcome on error and null while busy. Otherwise it returns true with a null
 * result.
 */
using Aitex.Core.RT.Device;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class SetCstidTask : CheckImp, ITask
    {
        /// <summary>
        /// Raw first argument, as given before Args2Unit, from the most recent Execute that passed
        /// the argument check; it is set even when a later policy fails.
        /// </summary>
        private string _port;

        public bool Execute(out string result, params string[] args)
        {
            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);

            IServerModule module = GetEntity(unit);

            // A unit that is not a load port, or fewer than two arguments, gives PARAM_NG before
            // any policy runs.
            if (module == null || !(module is LoadPortServerModule) || args.Length < 2)
            {
                result = PARAM_NG;
                return false;
            }

            _port = args[0];

            // The policies are checked in this order and stop at the first failure; NoFuncPolicy
            // comes last, after the state checks.
            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<NoInitCompletedPolicy>(unit, out result)
                || !Check<EMSPolicy>(unit, out result)
                || !Check<ErrorPolicy>(unit, out result)
                || !Check<BusyPolicy>(unit, out result)
                || !Check<NoPodPolicy>(unit, out result)
                || !Check<HoldPolicy>(unit, out result)
                || !Check<RemovePolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<LinkPolicy>(unit, out result)
                || !Check<NoFuncPolicy>(unit, out result))
                return false;

            LoadPortServerModule lp = (LoadPortServerModule)GetEntity(unit);

            if (lp == null)
            {
                result = PARAM_NG;
                return false;
            }

            string reason;

            // args[1] is passed to Write unchanged as the carrier ID.
            lp.Write(args[1], out reason);

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);

            LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(unit);

            if (device.IsError)
            {
                // On a load port error, all listed flags are put into the three checklist fields,
                // and then CheckError for the unit decides the outcome.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT
                                      | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM
                                      | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON
                                      | ErrorCheckList1.CLAMPOF;

                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF
                                      | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND
                                      | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S
                                      | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK
                                      | ErrorCheckList2.L_KEY_UL;

                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST
                                      | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE
                                      | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;

                return CheckError(unit, out result);
            }

            if (device.IsBusy)
                return null;

            // The result is null on success, not the empty string set at the top of Monitor.
            result = null;

            return true;
        }
    }
}
