/*
 * Undocks a carrier at a load port and watches it finish. Execute accepts only units whose entity
 * is a LoadPortServerModule, runs a chain of policy checks on that unit, and calls Undock only
 * after every check passes. Monitor reports an error through CheckError and stays pending until
 * the load-port device is idle. It then raises a signal-status event for the module before
 * completing.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Devices.EFEM.Task
{
    public class UnDockTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            var module = GetEntity(unit);
            if (module is LoadPortServerModule)
            {
                // The && chain stops at the first failing policy and leaves its reason in result.
                // Undock comes last, so it is called only after all fifteen checks pass, and its
                // own out result is what a failed undock reports.
                if (Check<NoReadyPolicy>(unit, out result) && Check<NoInitCompletedPolicy>(unit, out result)
                    && Check<NoOriginCompletedPolicy>(unit, out result) && Check<AirPolicy>(unit, out result)
                    && Check<EMSPolicy>(unit, out result) && Check<ErrorPolicy>(unit, out result)
                    && Check<BusyPolicy>(unit, out result) && Check<HoldPolicy>(unit, out result) && Check<RemovePolicy>(unit, out result)
                    && Check<MaintenancePolicy>(unit, out result) && Check<LinkPolicy>(unit, out result)
                    && Check<ArmExtendPolicy>(unit, out result) && Check<PowerDownPolicy>(unit, out result)
                    && Check<VacPolicy>(unit, out result)
                    && Check<NoPodPolicy>(unit, out result)
                    && (module as LoadPortServerModule).Undock(out result)
                    )
                {
                    return true;
                }
            }
            else
            {
                // Any unit whose entity is not a LoadPortServerModule is refused with PARAM_NG.
                result = PARAM_NG;
            }
            return false;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);

            var lp = DEVICE.GetDevice<LoadPortBaseDevice>(unit);
            if (lp.IsError)
            {
                // Errors use the same three checkList flag sets as the other Monitor methods in
                // these files, assigned just before CheckError.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT |
                        ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2| ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF |
                        ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG |
                        ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY |
                        ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG |
                        ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST |
                        ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER |
                        ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL| ErrorCheckList3.E84_TIMEOUTx| ErrorCheckList3.E84_CS_VALID| ErrorCheckList3.READFAIL;
                return CheckError(unit, out result);
            }
            // null keeps the command pending; TaskT fails it with TIMEOUT if the device does not
            // become idle before its timer expires.
            if (!lp.IsIdle)
                return null;

            // The signal-status event is raised on the poll that finds the port idle and not in
            // error, after the unit name is converted to a ModuleName.
            Singleton<EfemEntity>.Instance.SendSigStatEvent(ModuleHelper.Converter(unit));
            return true;
        }
    }
}
