/*
 * Switches a load port's E84 handoff between AMHS and manual. Execute needs a load port unit in
 * args[0]. It runs the policies, finds the E84Passiver named by EfemEntity.GetE84LpName and parses
 * args[1] as a bool. true calls SetAMHS and false calls SetManual, and that call's result and
 * return value pass through. Monitor waits while the load port is busy.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.Util;
using Aitex.Sorter.Common;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

using briteDor.Devices.EFEM.ABS;
using briteDor.Modules.EFEMs;

namespace briteDor.Devices.EFEM.Task
{
    public class SetTransferTask : CheckImp, ITask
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

            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<BusyPolicy>(unit, out result)
                || !Check<RemovePolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<LinkPolicy>(unit, out result)
                || !Check<NoFuncPolicy>(unit, out result))
                return false;

            // With no E84 device Execute returns false, and result keeps the text from the last
            // policy that passed.
            var e84 = DEVICE.GetDevice<E84Passiver>(Singleton<EfemEntity>.Instance.GetE84LpName(unit));
            if (e84 == null)
                return false;
            bool amhs;
            // bool.TryParse accepts only "true" or "false", in any letter case, so "1" or "ON"
            // give PARAM_NG.
            if (args.Length < 2 || !bool.TryParse(args[1], out amhs))
            {
                result = PARAM_NG;
                return false;
            }
            return amhs ? e84.SetAMHS(out result) : e84.SetManual(out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);

            LoadPortBaseDevice device = DEVICE.GetDevice<LoadPortBaseDevice>(unit);

            if (device.IsError)
            {
                // Only the INTERNAL flag is set before CheckError here, where other tasks set full
                // flag lists.
                checkList3 = ErrorCheckList3.INTERNAL;

                return CheckError(unit, out result);
            }

            if (device.IsBusy)
                return null;

            return true;
        }
    }
}
