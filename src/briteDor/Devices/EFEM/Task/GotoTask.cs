/*
 * Moves the robot arm to a pick or place staging position in front of a target module and slot,
 * then polls the robot until it settles. Execute parses the target and the arm and records whether
 * that arm holds a wafer. It runs the policy checks in order, refuses load ports that cannot take
 * a transfer, and issues GoTo only when EnableGotoReady allows. Monitor chooses which error
 * categories to report before calling CheckError. It returns true once the robot is ready and null
 * while it is still moving.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Aitex.Core.RT.Device;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.IOCore;
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    /// <summary>
    /// no clamp check
    /// no arm check
    /// </summary>
    public class GotoTask : CheckImp, ITask
    {
        /// <summary>
        /// True when the configuration item is absent or set to true, so a missing entry still
        /// allows the move. Only an explicit false makes Execute report success without moving the
        /// robot.
        /// </summary>
        public bool EnableGotoReady
        {
            get
            {
                return !Aitex.Core.RT.SCCore.SC.ContainsItem("Robot.Robot.EnableGotoReady")
                    || Aitex.Core.RT.SCCore.SC.GetValue<bool>("Robot.Robot.EnableGotoReady");
            }
        }

        public bool Execute(out string result, params string[] args)
        {
            string unit = "Robot";
            //check unit instance
            GetEntity(unit);

            //parameter
            ModuleName name = ModuleName.System;
            // The slot comes from the command as one-based; GoTo receives slot - 1, so slot 1
            // becomes index 0.
            int slot = 1;
            if (!ParseMoveTarget(args.Length > 0 ? args[0] : string.Empty, out name, out slot))
            {
                result = PARAM_NG;
                return false;
            }
            Hand arm = Hand.Blade2;
            if (!ParseMoveArm(args.Length > 1 ? args[1] : string.Empty, out arm))
            {
                result = PARAM_NG;
                return false;
            }

            // Blade2 checks wafer slot 1 on AT1 and any other hand checks slot 0. An empty arm
            // later gets GOTO_PICK and a loaded arm gets GOTO_PLACE.
            bool noWaferOnArm = (!Singleton<WaferManager>.Instance.CheckHasWafer(MODULE.AT1, arm == Hand.Blade2 ? 1 : 0));

            // The chain short-circuits: the first failing policy writes its code into result, and
            // the policies after it are not evaluated.
            if (!Check<NoReadyPolicy>(unit, out result)
                || !Check<NoInitCompletedPolicy>(unit, out result)
                || !Check<NoOriginCompletedPolicy>(unit, out result)
                || !Check<VacPolicy>(unit, out result)
                || !Check<EMSPolicy>(unit, out result)
                || !Check<ErrorPolicy>(unit, out result)
                || !Check<BusyPolicy>(unit, out result)
                || !Check<HoldPolicy>(unit, out result)
                || !Check<RemovePolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<LinkPolicy>(unit, out result)
                || !Check<PowerDownPolicy>(unit, out result)) return false;

            RobotBaseDevice robotInstance = DEVICE.GetDevice<RobotBaseDevice>(unit);
            string des;
            // A load-port target must allow wafer transfer. Otherwise the device's reason is
            // logged as a warning and NOPOS is returned before any motion is commanded.
            if (ModuleHelper.IsLoadPort(name) && !DEVICE.GetDevice<LoadPortBaseDevice>(name.ToString()).IsEnableTransferWafer(out des))
            {
                briteDor.tool.EV.PostWarningLog("EFEM", "Can not goto, " + des);
                result = "NOPOS";
                return false;
            }
            // With the setting off, Execute returns true without commanding motion, and Monitor
            // completes as soon as the robot reports ready.
            if (!EnableGotoReady)
                return true;

            //start
            if (noWaferOnArm)
                robotInstance.GoTo(arm, name, slot - 1, RobotPostionEnum.GOTO_PICK);
            else
                robotInstance.GoTo(arm, name, slot - 1, RobotPostionEnum.GOTO_PLACE);

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            RobotBaseDevice robotInstance = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            if (robotInstance.IsError)
            {
                // These inherited check-list fields are read by CheckError. They are set just
                // before the call, so the robot's error is matched against every category listed
                // here.
                checkList1 = (ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF);
                checkList2 = (ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL);
                checkList3 = (ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL);
                return CheckError("Robot", out result);
            }
            else if (robotInstance.IsReady())
                return true;
            else
                return null;
        }
    }
}
