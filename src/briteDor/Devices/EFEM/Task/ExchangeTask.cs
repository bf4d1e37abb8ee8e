/*
 * Swaps wafers between the robot and a station. Execute reads the station and slot from the first
 * argument and two arm tokens from the second and third, checks the robot's policies and calls
 * Swap. Monitor waits for the robot to become ready or to report an error. Argument parsing comes
 * from CheckImp, so the configured load port count and the single-arm setting limit which commands
 * are accepted.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Aitex.Core.Common;
using Aitex.Sorter.Common;

namespace briteDor.Devices.EFEM.Task
{
    public class ExchangeTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string robot = "Robot";
            IServerModule unit = GetEntity(robot);
            ModuleName target = ModuleName.System;
            int slot;
            // A station token that ParseMoveTarget cannot read, or one whose slot is not a number,
            // is rejected as PARAM_NG.
            if (!ParseMoveTarget(args[0], out target, out slot))
            {
                result = PARAM_NG;
                return false;
            }
            Hand src;
            // Both arm tokens must be valid for this robot; on a single-arm robot each one must be
            // ARM2.
            if (!ParseMoveArm(args[1], out src))
            {
                result = PARAM_NG;
                return false;
            }
            Hand snk;
            if (!ParseMoveArm(args[2], out snk))
            {
                result = PARAM_NG;
                return false;
            }
            // 以下Policy该动作发出后不能再有状态变化
            if (!(Check<NoReadyPolicy>(robot, out result)
                && Check<NoInitCompletedPolicy>(robot, out result)
                && Check<NoOriginCompletedPolicy>(robot, out result)
                && Check<VacPolicy>(robot, out result)
                && Check<EMSPolicy>(robot, out result)
                && Check<ErrorPolicy>(robot, out result)
                && Check<BusyPolicy>(robot, out result)
                && Check<HoldPolicy>(robot, out result)
                && Check<RemovePolicy>(robot, out result)
                && Check<MaintenancePolicy>(robot, out result)
                && Check<LinkPolicy>(robot, out result))
                || !Check<PowerDownPolicy>(robot, out result))
                return false;
            // Reached only when all eleven chained policies and PowerDownPolicy pass; any failure
            // returns with that policy's reason in result.
            RobotBaseDevice device = DEVICE.GetDevice<RobotBaseDevice>(robot);
            // Command slots start at 1, so subtracting one passes slot 1 as 0 and slot 5 as 4.
            return device.Swap(src, target.ToString(), slot - 1);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            RobotBaseDevice robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            // A robot error selects every flag in all three lists before CheckError runs.
            if (robot.IsError)
            {
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;
                return CheckError("Robot", out result);
            }
            else if (!robot.IsReady())
            {
                // The robot counts as still working until IsReady returns true.
                return null;
            }
            return true;
        }
    }
}
