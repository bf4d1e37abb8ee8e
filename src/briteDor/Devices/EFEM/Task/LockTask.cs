/*
 * Locks a load port and waits until it reports a closed clamp. Execute resolves the unit as a
 * LoadPortServerModule and then runs the policy checks and the Lock call as one short-circuit
 * chain. Monitor polls the load-port device under the same name. It sends errors through
 * CheckError and finishes only when the port is idle, ready and clamped closed. It then sends a
 * status event for that port.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules.EFEMs;

namespace briteDor.Devices.EFEM.Task
{
    public class LockTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            var unit = (Args2Unit(args.Length > 0 ? args[0] : string.Empty));
            var instance = GetEntity(unit) as LoadPortServerModule;
            if (instance == null)
            {
                result = PARAM_NG;
                return false;
            }

            // This starts as true and turns false as soon as any check or the Lock call fails.
            // Result then holds the failing step's code.
            bool action = true;
            // Lock is the last operand, so it runs only after every policy passes, NoPodPolicy
            // included.
            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<NoInitCompletedPolicy>(unit, out result)
                || !Check<NoOriginCompletedPolicy>(unit, out result)
                || !Check<AirPolicy>(unit, out result)
                || !Check<EMSPolicy>(unit, out result)
                || !Check<ErrorPolicy>(unit, out result)
                || !Check<BusyPolicy>(unit, out result)
                || !Check<NoPodPolicy>(unit, out result)
                || !Check<HoldPolicy>(unit, out result)
                || !Check<RemovePolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<LinkPolicy>(unit, out result)
                || !Check<ArmExtendPolicy>(unit, out result)
                || !Check<PowerDownPolicy>(unit, out result)
                || !instance.Lock(out result))
            {
                action = false;
            }

            return action;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            var unit = (Args2Unit(args.Length > 0 ? args[0] : string.Empty));
            // Monitor reads the hardware device under the unit name, not the server module,
            // because that device supplies IsIdle, IsReady and ClampState.
            var loadPort = DEVICE.GetDevice<MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase.LoadPortBaseDevice>(unit);
            if (loadPort.IsError)
            {
                checkList1 = (ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF);
                checkList2 = (ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL);
                checkList3 = (ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL);
                return CheckError(unit, out result);
            }

            // All three conditions must hold. If the port is idle and ready but its clamp is not
            // yet Close, null keeps the polling going.
            if (!loadPort.IsIdle || !loadPort.IsReady() || loadPort.ClampState != Aitex.Sorter.Common.FoupClampState.Close) return null;

            // The status event is sent once, on the poll that first sees the port locked.
            Singleton<EfemEntity>.Instance.SendSigStatEvent(ModuleHelper.Converter(unit));
            return true;
        }
    }
}
