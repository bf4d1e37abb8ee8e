/*
 * Handles a set-output command that drives either a signal tower light or buzzer, or a load-port
 * indicator. Execute needs three arguments: the unit, the output name and a state word (ON, OFF,
 * or BLINK with an optional period). It checks only the NoReady policy and refuses anything else
 * with PARAM_NG. The tower and port branches each parse the state into their own enum type and
 * then switch on the output name. Monitor finishes at once for towers; for ports it waits while
 * the port is busy or reports its error through CheckError.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using Aitex.Sorter.Common;
using briteDor.Devices.EFEM.ABS;
using briteDor.tool;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using System;

namespace briteDor.Devices.EFEM.Task
{
    public class SigoutTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            if (unit == null)
            {
                result = PARAM_NG;
                return false;
            }
            if (!CheckIsPort(unit) && !CheckIsTower(unit))
            {
                result = PARAM_NG;
                return false;
            }
            // args[1] (the output name) and args[2] (the state word) are read without further
            // checks below, so fewer than three arguments is refused here.
            if (args.Length < 3)
            {
                result = PARAM_NG;
                return false;
            }

            if (!Check<NoReadyPolicy>(unit, out result))
                return false;

            if (CheckIsTower(unit))
            {
                var tower = DEVICE.GetDevice<IoSignalTower>(unit);
                // 500 is the period handed to SetLight for ON and OFF; only a BLINK state replaces
                // it.
                int flickTimeMs = 500;
                LightState state = LightState.ON;
                if (args[2].Equals("ON"))
                    state = LightState.ON;
                else if (args[2].Equals("OFF"))
                    state = LightState.OFF;
                else if (args[2].StartsWith("BLINK"))
                {
                    state = LightState.BLINK;
                    // The text after "BLINK" is a period multiplied by 100 below. "BLINK" alone
                    // defaults to 2 and so gives 200, "BLINK5" gives 500, and "BLINKX" fails the
                    // parse and is refused.
                    var periodText = args[2].Substring(5);
                    if (string.IsNullOrWhiteSpace(periodText))
                        periodText = "2";
                    if (string.IsNullOrEmpty(periodText) || !int.TryParse(periodText, out flickTimeMs))
                    {
                        result = PARAM_NG;
                        return false;
                    }
                    // Only 1 to 200 is allowed, so the longest period is 200 × 100 = 20000;
                    // "BLINK0" and "BLINK201" are rejected.
                    if (flickTimeMs < 1 || flickTimeMs > 200)
                    {
                        result = PARAM_NG;
                        return false;
                    }
                    flickTimeMs *= 100;
                }
                else
                {
                    result = PARAM_NG;
                    return false;
                }

                switch (args[1])
                {
                    case "RED":
                        tower.SetLight(LightType.RED, state, flickTimeMs);
                        break;
                    case "YELLOW":
                        tower.SetLight(LightType.YELLOW, state, flickTimeMs);
                        break;
                    case "GREEN":
                        tower.SetLight(LightType.GREEN, state, flickTimeMs);
                        break;
                    case "BLUE":
                        tower.SetLight(LightType.BLUE, state, flickTimeMs);
                        break;
                    // WHITE is accepted and returns success without calling SetLight.
                    case "WHITE":
                        break;
                    case "BUZZER1":
                        // The buzzers accept only ON or OFF; a BLINK state is refused for both of
                        // them.
                        if (state != LightState.OFF && state != LightState.ON)
                        {
                            result = PARAM_NG;
                            return false;
                        }
                        // BUZZER1 always gets 500 as its period, whatever state was given.
                        tower.SetLight(LightType.BUZZER1, state, 500);
                        break;
                    case "BUZZER2":
                        if (state != LightState.OFF && state != LightState.ON)
                        {
                            result = PARAM_NG;
                            return false;
                        }
                        // BUZZER2 is driven as BLINK when ON is requested, with flickTimeMs still
                        // at its default of 500.
                        if (state == LightState.ON)
                            state = LightState.BLINK;
                        tower.SetLight(LightType.BUZZER2, state, flickTimeMs);
                        break;
                    default:
                        result = PARAM_NG;
                        return false;
                }
            }

            if (CheckIsPort(unit))
            {
                var port = DEVICE.GetDevice<LoadPortBaseDevice>(unit);
                // Port indicators take only On, Off or Blink; any text after "BLINK" is ignored
                // here, unlike in the tower branch.
                IndicatorState state = IndicatorState.On;
                if (args[2].Equals("ON"))
                    state = IndicatorState.On;
                else if (args[2].Equals("OFF"))
                    state = IndicatorState.Off;
                else if (args[2].StartsWith("BLINK"))
                    state = IndicatorState.Blink;
                else
                {
                    result = PARAM_NG;
                    return false;
                }

                switch (args[1])
                {
                    case "LOAD":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.Load, state);
                        break;
                    case "UNLOAD":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.UnLoad, state);
                        break;
                    case "PRESENCE":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.Prsence, state);
                        break;
                    case "PLACEMENT":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.Placement, state);
                        break;
                    case "ALARM":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.Alarm, state);
                        break;
                    // MANUAL is accepted without setting any indicator.
                    case "MANUAL":
                        break;
                    case "STATUS1":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.STATUS1, state);
                        break;
                    case "STATUS2":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.STATUS2, state);
                        break;
                    case "ACCESS":
                        port.SetIndicator(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.IndicatorType.Access, state);
                        break;
                    default:
                        // An unknown port indicator name is logged as a warning before the command
                        // is refused, whereas an unknown tower output is refused without logging.
                        EV.PostWarningLog("Server", "Not supported indicator " + args[1]);
                        result = PARAM_NG;
                        return false;
                }
            }

            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = Args2Unit(0 < args.Length ? args[0] : string.Empty);
            // Tower outputs report done on the first poll with an empty result.
            if (CheckIsTower(unit))
                return true;

            var port = DEVICE.GetDevice<LoadPortBaseDevice>(unit);
            // A port in error is reported through CheckError. The three inherited checkList fields
            // are assigned just before that call, with the same flag sets used by the other
            // Monitor methods in these files.
            if (port.IsError)
            {
                checkList1 = ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT |
                        ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM |
                        ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF;
                checkList2 = ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF |
                        ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG |
                        ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG |
                        ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL;
                checkList3 = ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST |
                        ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE |
                        ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL;
                return CheckError(unit, out result);
            }
            // null keeps the command pending while the port is busy; TaskT turns a null that lasts
            // past its timer into a TIMEOUT failure.
            return port.IsBusy ? (bool?)null : true;
        }
    }
}
