/*
 * Checks whether the robot can place a wafer into a target slot, queues the move on the
 * RouteManager1 singleton and then polls until it finishes. Execute reads the target module and
 * slot from args[0] and the arm from args[1]. It then checks the robot, the target, the target
 * slot and the arm's wafers before calling Invoke("Place", ...) and storing the returned _token.
 * Monitor needs that _token, so it only means something after Execute has returned true. It
 * returns null while the move is still running, true once the route manager acknowledges the
 * token, and the CheckError outcome if the robot reports an error.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;

using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

using briteDor.Devices.EFEM.ABS;
using briteDor.Modules;
using briteDor.tool;

namespace briteDor.Devices.EFEM.Task
{
    public class PlaceTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = "Robot";

            GetEntity(unit);

            ModuleName toModule;
            int toSlot;
            // toSlot is treated as one-based: each later use subtracts 1 to get the wafer index.
            if (!ParseMoveTarget(args[0], out toModule, out toSlot))
            {
                result = PARAM_NG;
                return false;
            }

            Hand arm;
            if (!ParseMoveArm(args[1], out arm))
            {
                result = PARAM_NG;
                return false;
            }

            // A load lock target is refused unless the System.IsLoadLockEnableZMotion setting is
            // true; the warning names the module, and the caller gets PARAM_NG.
            if (ModuleHelper.IsLoadLock(toModule) && !SC.GetValue<bool>("System.IsLoadLockEnableZMotion"))
            {
                EV.PostWarningLog("Server",
                                  string.Format("not support LL z motion, can not LOAD {0}", toModule));

                result = PARAM_NG;
                return false;
            }

            // The policies run in a fixed order, and the first one that fails ends Execute with
            // its own result text.
            if (!Check<NoReadyPolicy>(unit, out result))
                return false;

            if (!Check<NoInitCompletedPolicy>(unit, out result))
                return false;

            if (!Check<NoOriginCompletedPolicy>(unit, out result))
                return false;

            if (!Check<VacPolicy>(unit, out result))
                return false;

            if (!Check<EMSPolicy>(unit, out result))
                return false;

            if (!Check<ErrorPolicy>(unit, out result))
                return false;

            // Busy is the only robot policy whose failure also writes a warning log.
            if (!Check<BusyPolicy>(unit, out result))
            {
                LogObject.Warning("PlaceTask ", "Busy");
                return false;
            }

            if (!Check<HoldPolicy>(unit, out result))
                return false;

            if (!Check<RemovePolicy>(unit, out result))
                return false;

            if (!Check<MaintenancePolicy>(unit, out result))
                return false;

            if (!Check<LinkPolicy>(unit, out result))
                return false;

            // From here the policies run against the target module's name, not against the robot.
            if (!Check<NoWaferMappingCompletedPolicy>(toModule.ToString(), out result))
                return false;

            if (!Check<NoPodPolicy>(toModule.ToString(), out result))
                return false;

            if (!Check<ClosePolicy>(toModule.ToString(), out result))
                return false;

            // The target's error state is checked only when the target is a load port.
            if (ModuleHelper.IsLoadPort(toModule) && !Check<ErrorPolicy>(toModule.ToString(), out result))
                return false;

            // Load locks skip the occupancy test; any other target must have an empty slot at
            // index toSlot - 1, or the result is "WAFER".
            if (!ModuleHelper.IsLoadLock(toModule) && !WaferManager.Instance.CheckNoWafer(toModule, toSlot - 1))
            {
                result = "WAFER";
                return false;
            }

            // Robot slot 0 is read as Blade1 and slot 1 as Blade2; any other arm value needs
            // wafers in both slots. A missing wafer gives "NONWAF".
            switch (arm)
            {
                case Hand.Blade1:
                    if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
                    {
                        result = "NONWAF";
                        return false;
                    }

                    break;

                case Hand.Blade2:
                    if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
                    {
                        result = "NONWAF";
                        return false;
                    }

                    break;

                default:
                    if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
                    {
                        result = "NONWAF";
                        return false;
                    }

                    if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
                    {
                        result = "NONWAF";
                        return false;
                    }

                    break;
            }

            if (!Check<PowerDownPolicy>(unit, out result))
                return false;

            // A route manager that is not idle is refused with "BUSY" even when every policy
            // passed, so two routes are never queued at once.
            if (!Singleton<RouteManager1>.Instance.IsIdle)
            {
                LogObject.Warning("PlaceTask", "PlaceTask RouteManager is Busy");
                result = "BUSY";
                return false;
            }

            // The one-based slot becomes a zero-based index here, e.g. toSlot 3 is passed as 2;
            // the token is kept for Monitor.
            _token = Singleton<RouteManager1>.Instance.Invoke("Place", toModule.ToString(), toSlot - 1, arm);

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;

            var device = DEVICE.GetDevice<RobotBaseDevice>("Robot");

            if (device.IsError)
            {
                // On a robot error, all of these flags are put into the three checklist fields,
                // and then CheckError for Robot decides both the return value and the result.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT
                                      | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM
                                      | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON
                                      | ErrorCheckList1.CLAMPOF;

                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF
                                      | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND
                                      | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S
                                      | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK
                                      | ErrorCheckList2.L_KEY_UL;

                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST
                                      | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE
                                      | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;

                return CheckError("Robot", out result);
            }

            // Success needs all three: the route manager idle, the robot ready and the token
            // acknowledged; until then null keeps the caller polling.
            if (!Singleton<RouteManager1>.Instance.IsIdle)
                return null;

            if (!device.IsReady())
                return null;

            if (Singleton<RouteManager1>.Instance.CheckAcked(_token))
                return true;

            return null;
        }
    }
}
