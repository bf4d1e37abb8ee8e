/*
 * Checks whether a load port can change mode, and then waits for the port to be clamped. Execute
 * only checks that the unit is a load port and runs the policy chain; it issues no device command
 * itself. Monitor returns false on a device error, null while the port is busy or not clamped, and
 * true once it is clamped.
 */
using Aitex.Core.RT.Device;
using Aitex.Sorter.Common;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class SetModeTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            IServerModule module = GetEntity(unit);
            if (module == null || !(module is LoadPortServerModule))
            {
                result = PARAM_NG;
                return false;
            }

            // The && chain stops at the first failing policy, and its result text is what the
            // caller sees.
            return Check<NoReadyPolicy>(unit, out result)
                   && Check<NoInitCompletedPolicy>(unit, out result)
                   && Check<NoOriginCompletedPolicy>(unit, out result)
                   && Check<ErrorPolicy>(unit, out result)
                   && Check<BusyPolicy>(unit, out result)
                   && Check<RemovePolicy>(unit, out result)
                   && Check<MaintenancePolicy>(unit, out result)
                   && Check<LinkPolicy>(unit, out result)
                   && Check<ArmExtendPolicy>(unit, out result)
                   && Check<NoPosPolicy>(unit, out result)
                   && Check<NoPodPolicy>(unit, out result)
                   && Check<NoFuncPolicy>(unit, out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);

            LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(unit);

            if (device.IsError)
                return false;

            if (device.IsBusy)
                return null;

            // The task stays pending until the port reports FoupClampState.Clamp, however long
            // that takes.
            if (device.ClampState != FoupClampState.Clamp)
                return null;

            return true;
        }
    }
}
