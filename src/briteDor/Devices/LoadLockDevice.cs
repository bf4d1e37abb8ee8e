/*
 * Models a load lock that works in one of two ways, depending on which constructor built it. In
 * one, it drives its atmospheric-side and vacuum-side doors through paired open/close digital
 * outputs with matching feedback inputs. In the other, it only reads door and arm sensors and sets
 * two interlock triggers. The door I/O accessors, door-state triggers and idle flag are static, so
 * all instances and static callers share one set. Monitor samples the derived closed states into
 * the triggers each cycle, the Open/Close methods write the output pairs, and
 * IsEnableTransferWafer gates transfer on the door state or the door sensor.
 */
using System;

using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.SCCore;
using briteDor.tool;

namespace briteDor.Devices
{
    public class LoadLockDevice: BaseDevice, IDevice
    {
        private IoSensor _sensorDoorOpen = null;
        private IoSensor _sensorArmExtendEnable = null;
        private IoTrigger _triggerSafetytoPM = null;
        private IoTrigger _triggerRBNotExtendPM = null;
        /// <summary>
        /// These accessors are static and assigned by every station-controlled construction, so the
        /// most recently constructed such instance determines which I/O all static members read and
        /// write.
        /// </summary>
        private static DOAccessor _openAtmDoorSignal;
        private static DOAccessor _closeAtmDoorSignal;
        private static DIAccessor _openAtmDoorFeedback;
        private static DIAccessor _closeAtmDoorFeedback;
        private static DOAccessor _openVtmDoorSignal;
        private static DOAccessor _closeVtmDoorSignal;
        private static DIAccessor _openVtmDoorFeedback;
        private static DIAccessor _closeVtmDoorFeedback;
        /// <summary>
        /// Set true only by the DO/DI constructor; it selects which branch IsEnableTransferWafer
        /// takes.
        /// </summary>
        private bool _isDoorControlledByStation = false;


        /// <summary>
        /// Both the door sensor and the arm-extend-enable sensor must read true; either one false
        /// makes the door count as not open.
        /// </summary>
        public bool IsDoorOpen => _sensorDoorOpen.Value && _sensorArmExtendEnable.Value;
        public static bool IsDoorOpenedByStation
        {
            // Requires open feedback on and close feedback off; with both on or both off, this and
            // IsDoorClosedByStation both return false.
            get { return _openAtmDoorFeedback.Value && !_closeAtmDoorFeedback.Value; }
        }
        public static bool IsDoorClosedByStation
        {
            get { return _closeAtmDoorFeedback.Value && !_openAtmDoorFeedback.Value; }
        }
        public static bool IsOuterDoorOpenedByStation
        {
            get { return _openVtmDoorFeedback.Value && !_closeVtmDoorFeedback.Value; }
        }
        public static bool IsOuterDoorClosedByStation
        {
            get { return _closeVtmDoorFeedback.Value && !_openVtmDoorFeedback.Value; }
        }

        private static RD_TRIG atmDoorTrig = new RD_TRIG();
        private static RD_TRIG vtmDoorTrig = new RD_TRIG();
        private static LoadLockDoorState atmDoorState = LoadLockDoorState.Unknown;
        private static LoadLockDoorState vtmDoorState = LoadLockDoorState.Unknown;
        /// <summary>
        /// Cleared at the start of each door or trigger call and set back before every return, so
        /// it reads false only while such a call is running.
        /// </summary>
        private static bool isIdle;
        /// <summary>
        /// Static initializers read the configuration once, when the class is first initialized, so
        /// later changes to these settings are not seen here.
        /// </summary>
        private static bool isSimulator = SC.GetValue<bool>("System.IsSimulatorMode");
        private static bool isDoorAlwaysOpen = SC.GetValue<bool>("System.IsLoadLockDoorAlwaysOpen");
        public static bool IsIdle
        {
            get => isIdle;
        }
        public static RD_TRIG AtmDoorTrig { get => atmDoorTrig; }
        public static RD_TRIG VtmDoorTrig { get => vtmDoorTrig; }
        public static LoadLockDoorState LoadLockAtmDoorState
        {
            get
            {
                // The always-open setting overrides all I/O and reports Opened.
                if (isDoorAlwaysOpen)
                    return LoadLockDoorState.Opened;

                // In simulation the state comes from the commanded outputs instead of feedback,
                // e.g. open output true and close output false gives Opened, while both true or
                // both false gives Unknown.
                if (isSimulator)
                {
                    return _openAtmDoorSignal != null && _openAtmDoorSignal.Value && _closeAtmDoorSignal != null && !_closeAtmDoorSignal.Value ? LoadLockDoorState.Opened :
                        _closeAtmDoorSignal != null && _closeAtmDoorSignal.Value && _openAtmDoorSignal != null && !_openAtmDoorSignal.Value ? LoadLockDoorState.Closed : LoadLockDoorState.Unknown;
                }
                // Each accessor is null-checked, so an instance built without station I/O yields
                // Unknown rather than Opened or Closed.
                return _openAtmDoorFeedback != null && _openAtmDoorFeedback.Value && _closeAtmDoorFeedback != null && !_closeAtmDoorFeedback.Value ? LoadLockDoorState.Opened :
                        _closeAtmDoorFeedback != null && _closeAtmDoorFeedback.Value && _openAtmDoorFeedback != null && !_openAtmDoorFeedback.Value ? LoadLockDoorState.Closed : LoadLockDoorState.Unknown;
            }
        }
        public LoadLockDevice() { }

        /// <summary>
        /// Same derivation as the atmospheric door, applied to the vacuum-side output and feedback
        /// pairs.
        /// </summary>
        public static LoadLockDoorState LoadLockVtmDoorState
        {
            get
            {
                if (isDoorAlwaysOpen)
                    return LoadLockDoorState.Opened;

                if (isSimulator)
                {
                    return _openVtmDoorSignal != null && _openVtmDoorSignal.Value && _closeVtmDoorSignal != null && !_closeVtmDoorSignal.Value ? LoadLockDoorState.Opened :
                        _closeVtmDoorSignal != null && _closeVtmDoorSignal.Value && _openVtmDoorSignal != null && !_openVtmDoorSignal.Value ? LoadLockDoorState.Closed : LoadLockDoorState.Unknown;
                }
                return _openVtmDoorFeedback != null && _openVtmDoorFeedback.Value && _closeVtmDoorFeedback != null && !_closeVtmDoorFeedback.Value ? LoadLockDoorState.Opened :
                        _closeVtmDoorFeedback != null && _closeVtmDoorFeedback.Value && _openVtmDoorFeedback != null && !_openVtmDoorFeedback.Value ? LoadLockDoorState.Closed : LoadLockDoorState.Unknown;
            }
        }
        /// <summary>
        /// Station-controlled form: binds the shared static door I/O, registers the wafer location,
        /// and leaves the two triggers null.
        /// </summary>
        public LoadLockDevice(string module, string name, int slotNumber, IoSensor sensorDoorOpen, IoSensor sensorArmExtendEnable, DOAccessor openAtmDoorSignal, DOAccessor closeAtmDoorSignal,
                              DIAccessor openAtmDoorFeedback, DIAccessor closeAtmDoorFeedback, DOAccessor openVtmDoorSignal, DOAccessor closeVtmDoorSignal, DIAccessor openVtmDoorFeedback, DIAccessor closeVtmDoorFeedback)
        {
            this.Module = module;
            this.Name = name;
            this._sensorDoorOpen = sensorDoorOpen;
            this._sensorArmExtendEnable = sensorArmExtendEnable;
            _openAtmDoorSignal = openAtmDoorSignal;
            _closeAtmDoorSignal = closeAtmDoorSignal;
            _openAtmDoorFeedback = openAtmDoorFeedback;
            _closeAtmDoorFeedback = closeAtmDoorFeedback;

            _openVtmDoorSignal = openVtmDoorSignal;
            _closeVtmDoorSignal = closeVtmDoorSignal;
            _openVtmDoorFeedback = openVtmDoorFeedback;
            _closeVtmDoorFeedback = closeVtmDoorFeedback;
            // Registers the load lock with the wafer tracker under its name and slot count, as the
            // other constructor also does.
            Singleton<WaferManager>.Instance.SubscribeLocation(name, slotNumber);
            _isDoorControlledByStation = true;
        }


        /// <summary>
        /// Sensor-and-trigger form: leaves the static door accessors as they were and disables
        /// station door control.
        /// </summary>
        public LoadLockDevice(string module, string name, int slotNumber, IoSensor sensorDoorOpen, IoSensor sensorArmExtendEnable, IoTrigger triggerSafetytoPM, IoTrigger triggerRBNotExtendPM)
        {
            this.Module = module;
            this.Name = name;
            this._sensorDoorOpen = sensorDoorOpen;
            this._sensorArmExtendEnable = sensorArmExtendEnable;
            this._triggerRBNotExtendPM = triggerRBNotExtendPM;
            this._triggerSafetytoPM = triggerSafetytoPM; 

            Singleton<WaferManager>.Instance.SubscribeLocation(name, slotNumber);
            _isDoorControlledByStation = false;
        }

        public bool Initialize()
        {
            isIdle = true;
            // The lambda runs each time the data item is read, returning the size of the wafer
            // tracked in slot 0 of the module converted from Name.
            DATA.Subscribe(Name + ".WaferSize", () => Singleton<WaferManager>.Instance.GetWafer(MECF.Framework.Common.Equipment.ModuleHelper.Converter(Name), 0).Size.ToString());
            return true;
        }

        public void Monitor()
        {
            // Fed every monitor cycle with whether each door currently reads Closed; other code
            // reads the results through AtmDoorTrig and VtmDoorTrig.
            atmDoorTrig.CLK = LoadLockAtmDoorState == LoadLockDoorState.Closed;
            vtmDoorTrig.CLK = LoadLockVtmDoorState == LoadLockDoorState.Closed;
        }

        public void Terminate()
        {

        }

        public void Reset()
        {

        }

        public static bool OpenAtmDoor(out string reason)
        {
            isIdle = false;
            reason = String.Empty;
            EV.PostInfoLog(GetName.GetCurrentName(), "LoadLock", "Open Atm Door");
            // Checks the commanded outputs, not the feedback: if the open command is already set,
            // nothing is written and true is returned with an explanatory reason.
            if (_openAtmDoorSignal.Value && !_closeAtmDoorSignal.Value)
            {
                reason = "Atm door opened, can't open again";
                isIdle = true;
                return true;
            }
            // The close output is cleared before the open output is set, so this method never
            // commands both high at once; result is true only if both writes succeed.
            bool result = _closeAtmDoorSignal.SetValue(false, out var _reason);
            result &= _openAtmDoorSignal.SetValue(true, out var r0);
            // Reasons from the two writes are concatenated, so an empty string means neither write
            // reported one.
            reason = _reason + r0;
            isIdle = true;
            return result;
        }

        public static bool CloseAtmDoor(out string reason)
        {
            isIdle = false;
            reason = String.Empty;
            EV.PostInfoLog(GetName.GetCurrentName(), "LoadLock", "Close Atm Door");
            if (_closeAtmDoorSignal.Value && !_openAtmDoorSignal.Value)
            {
                reason = "Atm door closed, can't open again";
                isIdle = true;
                return true;
            }
            // Mirrors OpenAtmDoor: the open output is dropped first, then the close output is
            // raised.
            bool result = _openAtmDoorSignal.SetValue(false, out var _reason);
            result &= _closeAtmDoorSignal.SetValue(true, out var r0);
            reason = _reason + r0;
            isIdle = true;
            return result;
        }


        public static bool OpenVtmDoor(out string reason)
        {
            isIdle = false;
            reason = String.Empty;
            EV.PostInfoLog(GetName.GetCurrentName(), "LoadLock", "Open Vtm Door");
            if (_openVtmDoorSignal.Value && !_closeVtmDoorSignal.Value)
            {
                reason = "Vtm door opened, can't open again";
                isIdle = true;
                return true;
            }
            // Same clear-then-set order as the atmospheric door, applied to the vacuum-side
            // outputs.
            bool result = _closeVtmDoorSignal.SetValue(false, out var _reason);
            result &= _openVtmDoorSignal.SetValue(true, out var r0);
            reason = _reason + r0;
            isIdle = true;
            return result;
        }

        public static bool CloseVtmDoor(out string reason)
        {
            isIdle = false;
            reason = String.Empty;
            EV.PostInfoLog(GetName.GetCurrentName(), "LoadLock", "Close Vtm Door");
            if (_closeVtmDoorSignal.Value && !_openVtmDoorSignal.Value)
            {
                reason = "Vtm door closed, can't open again";
                isIdle = true;
                return true;
            }
            bool result = _openVtmDoorSignal.SetValue(false, out var _reason);
            result &= _closeVtmDoorSignal.SetValue(true, out var r0);
            reason = _reason + r0;
            isIdle = true;
            return result;
        }

        public void SafetytoPm(bool value)
        {
            isIdle = false;
            EV.PostInfoLog(GetName.GetCurrentName(), "LoadLock", $"set SafeytoPm{value}");
            // Only the trigger-based constructor assigns this trigger; its success flag and reason
            // are not passed back to the caller.
            _triggerSafetytoPM.SetTrigger(value, out var _reason);
            isIdle = true;
        }
        public void NotExtendtoPm(bool value)
        {
            isIdle = false;
            EV.PostInfoLog(GetName.GetCurrentName(), "LoadLock", $"set NotExtendtoPm {value}");
            // As with SafetytoPm, the trigger write's outcome is not returned.
            _triggerRBNotExtendPM.SetTrigger(value, out var _reason);
            isIdle = true;
        }

        // 确定Load Lock是否符合传输条件
        public bool IsEnableTransferWafer(out string reason)
        {
            reason = string.Empty;

            // Under station control, the answer is just whether the atmospheric door reads Opened;
            // reason stays empty even when this returns false.
            if (_isDoorControlledByStation)
            {
                return LoadLockAtmDoorState == LoadLockDoorState.Opened;
            }

            // Transfer is refused only when the door sensor exists and reads false and the
            // always-open setting is off; a missing sensor lets transfer proceed.
            if(!isDoorAlwaysOpen && _sensorDoorOpen != null && !_sensorDoorOpen.Value)
            {
                reason = Name + " is not ready for transfer";
                return false;
            }

            reason = "";
            return true;
        }
    }
}
