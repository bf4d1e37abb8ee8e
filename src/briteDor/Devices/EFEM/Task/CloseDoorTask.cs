/*
 * Closes a load port door. Execute resolves the port from the first argument, runs its
 * preconditions and issues the close. Monitor polls the port device until it is idle or in error,
 * and on completion signals a status event for that port.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Devices.EFEM.Task
{
    public class CloseDoorTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string target = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            LoadPortServerModule loadport = GetEntity(target) as LoadPortServerModule;
            // An argument that does not resolve to a load port server module, including an empty
            // one, is rejected before any policy runs.
            if (loadport == null)
            {
                result = PARAM_NG;
                return false;
            }
            // The && chain stops at the first failing policy, so result holds that policy's
            // reason, and Close is sent only when all fifteen policies pass.
            return Check<NoReadyPolicy>(target, out result) 
                && Check<NoInitCompletedPolicy>(target, out result) 
                && Check<NoOriginCompletedPolicy>(target, out result) 
                && Check<AirPolicy>(target, out result) 
                && Check<EMSPolicy>(target, out result)
                && Check<ErrorPolicy>(target, out result) 
                && Check<BusyPolicy>(target, out result) 
                && Check<HoldPolicy>(target, out result)
                && Check<RemovePolicy>(target, out result) 
                && Check<MaintenancePolicy>(target, out result) 
                && Check<LinkPolicy>(target, out result)
                && Check<ArmExtendPolicy>(target, out result)
                && Check<PowerDownPolicy>(target, out result) 
                && Check<VacPolicy>(target, out result)
                && Check<NoPodPolicy>(target, out result)
                && loadport.Close(out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string target = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(target);
            if (device.IsError)
            {
                // These flag sets select the error checks for a close failure; of this list,
                // CheckError acts only on the VAC flag.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.SENSOR | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACOFF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.VAC_S | ErrorCheckList2.SAFTY|ErrorCheckList2.L_KEY_LK;
                checkList3 = ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL;
                return CheckError(target, out result);
            }
            else if(!device.IsIdle)
            {
                // Any state other than idle, not just busy, counts as still in progress.
                return null;
            }
            else
            {
                Singleton<EfemEntity>.Instance.SendSigStatEvent(MECF.Framework.Common.Equipment.ModuleHelper.Converter(target));
            }
            return true;
        }
    }
}
