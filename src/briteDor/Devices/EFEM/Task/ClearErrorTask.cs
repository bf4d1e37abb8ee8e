/*
 * Handles the CLEAR command: it clears the system error once the readiness and maintenance
 * policies pass, then reports progress by polling the device registered as System.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

namespace briteDor.Devices.EFEM.Task
{
    public class ClearErrorTask : CheckImp, ITask
    {
        public ClearErrorTask()
        {
            HasInfoMessage = false;
        }

        public bool Execute(out string result, params string[] args)
        {
            string target = "System";
            // The first argument must be exactly "CLEAR", compared case-sensitively; a missing
            // argument or any other word gives PARAM_NG.
            if (args.Length < 1 || !string.Equals(args[0], "CLEAR")) {
                result = PARAM_NG;
                return false;
            }
            if (!Check<NoReadyPolicy>(target, out result))
                return false;
            if (!Check<MaintenancePolicy>(target, out result))
                return false;

            SystemServerModule system = (SystemServerModule)GetEntity(target);
            system.ClearError();
            return true;
        }

        /// <summary>
        /// Returns null while the System device is busy, true once it is neither busy nor in error,
        /// and the CheckError outcome when it reports an error.
        /// </summary>
        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string target = "System";
            LoadPortBaseDevice system = DEVICE.GetDevice<LoadPortBaseDevice>(target);
            if (system != null && system.IsError)
            {
                this.checkList3 = ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL;
                return this.CheckError(target, out result);
            }
            else if (system != null && system.IsBusy)
            {
                return null;
            }
            return true;
        }
    }
}
