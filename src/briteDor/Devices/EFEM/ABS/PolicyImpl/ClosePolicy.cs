/*
 * Lets commands through for any device that is not a load port. For a load port it fails with
 * "CLOSE" when its LoadPortBaseDevice reports DockState NONE, and logs that state first.
 */
using MECF.Framework.Common;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.tool;
using briteDor.Devices.EFEM.Task;
using Aitex.Core.RT.Device;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using Aitex.Sorter.Common;

namespace briteDor.Devices.EFEM.ABS
{
    public class ClosePolicy : CheckImp, IPolicy
    {
        public bool Check(string device, out string reason)
        {
            reason = string.Empty;
            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(device)))
            {
                return true;
            }
            // The raw device string is used as the registered device name, so it must match the
            // load-port device's name.
            var port = DEVICE.GetDevice<LoadPortBaseDevice>(device);
            if (port.DockState == FoupDockState.NONE)
            {
                // The Chinese log text reads "detected that <device>'s DockState is <state>".
                LogObject.Info("ClosePolicy","检测到" + device + "的DockState为" + port.DockState.ToString());
                reason = "CLOSE";
                return false;
            }
            return true;
         

        }
    }
}
