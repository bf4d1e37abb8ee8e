/*
 * Runs a load-port unlock as a two-phase task. Execute validates the target through a fixed chain
 * of policy checks and then asks the load-port module to unlock. Monitor is then polled to report
 * completion or an error. Execute stops at the first failing check and returns that check's reason
 * as result. Monitor returns null while the unlock is in progress, and true once the port is idle,
 * ready and its ClampState is OPEN, after sending a status event. On a device error it returns the
 * CheckError outcome.
 */
using System;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using briteDor.tool;
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class UnlockTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            // The first argument names the unit; with no arguments, an empty string is passed to
            // Args2Unit.
            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);

            LoadPortServerModule loadport = GetEntity(unit) as LoadPortServerModule;
            // A unit that does not resolve to a LoadPortServerModule is rejected as a parameter
            // error before any policy runs.
            if (loadport == null)
            {
                result = PARAM_NG;
                return false;
            }

            // Order matters, because the first failing policy decides the result code. Readiness
            // and initialization are therefore reported ahead of air, EMS, error or busy
            // conditions.
            if (!Check<NoReadyPolicy>(unit, out result))
                return false;


            if (!Check<NoInitCompletedPolicy>(unit, out result))
                return false;

            if (!Check<NoOriginCompletedPolicy>(unit, out result))
                return false;

            if (!Check<AirPolicy>(unit, out result))
                return false;

            if (!Check<EMSPolicy>(unit, out result))
                return false;

            if (!Check<ErrorPolicy>(unit, out result))
                return false;

            if (!Check<BusyPolicy>(unit, out result))
                return false;

            if (!Check<HoldPolicy>(unit, out result))
                return false;

            // Beyond this point, each remaining check still returns false with that policy's
            // reason as soon as it fails.
            if (!Check<RemovePolicy>(unit, out result))
                return false;
            if (!Check<MaintenancePolicy>(unit, out result))
                return false;
            if (!Check<LinkPolicy>(unit, out result))
                return false;

            if (!Check<ArmExtendPolicy>(unit, out result))
                return false;

            if (!Check<PowerDownPolicy>(unit, out result))
                return false;

            if (!Check<LinkPolicy>(unit, out result))
                return false;


            if (!Check<VacPolicy>(unit, out result))
                return false;
            if (!Check<NoPodPolicy>(unit, out result))
                return false;

            // Unlock is reached only after every check has passed; if it fails, its own result
            // text is returned.
            if (!loadport.Unlock(out result))
                return false;

            return true;

        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            // Monitor resolves the unit again from args, so it must be called with the same
            // arguments as Execute.
            LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(unit);

            if (device.IsError)
            {
                // On a device error, every flag in all three inherited check lists is set before
                // CheckError is called, since those fields are shared state on the base class.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT |
                        ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM |
                        ErrorCheckList1.COMM2 |
                        ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON |
                        ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF |
                        ErrorCheckList2.DBLWAF
                        | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG |
                        ErrorCheckList2.PODMISMATCH |
                        ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY |
                        ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG
                        | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST |
                        ErrorCheckList3.ALIGNNG |
                        ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE |
                        ErrorCheckList3.INTERNAL |
                        ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;
                return CheckError(unit, out result);
            }

            // Completion requires idle, ready and ClampState OPEN together; if any one is missing,
            // the task stays pending.
            if (device.IsIdle && device.IsReady() && device.ClampState == ClampState.OPEN)
            {
                // The status event for the converted module is sent on the poll that reports
                // completion.
                Singleton<EfemEntity>.Instance.SendSigStatEvent(ModuleHelper.Converter(unit));
                return true;
            }

            // null tells the caller to keep polling.
            return null;

        }

    }
}
