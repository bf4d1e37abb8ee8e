/*
 * Answers a state query for either "VER" or "TRACK". Execute refuses any other argument and needs
 * the system ready and out of maintenance. Monitor builds the answer text and always returns true
 * when an argument is present.
 */
using System.Reflection;

using Aitex.Core.Util;

using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;

using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class QueryStateTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = "System";

            // A missing argument or any word other than VER or TRACK gives PARAM_NG before any
            // policy runs.
            if (args.Length < 1 || (args[0] != "VER" && args[0] != "TRACK"))
            {
                result = PARAM_NG;
                return false;
            }

            if (!Check<NoReadyPolicy>(unit, out result))
                return false;

            if (!Check<MaintenancePolicy>(unit, out result))
                return false;

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            // Monitor called without arguments returns false with an empty result.
            if (args.Length < 1)
                return false;

            switch (args[0])
            {
                case "VER":
                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    System.DateTime now = System.DateTime.Now;
                    // The executing assembly's version is followed by the current local date in
                    // brackets; month and day are not zero-padded, so month 5 prints as 5.
                    result = string.Format("{0}({1}-{2}-{3})", version, now.Year, now.Month, now.Day);

                    break;

                case "TRACK":
                    // Six characters, one per place, in this order: robot slot 1, robot slot 0,
                    // PM1, PM2, LLA, LLB. For example "010001" means robot slot 0 and LLB hold
                    // wafers.
                    result += WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) ? "1" : "0";
                    result += WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) ? "1" : "0";

                    result += WaferManager.Instance.CheckHasWafer(ModuleName.PM1, 0) ? "1" : "0";
                    result += WaferManager.Instance.CheckHasWafer(ModuleName.PM2, 0) ? "1" : "0";

                    result += WaferManager.Instance.CheckHasWafer(ModuleName.LLA, 0) ? "1" : "0";
                    result += WaferManager.Instance.CheckHasWafer(ModuleName.LLB, 0) ? "1" : "0";

                    break;
            }

            return true;
        }
    }
}
