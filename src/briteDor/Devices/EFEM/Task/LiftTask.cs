/*
 * Raises or lowers a buffer unit's lift on an UP or DOWN command and waits for the motion to end.
 * Execute requires the unit to resolve to a BufferServerModule and the sub-command to be exactly
 * UP or DOWN. It runs the policy checks and then starts the lift. Monitor polls the same name as
 * an IoCoolingBuffer device and checks a narrower set of error categories.
 */
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class LiftTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = (Args2Unit(args.Length > 0 ? args[0] : string.Empty));
            BufferServerModule instance = GetEntity(unit) as BufferServerModule;
            if (instance == null)
            {
                result = PARAM_NG;
                return false;
            }

            string subCmd = args.Length > 1 ? args[1] : string.Empty;
            // The comparison is exact and case-sensitive, so "up", or a missing second argument,
            // is rejected with PARAM_NG.
            if (subCmd != "UP" && subCmd != "DOWN")
            {
                briteDor.tool.LogObject.Warning("LiftTask", "Lift command parameter 1 must be 'UP|DOWN'");
                result = PARAM_NG;
                return false;
            }

            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<NoInitCompletedPolicy>(unit, out result)
                || !Check<NoOriginCompletedPolicy>(unit, out result)
                || !Check<VacPolicy>(unit, out result)
                || !Check<EMSPolicy>(unit, out result)
                || !Check<ErrorPolicy>(unit, out result)
                || !Check<BusyPolicy>(unit, out result)
                || !Check<HoldPolicy>(unit, out result)
                || !Check<RemovePolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<LinkPolicy>(unit, out result)
                || !Check<ArmExtendPolicy>(unit, out result)
                || !Check<PowerDownPolicy>(unit, out result)) return false;

            // The return value of LiftUp or LiftDown is not used, so Execute returns true whatever
            // they report. Result carries whatever text they wrote.
            if (subCmd == "UP")
                instance.LiftUp(out result);
            else
                instance.LiftDown(Aitex.Core.Common.WaferSize.WS0, out result);
            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = (Args2Unit(args.Length > 0 ? args[0] : string.Empty));
            // The device is looked up by the same unit name that Execute resolved through
            // GetEntity.
            var instance = Aitex.Core.RT.Device.DEVICE.GetDevice<Aitex.Core.RT.Device.Unit.IoCoolingBuffer>(unit);

            if (instance.Error)
            {
                // Only motion, vacuum, clamp, communication, wafer-loss and hardware categories
                // are passed to CheckError for the buffer, fewer than the robot and load-port
                // tasks use.
                checkList1 = (ErrorCheckList1.VAC | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF);
                checkList2 = (ErrorCheckList2.COMMAND | ErrorCheckList2.CLAMP_S);
                checkList3 = (ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL);
                return CheckError(unit, out result);
            }
            else if (instance.Busy)
            {
                return null;
            }
            else
            {
                return true;
            }
        }
    }
}
