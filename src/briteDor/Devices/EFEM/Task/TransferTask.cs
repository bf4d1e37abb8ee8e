/*
 * Starts and tracks a wafer move by the robot between two modules. Execute parses the source, the
 * arm, a second hand value and the target, then applies load-port size and load-lock rules. It
 * runs two groups of policy checks around a wafer-presence check and finally asks RouteManager1 to
 * run "MoveWafer". Slots arrive 1-based and are passed on 0-based. Monitor follows that route task
 * and the robot's error state until the move ends.
 */
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices.EFEM.ABS;
using briteDor.FSM;
using briteDor.Modules;
using briteDor.tool;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Devices.EFEM.Task
{
    public class TransferTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string EFEM = "Robot";
            var module = GetEntity(EFEM);
            ModuleName armSource = ModuleName.System;
            int slotSource = 1;
            if (!ParseMoveTarget(args[0], out armSource, out slotSource))
            {
                result = PARAM_NG;
                return false;
            }
            Aitex.Sorter.Common.Hand arm;
            if (!ParseMoveArm(args[1], out arm))
            {
                result = PARAM_NG;
                return false;
            }

            Aitex.Sorter.Common.Hand wafType;
            // args[2] must also parse as a hand value, or the command is refused.
            if (!ParseMoveArm(args[2], out wafType))
            {
                result = PARAM_NG;
                return false;
            }

            ModuleName armTarget = ModuleName.System;
            int slotTarget = 1;
            if (!ParseMoveTarget(args[3], out armTarget, out slotTarget))
            {
                result = PARAM_NG;
                return false;
            }

            // On a load port whose WaferSize is W75, slot 1 is refused as a target, and the block
            // below applies the same rule to the source. If GetDevice yields null, the ?.
            // comparison is false and the check passes.
            if (ModuleHelper.IsLoadPort(armTarget))
            {
                var port = DEVICE.GetDevice<OpenStageWithWaferSizeLoadPort>(armTarget.ToString());
                if (slotTarget == 1 && port?.WaferSize == WaferSize.W75)
                {
                    EV.PostWarningLog("EFEM", $"{armTarget} is 3', slot 1 is disabled");
                    result = PARAM_NG;
                    return false;
                }
            }

            if (ModuleHelper.IsLoadPort(armSource))
            {
                var lp = DEVICE.GetDevice<OpenStageWithWaferSizeLoadPort>(armSource.ToString());
                if (slotSource == 1 && lp?.WaferSize == WaferSize.W75)
                {
                    EV.PostWarningLog("EFEM", $"{armSource} is 3', slot 1 is disabled");
                    result = PARAM_NG;
                    return false;
                }
            }

            // A load lock is allowed as source or target only when System.IsLoadLockEnableZMotion
            // is set in config.
            if (ModuleHelper.IsLoadLock(armSource))
            {
                if (!SC.GetValue<bool>("System.IsLoadLockEnableZMotion"))
                {
                    EV.PostWarningLog("Server", $"not support LL z motion, can not TRANS {armSource}");
                    result = PARAM_NG;
                    return false;
                }
            }
            if (ModuleHelper.IsLoadLock(armTarget))
            {
                if (!SC.GetValue<bool>("System.IsLoadLockEnableZMotion"))
                {
                    EV.PostWarningLog("Server", $"not support LL z motion, can not TRANS {armTarget}");
                    result = PARAM_NG;
                    return false;
                }
            }

            // The first gate checks the robot's readiness, initialisation, origin, vacuum, EMS and
            // error policies, plus wafer-mapping completion for whichever ends are load ports. A
            // failing check leaves its reason in result, and the method falls through to return
            // false.
            if (Check<NoReadyPolicy>(EFEM, out result) && Check<NoInitCompletedPolicy>(EFEM, out result) &&
                Check<NoOriginCompletedPolicy>(EFEM, out result) && Check<VacPolicy>(EFEM, out result) &&
                Check<EMSPolicy>(EFEM, out result) && Check<ErrorPolicy>(EFEM, out result) &&
                (!ModuleHelper.IsLoadPort(armSource) || Check<NoWaferMappingCompletedPolicy>(armSource.ToString(), out result)) &&
                (!ModuleHelper.IsLoadPort(armTarget) || Check<NoWaferMappingCompletedPolicy>(armTarget.ToString(), out result))
                )
            {
                // Wafer-presence checks are skipped for load locks. Otherwise the target slot must
                // be empty ("WAFER") and the source slot occupied ("NONWAF"), both looked up
                // 0-based, so slot 3 is checked as index 2.
                if (!ModuleHelper.IsLoadLock(armTarget)) {
                    if (!Singleton<MECF.Framework.Common.SubstrateTrackings.WaferManager>.Instance.CheckNoWafer(armTarget, slotTarget - 1))
                    {
                        result = "WAFER";
                        return false;
                    }
                }
                

                if (!ModuleHelper.IsLoadLock(armSource)) {
                    if (!Singleton<MECF.Framework.Common.SubstrateTrackings.WaferManager>.Instance.CheckHasWafer(armSource, slotSource - 1))
                    {
                        result = "NONWAF";
                        return false;
                    }
                }
                

                // The second gate checks busy, hold, remove, maintenance, link and power-down on
                // the robot, then mapping, pod and close policies on both modules whatever their
                // type.
                if (Check<BusyPolicy>(EFEM, out result) && Check<HoldPolicy>(EFEM, out result) &&
                    Check<RemovePolicy>(EFEM, out result) && Check<MaintenancePolicy>(EFEM, out result) &&
                    Check<LinkPolicy>(EFEM, out result) && Check<PowerDownPolicy>(EFEM, out result) &&
                    Check<NoWaferMappingCompletedPolicy>(armSource.ToString(), out result) &&
                    Check<NoWaferMappingCompletedPolicy>(armTarget.ToString(), out result) &&
                    Check<NoPodPolicy>(armSource.ToString(), out result) &&
                    Check<NoPodPolicy>(armTarget.ToString(), out result) &&
                    Check<ClosePolicy>(armSource.ToString(), out result) &&
                    Check<ClosePolicy>(armTarget.ToString(), out result)
                    )
                {
                    // The move is handed to RouteManager1 under the task name "MoveWafer", which
                    // Monitor polls by the same name; both slots are converted to 0-based here.
                    Singleton<RouteManager1>.Instance.InvokeMoveWafer("MoveWafer", new object[] { MoveType.Move, MoveOption.none, arm, armSource, slotSource - 1, armTarget, slotTarget - 1 });
                   
                    return true;
                }
            }
            // Reached when any check in either gate fails, with result holding that check's
            // reason.
            return false;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            var robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            // A failed MoveWafer task is checked before the robot's error state, so it reports
            // "MoveFailed" rather than a CheckError result.
            if (Singleton<RouteManager1>.Instance.GetTaskState("MoveWafer") == RState.Failed)
            {
                result = "MoveFailed";
                return false;
            }

            if (robot.IsError)
            {
                // Robot errors use the same three checkList flag sets as the other Monitor methods
                // here, assigned just before CheckError.
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT |
                        ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF |
                        ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG |
                        ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY |
                        ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST |
                        ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER |
                        ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;
                return CheckError("Robot", out result);
            }
            // The move counts as done only when RouteManager1.Running is true, IsRunning is false
            // and MoveWafer is not Running. Any other combination returns null and stays pending
            // until TaskT's timer expires.
            return !Singleton<RouteManager1>.Instance.Running || Singleton<RouteManager1>.Instance.IsRunning || Singleton<RouteManager1>.Instance.GetTaskState("MoveWafer") == RState.Running ? (bool?)null : true;
        }
    }
}
