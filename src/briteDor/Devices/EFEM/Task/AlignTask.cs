/*
 * Holds two align tasks, one for each cooling buffer. In both, Execute looks up the buffer, runs
 * an ordered list of policy checks, and then asks the buffer to align for the wafer size given as
 * the first argument. They differ in argument handling: AlignTaskEx falls back to WS0 when the
 * size does not parse, while AlignTaskEx2 rejects it with PARAM_NG. Monitor returns the CheckError
 * result when the buffer is in error, null while it is still working, and true when it is done.
 */
using System;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.Modules.EFEMs;
using briteDor.Devices.EFEM.ABS;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.IOCore;

namespace briteDor.Devices.EFEM.Task
{
    public class AlignTaskEx : CheckImp,ITask
    {
        public bool Execute( out string result, params string[] args)
        {
            result = string.Empty;
            var deviceID = "CoolingBuffer1";
            // The entity must be a BufferServerModule. A missing entity, or one of another type,
            // makes the cast yield null and the task replies PARAM_NG.
            var device = GetEntity(deviceID) as BufferServerModule;
            if (device == null)
            {
                result = PARAM_NG;
                return false;
            }

            // Each check stops the task at the first failing policy, with that policy's reason in
            // result. The order therefore decides which reason is reported when several apply.
            if (!this.Check<NoReadyPolicy>(deviceID, out result)) return false;
            if (!this.Check<NoInitCompletedPolicy>(deviceID, out result)) return false;
            if (!this.Check<NoOriginCompletedPolicy>(deviceID, out result)) return false;
            if (!this.Check<VacPolicy>(deviceID, out result)) return false;
            if (!this.Check<EMSPolicy>(deviceID, out result)) return false;
            if (!this.Check<ErrorPolicy>(deviceID, out result)) return false;
            if (!this.Check<BusyPolicy>(deviceID, out result)) return false;
            if (!this.Check<HoldPolicy>(deviceID, out result)) return false;
            if (!this.Check<RemovePolicy>(deviceID, out result)) return false;
            if (!this.Check<MaintenancePolicy>(deviceID, out result)) return false;
            if (!this.Check<LinkPolicy>(deviceID, out result)) return false;
            if (!this.Check<ArmExtendPolicy>(deviceID, out result)) return false;
            if (!this.Check<PowerDownPolicy>(deviceID, out result)) return false;

            // Arguments are checked only after every policy passes, so a refusal based on device
            // state is reported before a missing size.
            if (args.Length < 1)
            {
                result = PARAM_NG;
                return false;
            }
            // An unparsable size is not treated as an error here. For example, an argument that
            // names no WaferSize still starts an align, using WS0.
            if (!Enum.TryParse(args[0], out WaferSize size))
            {
                device.Align(WaferSize.WS0, out result);
            }
            else
            {
                device.Align(size, out result);
            }

            // Execute returns true once Align has been called. The reason that Align writes is
            // what is left in result.
            return true;
        }
        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            var deviceID = "CoolingBuffer1";
            var device = GetEntity(deviceID) as BufferServerModule;
            if (device == null)
            {
                result = PARAM_NG;
                return false;
            }
            if (device.Error)
            {
                // The three check lists are assigned just before CheckError is called. Its outcome
                // for this buffer becomes the Monitor result.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.COMMAND | ErrorCheckList2.CLAMP_S;
                checkList3 = ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL;
                return CheckError(deviceID, out result);
            }
            // Monitor returns null while the buffer is Busy, and true once it is neither in error
            // nor busy.
            if (device.Busy) return null;
            return true;
        }
    }

    public class AlignTaskEx2 : CheckImp,ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            var deviceID = "CoolingBuffer2";
            var device = GetEntity(deviceID) as BufferServerModule;
            if (device == null)
            {
                result = PARAM_NG;
                return false;
            }

            if (!this.Check<NoReadyPolicy>(deviceID, out result)) return false;
            if (!this.Check<NoInitCompletedPolicy>(deviceID, out result)) return false;
            if (!this.Check<NoOriginCompletedPolicy>(deviceID, out result)) return false;
            if (!this.Check<VacPolicy>(deviceID, out result)) return false;
            if (!this.Check<EMSPolicy>(deviceID, out result)) return false;
            if (!this.Check<ErrorPolicy>(deviceID, out result)) return false;
            if (!this.Check<BusyPolicy>(deviceID, out result)) return false;
            if (!this.Check<HoldPolicy>(deviceID, out result)) return false;
            if (!this.Check<RemovePolicy>(deviceID, out result)) return false;
            if (!this.Check<MaintenancePolicy>(deviceID, out result)) return false;
            if (!this.Check<LinkPolicy>(deviceID, out result)) return false;
            if (!this.Check<ArmExtendPolicy>(deviceID, out result)) return false;
            if (!this.Check<PowerDownPolicy>(deviceID, out result)) return false;

            // Unlike AlignTaskEx, this task refuses a missing or unparsable size with PARAM_NG.
            // The short-circuit keeps args[0] from being read when args is empty.
            if (args.Length < 1 || !Enum.TryParse(args[0], out WaferSize size))
            {
                result = PARAM_NG;
                return false;
            }
            device.Align(size,out result);

            return true;
        }
        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            var deviceID = "CoolingBuffer2";
            // This Monitor reads the IoCoolingBuffer device directly instead of the server module,
            // and it waits on that device's Moving flag rather than on Busy.
            var device = DEVICE.GetDevice<Aitex.Core.RT.Device.Unit.IoCoolingBuffer>(deviceID);
            if (device.Error)
            {
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.COMMAND | ErrorCheckList2.CLAMP_S;
                checkList3 = ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL;
                return CheckError(deviceID, out result);
            }
            if (device.Moving) return null;
            return true;
        }
    }




}
