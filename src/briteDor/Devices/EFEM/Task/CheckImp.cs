/*
 * Base class for EFEM command tasks. It turns command argument tokens into unit names, module and
 * slot pairs, or robot hands, and it runs named safety policies against a unit. Subclasses call
 * Args2Unit, or ParseMoveTarget and ParseMoveArm, to read their arguments, then GetEntity to find
 * the server module, then Check<T> for each precondition before sending a hardware command.
 * Installed hardware counts and options are read once per instance and decide which tokens are
 * accepted. The three error-check flag fields are set by a subclass's monitor just before it calls
 * CheckError, and they keep their values between calls.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using briteDor.Devices.EFEM.ABS;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Aitex.Core.Common;
using Aitex.Sorter.Common;
using Aitex.Core.RT.SCCore;
using System;

namespace briteDor.Devices.EFEM.Task
{
    public class CheckImp
    {
        /// <summary>
        /// Result text returned when a command argument cannot be resolved to a usable unit,
        /// module, slot or hand.
        /// </summary>
        public const string PARAM_NG = "PARAM_NG";

        protected int _token;

        public bool HasInfoMessage { get; set; }

        /// <summary>
        /// Flag sets naming the error conditions CheckError should test; they start empty and a
        /// subclass assigns them right before calling CheckError.
        /// </summary>
        protected ErrorCheckList1 checkList1 = 0;
        protected ErrorCheckList2 checkList2 = 0;
        protected ErrorCheckList3 checkList3 = 0;

        /// <summary>
        /// Hardware configuration read once when the instance is built; a missing definition reads
        /// as 0 or false, which turns off every port, load lock or option that depends on it.
        /// </summary>
        protected int LoadPortQuantity = DeviceDefineManager.Instance.GetValue<int>("LoadPortQuantity").GetValueOrDefault();
        protected int LoadLockQuantity = DeviceDefineManager.Instance.GetValue<int>("LoadLockQuantity").GetValueOrDefault();
        protected bool AlignerInstalled = DeviceDefineManager.Instance.GetValue<bool>("AlignerInstalled").GetValueOrDefault();
        protected bool CoolingBufferInstalled = DeviceDefineManager.Instance.GetValue<bool>("CoolingBufferInstalled").GetValueOrDefault();
        protected bool RobotIsSingleArm = DeviceDefineManager.Instance.GetValue<bool>("RobotIsSingleArm").GetValueOrDefault();
        protected bool MultiWaferSize = DeviceDefineManager.Instance.GetValue<bool>("MultiWaferSize").GetValueOrDefault();

        public CheckImp()
        {
            HasInfoMessage = true;
        }

        /// <summary>
        /// Runs the policy for each of the VAC, AIR and EMS flags set in checkList1, in that order,
        /// and returns false with the reason from the first policy that fails. When every selected
        /// policy passes, or none is selected, it still returns false, with reason "UNDEFINITION".
        /// </summary>
        public bool CheckError(string device, out string reason)
        {
            if (checkList1.HasFlag(ErrorCheckList1.VAC)) {
                if (!Check<VacPolicy>(device, out reason)) {
                    return false;
                }
            }
            if (checkList1.HasFlag(ErrorCheckList1.AIR)) {
                if (!Check<AirPolicy>(device, out reason)) {
                    return false;
                }
            }
            if (checkList1.HasFlag(ErrorCheckList1.EMS)) {
                if (!Check<EMSPolicy>(device, out reason)) {
                    return false;
                }
            }

            reason = "UNDEFINITION";
            return false;
        }

        /// <summary>
        /// Runs the shared singleton instance of policy T against the named unit; the class and
        /// new() constraints are what Singleton&lt;T&gt; needs to create it. The reason is
        /// overwritten by each call, so a chain of checks leaves the reason of the last one
        /// evaluated.
        /// </summary>
        public bool Check<T>(string device, out string reason) where T : class, IPolicy, new()
        {
            reason = string.Empty;
            return Singleton<T>.Instance.Check(device, out reason);
        }

        /// <summary>
        /// Maps a command argument to a unit name. Load port tokens must match exactly, and they
        /// count only when that port is within the configured quantity: with LoadPortQuantity 2,
        /// the P3 token gives an empty string. An unmatched token also gives an empty string, and
        /// so does an ALIGN token when neither an aligner nor a cooling buffer is installed.
        /// </summary>
        protected string Args2Unit(string args)
        {
            string target = string.Empty;
            if (string.IsNullOrEmpty(args) || args.StartsWith(MsgHelper.ALL) || args.StartsWith(MsgHelper.SYSTEM))
                target = "System";
            else if (args.StartsWith(MsgHelper.ROB))
                target = "Robot";
            else if (args.StartsWith(MsgHelper.ALIGN)) {
                // An installed aligner takes every ALIGN token; only when there is none does the
                // suffix pick a cooling buffer or a numbered aligner.
                if (AlignerInstalled)
                    target = "Aligner";
                else if (CoolingBufferInstalled) {
                    if (args.EndsWith(MsgHelper.ALIGN1) || args.EndsWith(MsgHelper.ALIGN))
                        target = "CoolingBuffer1";
                    else if (args.EndsWith(MsgHelper.ALIGN2))
                        target = "CoolingBuffer2";
                    else if (args.EndsWith(MsgHelper.ALIGN3))
                        target = "Aligner1";
                    else if (args.EndsWith(MsgHelper.ALIGN4))
                        target = "Aligner2";
                }
            }
            else if (args.Equals(MsgHelper.P1) && this.LoadPortQuantity > 0)
                target = "LP1";
            else if (args.Equals(MsgHelper.P2) && this.LoadPortQuantity > 1)
                target = "LP2";
            else if (args.Equals(MsgHelper.P3) && this.LoadPortQuantity > 2)
                target = "LP3";
            else if (args.Equals(MsgHelper.P4) && this.LoadPortQuantity > 3)
                target = "LP4";
            else if (args.Equals(MsgHelper.P5) && this.LoadPortQuantity > 4)
                target = "LP5";
            else if (args.Equals(MsgHelper.P6) && this.LoadPortQuantity > 5)
                target = "LP6";
            else if (args.Equals(MsgHelper.P7) && this.LoadPortQuantity > 6)
                target = "LP7";
            else if (args.Equals(MsgHelper.P8) && this.LoadPortQuantity > 7)
                target = "LP8";
            else if (args.Equals(MsgHelper.P9) && this.LoadPortQuantity > 8)
                target = "LP9";
            else if (args.Equals(MsgHelper.P10) && this.LoadPortQuantity > 9)
                target = "LP10";
            else if ((args.Equals(MsgHelper.LLA) || args.StartsWith(MsgHelper.LLLA)) && this.LoadLockQuantity > 0)
                target = "LoadLockA";
            else if ((args.Equals(MsgHelper.LLB) || args.StartsWith(MsgHelper.LLLB)) && this.LoadLockQuantity > 1)
                target = "LoadLockB";
            else if (args.Equals(MsgHelper.LLC) && this.LoadLockQuantity > 2)
                target = "LoadLockC";
            else if (args.Equals(MsgHelper.LLD) && this.LoadLockQuantity > 3)
                target = "LoadLockD";
            else if (args.Equals(MsgHelper.STOWER))
                target = "SignalTower";
            return target;
        }

        /// <summary>
        /// Parses a move argument into a module and a one-based slot, taken from the digits left
        /// after the module token is removed. For example, a port token followed by 12 gives that
        /// port and slot 12. Only load ports 1 to 4, the front open buffer and load locks A and B
        /// carry a slot. Unlike Args2Unit, this method does not check the buffer and load lock
        /// branches against configured quantities.
        /// </summary>
        protected bool ParseMoveTarget(string args, out ModuleName target, out int slot)
        {
            // These defaults stand when an ALIGN token matches no installed hardware; the method
            // still returns true, with target System and slot 1.
            target = ModuleName.System;
            slot= 1;
            if (args.StartsWith(MsgHelper.ALIGN)) {
                if (AlignerInstalled) {
                    target = ModuleName.Aligner;
                    slot = 1;
                }
                else if (CoolingBufferInstalled) {
                    if (args.EndsWith(MsgHelper.ALIGN1) || args.EndsWith(MsgHelper.ALIGN)) {
                        target = ModuleName.CoolingBuffer1;
                        slot = 1;
                    }
                    else if (args.EndsWith(MsgHelper.ALIGN2)) {
                        target = ModuleName.CoolingBuffer2;
                        slot = 1;
                    }
                    else if (args.EndsWith(MsgHelper.ALIGN3)) {
                        target = ModuleName.Aligner1;
                        slot = 1;
                    }
                    else if (args.EndsWith(MsgHelper.ALIGN4)) {
                        target = ModuleName.Aligner2;
                        slot = 1;
                    }
                }
                return true;
            }
            // If the remainder is not a number, TryParse leaves slot at 0 and control goes on to
            // the buffer and load lock checks instead of returning.
            if (args.StartsWith(MsgHelper.P1) && this.LoadPortQuantity > 0) {
                target = ModuleName.LP1;
                if (int.TryParse(args.Replace(MsgHelper.P1, ""), out slot))
                    return true;
            }
            else if (args.StartsWith(MsgHelper.P2) && this.LoadPortQuantity > 1) {
                target = ModuleName.LP2;
                if (int.TryParse(args.Replace(MsgHelper.P2, ""), out slot))
                    return true;
            }
            else if (args.StartsWith(MsgHelper.P3) && this.LoadPortQuantity > 2) {
                target = ModuleName.LP3;
                if (int.TryParse(args.Replace(MsgHelper.P3, ""), out slot))
                    return true;
            }
            else if (args.StartsWith(MsgHelper.P4) && this.LoadPortQuantity > 3) {
                target = ModuleName.LP4;
                if (int.TryParse(args.Replace(MsgHelper.P4, ""), out slot))
                    return true;
            }
            if (args.StartsWith(MsgHelper.BUFFER)) {
                target = ModuleName.FrontOpenBuffer;
                if (int.TryParse(args.Replace(MsgHelper.BUFFER, ""), out slot))
                    return true;
            }
            else if (args.StartsWith(MsgHelper.LLLA) || args.StartsWith(MsgHelper.LLA)) {
                target = ModuleName.LL1;
                string slotText = args.Replace(MsgHelper.LLLA, "").Replace(MsgHelper.LLA, "");
                if (string.IsNullOrEmpty(slotText)) {
                    // 不指定slot默认为1
                    slot = 1;
                    return true;
                }
                if (int.TryParse(slotText, out slot))
                    return true;
            }
            else if (args.StartsWith(MsgHelper.LLLB) || args.StartsWith(MsgHelper.LLB)) {
                target = ModuleName.LL2;
                string slotText = args.Replace(MsgHelper.LLLB, "").Replace(MsgHelper.LLB, "");
                if (string.IsNullOrEmpty(slotText)) {
                    // 不指定slot默认为1
                    slot = 1;
                    return true;
                }
                if (int.TryParse(slotText, out slot))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an arm token to a hand; ARM3 means both blades together. On a single-arm robot only
        /// ARM2 is accepted, so ARM1 maps to Blade1 and the method returns false. Unknown tokens
        /// return false with arm left at Blade1.
        /// </summary>
        protected bool ParseMoveArm(string args, out Hand arm)
        {
            arm = Hand.Blade1;
            switch (args) {
                case MsgHelper.ARM1:
                    arm = Hand.Blade1;
                    break;
                case MsgHelper.ARM2:
                    arm = Hand.Blade2;
                    break;
                case MsgHelper.ARM3:
                    arm = Hand.Blade1_2;
                    break;
                default:
                    return false;
            }
            return !this.RobotIsSingleArm || arm == Hand.Blade2;
        }

        /// <summary>
        /// Checks that a requested wafer size name parses and matches what the destination already
        /// holds. A load port is compared by its cassette size only while a cassette is present.
        /// Any other module is compared only when the given slot holds a wafer, so an empty slot or
        /// an absent cassette passes.
        /// </summary>
        protected bool CheckWaferSize(string waferSize, ModuleName target, int slot)
        {
            WaferSize requestSize;
            if (!Enum.TryParse(waferSize, out requestSize)) {
                EV.PostWarningLog("EFEM", waferSize + " is not a valid size type");
                return false;
            }
            if (target.IsLoadPort()) {
                OpenStageWithWaferSizeLoadPort loadPort = DEVICE.GetDevice<OpenStageWithWaferSizeLoadPort>(target.ToString());
                if(loadPort.CassetteState == LoadportCassetteState.Present)
                {
                    if (loadPort.WaferSize != requestSize)
                    {
                        EV.PostWarningLog("EFEM", string.Format("{0} is not match target {1}", loadPort.WaferSize, requestSize));
                        return false;
                    }
                }
            }
            else if (Singleton<WaferManager>.Instance.CheckHasWafer(target, slot)) {
                if (Singleton<WaferManager>.Instance.GetWaferSize(target, slot) != requestSize) {
                    EV.PostWarningLog("EFEM", string.Format("{0} is not match target {1}", Singleton<WaferManager>.Instance.GetWaferSize(target, slot), requestSize));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the names LP1 to LP4 count as ports here, even though Args2Unit can produce names
        /// up to LP10.
        /// </summary>
        protected bool CheckIsPort(string device)
        {
            return (device == "LP1") || (device == "LP2") || (device == "LP3") || (device == "LP4");
        }

        protected bool CheckIsTower(string device)
        {
            return device == "SignalTower";
        }

        /// <summary>
        /// Looks up the server module by unit name, but reports an Aligner entity as absent when no
        /// aligner is configured, so callers take the same path as for an unknown name.
        /// </summary>
        protected IServerModule GetEntity(string name)
        {
            IServerModule unit = EntityFactory.Instance.GetEntity(name);

            // 没有配置Aligner
            if (unit != null && unit.Name == "Aligner" && !AlignerInstalled) {
                return null;
            }
            return unit;
        }
    }
}
