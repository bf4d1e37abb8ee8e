/*
 * Initializes one unit or, when no argument is given, the whole system, and passes completion on
 * to the dependent modules. Execute resolves the unit and runs the init policy checks. It clears
 * Initialized on the target and, for System, on the robot, every load port and the aligner, then
 * calls Init. Monitor resolves the same unit. It sends errors through CheckError and returns null
 * while the unit is busy. On completion it sets the Initialized and OriginSearched flags, marks
 * EfemEntity modules initialized and sends status events.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Equipment;
using briteDor.Devices.EFEM.ABS;

namespace briteDor.Devices.EFEM.Task
{
    public class InitTask : CheckImp, ITask
    {
        public bool Execute(out string result, params string[] args)
        {
            // No argument means System. An argument that resolves to no module is rejected by the
            // null check below.
            string unit = (args.Length > 0) ? Args2Unit(args[0]) : "System";
            IServerModule instance = GetEntity(unit);
            if (instance == null)
            {
                result = PARAM_NG;
                return false;
            }

            if (!Check<InitNoReadyPolicy>(unit, out result)
                || !Check<InitBusyPolicy>(unit, out result)
                || !Check<HoldPolicy>(unit, out result)
                || !Check<RemovePolicy>(unit, out result)
                || !Check<MaintenancePolicy>(unit, out result)
                || !Check<LinkPolicy>(unit, out result)) return false;

            // A system init clears the flags of every module it covers, so none of them reports
            // initialized until Monitor sees the whole sequence finish.
            if (unit == "System")
            {
                GetEntity("Robot").Initialized = false;
                // Load ports are named from one-based indices, so a LoadPortQuantity of 2 clears
                // LP1 and LP2.
                for (int i = 0; i < LoadPortQuantity; i++)
                {
                    GetEntity(string.Format("LP{0}", i + 1)).Initialized = false;
                }
                if (AlignerInstalled)
                {
                    GetEntity("Aligner").Initialized = false;
                }
            }

            // The target's own flag is cleared as well, which is the only flag cleared when a
            // single unit is initialized.
            instance.Initialized = false;
            return instance.Init(out result);
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            string unit = Args2Unit(args.Length > 0 ? args[0] : string.Empty);
            // This mirrors Execute's default, but here an empty resolved name also falls back to
            // System.
            if (string.IsNullOrEmpty(unit)) unit = "System";
            IServerModule instance = GetEntity(unit);
            if (instance.Error)
            {
                checkList1 = (ErrorCheckList1.VAC | ErrorCheckList1.AIR | ErrorCheckList1.STALL | ErrorCheckList1.LIMIT | ErrorCheckList1.SENSOR | ErrorCheckList1.POSITION | ErrorCheckList1.EMS | ErrorCheckList1.COMM | ErrorCheckList1.COMM2 | ErrorCheckList1.VACON | ErrorCheckList1.VACOFF | ErrorCheckList1.CLAMPON | ErrorCheckList1.CLAMPOF);
                checkList2 = (ErrorCheckList2.RRTWAF | ErrorCheckList2.CRSWAF | ErrorCheckList2.THICKWAF | ErrorCheckList2.THINWAF | ErrorCheckList2.DBLWAF | ErrorCheckList2.BAOWAF | ErrorCheckList2.COMMAND | ErrorCheckList2.PODNG | ErrorCheckList2.PODMISMATCH | ErrorCheckList2.VAC_S | ErrorCheckList2.CLAMP_S | ErrorCheckList2.SAFTY | ErrorCheckList2.LOCKNG | ErrorCheckList2.UNLOCKNG | ErrorCheckList2.L_KEY_LK | ErrorCheckList2.L_KEY_UL);
                checkList3 = (ErrorCheckList3.MAP_S | ErrorCheckList3.MAP_S1 | ErrorCheckList3.MAP_S2 | ErrorCheckList3.WAFLOST | ErrorCheckList3.ALIGNNG | ErrorCheckList3.DRIVER | ErrorCheckList3.DRPOWERDOWN | ErrorCheckList3.HARDWARE | ErrorCheckList3.INTERNAL | ErrorCheckList3.E84_TIMEOUTx | ErrorCheckList3.E84_CS_VALID | ErrorCheckList3.READFAIL);
                return CheckError(unit, out result);
            }
            else if (instance.Busy)
            {
                return null;
            }
            else if (unit == "System")
            {
                // When a system init finishes, the robot, the system and each load port get both
                // Initialized and OriginSearched set.
                GetEntity("Robot").Initialized = true;
                GetEntity("System").Initialized = true;
                GetEntity("Robot").OriginSearched = true;
                GetEntity("System").OriginSearched = true;
                for (int i = 0; i < LoadPortQuantity; i++)
                {
                    GetEntity(string.Format("LP{0}", i + 1)).Initialized = true;
                    GetEntity(string.Format("LP{0}", i + 1)).OriginSearched = true;
                    // Each load port is also marked initialized in EfemEntity and gets its own
                    // status event.
                    Singleton<EfemEntity>.Instance.SetInitialize(ModuleHelper.Converter(string.Format("LP{0}", i + 1)), true);
                    Singleton<EfemEntity>.Instance.SendSigStatEvent(ModuleHelper.Converter(string.Format("LP{0}", i + 1)));
                }
                // AlignerInstalled and CoolingBufferInstalled each set the same eight flags, so if
                // both are true the same work runs twice with the same result.
                if (AlignerInstalled)
                {
                    GetEntity("Aligner1").Initialized = true;
                    GetEntity("Aligner1").OriginSearched = true;
                    GetEntity("Aligner2").Initialized = true;
                    GetEntity("Aligner2").OriginSearched = true;
                    GetEntity("CoolingBuffer1").Initialized = true;
                    GetEntity("CoolingBuffer1").OriginSearched = true;
                    GetEntity("CoolingBuffer2").Initialized = true;
                    GetEntity("CoolingBuffer2").OriginSearched = true;
                }
                if (CoolingBufferInstalled)
                {
                    GetEntity("Aligner1").Initialized = true;
                    GetEntity("Aligner1").OriginSearched = true;
                    GetEntity("Aligner2").Initialized = true;
                    GetEntity("Aligner2").OriginSearched = true;
                    GetEntity("CoolingBuffer1").Initialized = true;
                    GetEntity("CoolingBuffer1").OriginSearched = true;
                    GetEntity("CoolingBuffer2").Initialized = true;
                    GetEntity("CoolingBuffer2").OriginSearched = true;
                }
                // EfemEntity keeps its own initialized state for each MODULE value, separate from
                // the entity flags above. These eight values are set whichever options are
                // installed.
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.ALL, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.ROBOT, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.ATM, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.AT1, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.CP1, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.CP2, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.LL1, true);
                Singleton<EfemEntity>.Instance.SetInitialize(MODULE.LL2, true);
                Singleton<EfemEntity>.Instance.SendSigStatEvent(ModuleHelper.Converter(unit));
                // GetValueOrDefault treats a missing device-define value as false, so the extra
                // LIA status event is sent only when the setting is true.
                if (Singleton<DeviceDefineManager>.Instance.GetValue<bool>("LLDoorControlByStation").GetValueOrDefault())
                    Singleton<EfemEntity>.Instance.SendSigStatEvent(MODULE.LIA);
                return true;
            }
            else
            {
                instance.Initialized = true;
                // Finishing a single unit sets only Initialized, not OriginSearched. A status
                // event is sent only when the unit is a load port.
                if (ModuleHelper.IsLoadPort(ModuleHelper.Converter(unit))) Singleton<EfemEntity>.Instance.SendSigStatEvent(ModuleHelper.Converter(unit));
                return true;
            }
        }
    }
}
