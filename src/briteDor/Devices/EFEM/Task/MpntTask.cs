/*
 * Validates and starts a robot transfer to or from a load lock, then reports its progress when
 * polled. Execute reads three arguments: the target module and slot, one of six transfer codes,
 * and the arm. It runs a fixed series of policy checks on the robot and the target, and for GB and
 * PB it also checks what the robot arms hold. It then starts an "MPNTPick" or "MPNTPlace" route
 * through RouteManager1 and keeps the returned token in _token. Monitor must be called after
 * Execute, because it reads that same token and the robot device to report done (true), still
 * running (null) or an error result.
 */
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices.EFEM.ABS;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.Modules.EFEMs.Tasks;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System.Threading.Tasks;

namespace briteDor.Devices.EFEM.Task
{
    public class MpntTask : CheckImp, ITask
    {
        /// <summary>
        /// Maps the second argument to a transfer code by exact, case-sensitive match. Only G1, GB,
        /// G4, P1, PB and P4 are accepted; any other text, null included, leaves taskEnum at
        /// ParamNg and returns false.
        /// </summary>
        bool ParseTaskEnum(string args, out MpntTaskEnum taskEnum)
        {
            taskEnum = MpntTaskEnum.ParamNg;
            switch (args)
            {
                case "G1":
                    taskEnum = MpntTaskEnum.G1;
                    break;
                case "GB":
                    taskEnum = MpntTaskEnum.GB;
                    break;
                case "G4":
                    taskEnum = MpntTaskEnum.G4;
                    break;
                case "P1":
                    taskEnum = MpntTaskEnum.P1;
                    break;
                case "PB":
                    taskEnum = MpntTaskEnum.PB;
                    break;
                case "P4":
                    taskEnum = MpntTaskEnum.P4;
                    break;
                default:
                    return false;
            }

            return true;
        }


        /// <summary>
        /// The three G codes are the pick variants. Every other code that can get past
        /// ParseTaskEnum (P1, PB, P4) is treated by Execute as a place.
        /// </summary>
        bool IsGetCommand(MpntTaskEnum taskEnum)
        {
            if (taskEnum == MpntTaskEnum.G1 || taskEnum == MpntTaskEnum.GB || taskEnum == MpntTaskEnum.G4)
                return true;
            return false;
        }

        /// <summary>
        /// Returns false with result holding the reason for refusal, or true once the route has
        /// been started. args must hold at least three entries, because args[0] to args[2] are
        /// indexed without a length check.
        /// </summary>
        public bool Execute(out string result, params string[] args)
        {

            string unit = EfemUnitName.Robot;
            GetEntity(unit);//提前获取KAWASAKIServerModule对象;

            ModuleName moduleName = default(ModuleName);
            MpntTaskEnum taskEnum = MpntTaskEnum.ParamNg;
            int slotId = 1;

            //参数1
            if (!ParseMoveTarget(args[0], out moduleName, out slotId))
            {
                // A target that ParseMoveTarget rejects yields PARAM_NG; on success it fills both
                // moduleName and the slot number used further down.
                result = PARAM_NG;
                return false;
            }
            //参数2
            if (!ParseTaskEnum(args[1], out taskEnum))
            {
                result = PARAM_NG;
                return false;
            }

            //参数3 Arm
            Hand arm = Hand.Hand2;

            // args[2] selects the arm: Hand1WithWafer addresses robot slot 0, Hand2 addresses slot
            // 1, and any other parsed value is handled as both arms by the switches below.
            if (!ParseMoveArm(args[2], out arm))
            {
                result = PARAM_NG;
                return false;
            }

            // Only load locks are accepted as targets, so any other module is rejected with
            // PARAM_NG before any device state is checked.
            if (!ModuleHelper.IsLoadLock(moduleName))
            {
                result = PARAM_NG;
                return false;
            }

            // Each Check overwrites result, so on failure result holds the reason from the check
            // that stopped the chain. ErrorPolicy is evaluated only after the first five checks
            // have passed.
            if (!(Check<NoReadyPolicy>(unit, out result) && Check<NoInitCompletedPolicy>(unit, out result) &&
                Check<NoOriginCompletedPolicy>(unit, out result) &&
                Check<VacPolicy>(unit, out  result) && Check<EMSPolicy>(unit, out  result)) || !Check<ErrorPolicy>(unit, out  result))
            {
                return false;
            }


            // Busy is tested on its own so that a busy robot is logged as a warning before the
            // command is refused.
            if (!Check<BusyPolicy>(unit, out result))
            {
                LogObject.Warning("MPNTTask ", unit + " Busy");
                return false;
            }


            // The last three checks use the target module's name rather than the robot's, so
            // mapping, pod and close state come from the load lock's own policies.
            if (!(Check<HoldPolicy>(unit, out result) && Check<RemovePolicy>(unit, out result) &&
                Check<MaintenancePolicy>(unit, out result) && Check<LinkPolicy>(unit, out result) &&
                Check<NoWaferMappingCompletedPolicy>(moduleName.ToString(), out result) && Check<NoPodPolicy>(moduleName.ToString(), out result)) ||
                !Check<ClosePolicy>(moduleName.ToString(), out result))
            {
                return false;
            }


            if (!ModuleHelper.IsLoadLock(moduleName))
            {
                if (!WaferManager.Instance.CheckNoWafer(moduleName, slotId - 1))
                {
                    result = "WAFER";
                    return false;
                }
            }


            if (!Check<PowerDownPolicy>(unit, out result))
            return false;
 
             // Only one route is started at a time: if RouteManager1 is not idle, the command is
             // refused with BUSY and nothing is invoked.
             if (!RouteManager1.Instance.IsIdle)
             {
                  LogObject.Warning("MpntTask", "MpntTask RouteManager is Busy");
                  result = "BUSY";
                  return false;
             }
            if (IsGetCommand(taskEnum))
            {
                // For GB, the chosen arm or arms must be empty before picking. G1 and G4 skip this
                // arm check and go straight to the route.
                if (taskEnum == MpntTaskEnum.GB)
                {
                    switch (arm)
                    {
                        case Hand.Hand1WithWafer:
                            if (!WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0))
                            {
                                result = "WAFER";
                                return false;
                            }
                            break;
                        case Hand.Hand2:
                            if (!WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1))
                            {
                                result = "WAFER";
                                return false;
                            }
                            break;
                        default: //BOTH
                            if (!WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0))
                            {
                                result = "WAFER";
                                return false;
                            }
                            if (!WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1))
                            {
                                result = "WAFER";
                                return false;
                            }
                            break;
                    }

                }
                // The parsed slot is shifted to a zero-based index, so target slot 1 is sent as 0.
                // The returned token is kept in _token for Monitor.
                _token = RouteManager1.Instance.Invoke("MPNTPick", new object[4] { moduleName.ToString(), slotId - 1, arm, taskEnum });
                return true;
            }
            // Reached for P1, PB and P4. Only PB requires the chosen arm or arms to already carry
            // a wafer, otherwise the reply is NONWAF.
            if (taskEnum == MpntTaskEnum.PB)
            {
                switch (arm)
                {
                    case Hand.Hand1WithWafer:
                        if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
                        {
                            result = "NONWAF";
                            return false;
                        }
                        break;
                    case Hand.Hand2:
                        if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
                        {
                            result = "NONWAF";
                            return false;
                        }
                        break;
                    default: //BOTH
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


            }


                // The place route receives the same argument layout as MPNTPick: module name,
                // zero-based slot, arm and task code.
                _token = RouteManager1.Instance.Invoke("MPNTPlace", new object[4] { moduleName.ToString(), slotId - 1, arm, taskEnum });
                return true;
            


        }

        /// <summary>
        /// Polled after Execute: returns null while the move runs, true when it has finished, and
        /// on a robot error returns whatever CheckError reports.
        /// </summary>
        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            RobotBaseDevice robot = DEVICE.GetDevice<RobotBaseDevice>(EfemUnitName.Robot);
            if (robot.IsError)
            {
                // These masks are written into the inherited checkList fields right before
                // CheckError is called, so every error kind listed here is in place for that call.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;
                return CheckError(EfemUnitName.Robot, out result);
            }
           
            // Completion needs four conditions: the route manager idle, the robot ready, the robot
            // not busy, and the token from Execute acknowledged. If any one is missing, the task
            // is still running.
            if(RouteManager1.Instance.IsIdle && robot.IsReady() && !robot.IsBusy && RouteManager1.Instance.CheckAcked(_token))
                return true;
            return null;
        }
    }
}
