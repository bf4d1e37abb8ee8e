/*
 * Builds and registers the equipment's devices at startup and routes operator commands to them.
 * Counts of load ports and load locks come from the device definition and trim fixed ten-entry
 * tables. The per-port names built from those tables must match the names other calls look up
 * later, such as RFID reader names. Initialize fills DeviceModel by reflection, creates the robot,
 * load ports, aligners, load locks and readers, then subscribes the operation handlers. Those
 * handlers mostly forward to a load port or a reader picked by name, return false on failure and
 * post a warning or event.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using briteDor.Devices.LP;
using briteDor.Modules.Robot;
using Common;
using Common.DataCenter;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.CarrierIdReaders;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.CarrierIdReaders.OmronBarcode;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.CarrierIdReaders.OmronRFID;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Devices
{
    public class DeviceManager : DeviceManagerBase
    {
        /// <summary>
        /// A missing definition makes GetValueOrDefault yield 0, so no load ports are created and
        /// every LP-based property below is empty. Initialize indexes _lpNames directly, so this
        /// count must stay at or below ten.
        /// </summary>
        private static readonly int LoadPortQuantity = DeviceDefineManager.Instance.GetValue<int>("LoadPortQuantity").GetValueOrDefault();
        private static readonly int LoadLockQuantity = DeviceDefineManager.Instance.GetValue<int>("LoadLockQuantity").GetValueOrDefault();
        /// <summary>
        /// Slot count handed to each LoadLockDevice created in Initialize.
        /// </summary>
        private static readonly int LoadLockSlot = DeviceDefineManager.Instance.GetValue<int>("LoadLockSlot").GetValueOrDefault();
        private static readonly bool LoadLockDoorControlByStation = DeviceDefineManager.Instance.GetValue<bool>("LLDoorControlByStation").GetValueOrDefault();
        private static readonly bool DmcCardUsed = DeviceDefineManager.Instance.GetValue<bool>("DmcCardInstalled").GetValueOrDefault();
        /// <summary>
        /// When true, Initialize loads the signal tower layout from SignalTower.xml in the config
        /// directory.
        /// </summary>
        private static readonly bool DisableSignalTower = DeviceDefineManager.Instance.GetValue<bool>("DisableSignalTower").GetValueOrDefault();

        /// <summary>
        /// Slot i serves the load port at slot i of _lpNames. Only the first LoadPortQuantity
        /// entries are used.
        /// </summary>
        private readonly string[] _carrierIdReader = { "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader", "CarrierIdReader" };
        private readonly string[] _carrierRfidReader = { "RFID", "RFID", "RFID", "RFID", "RFID", "RFID", "RFID", "RFID", "RFID", "RFID" };
        private readonly ModuleName[] _lpNames = { ModuleName.LP1, ModuleName.LP2, ModuleName.LP3, ModuleName.LP4, ModuleName.LP5, ModuleName.LP6, ModuleName.LP7, ModuleName.LP8, ModuleName.LP9, ModuleName.LP10 };
        private readonly string[] _carrierIdReaderPortScName = { "LoadPort.LoadPort1CarrierIdReaderPortName", "LoadPort.LoadPort2CarrierIdReaderPortName", "LoadPort.LoadPort3CarrierIdReaderPortName", "LoadPort.LoadPort4CarrierIdReaderPortName", "LoadPort.LoadPort5CarrierIdReaderPortName", "LoadPort.LoadPort6CarrierIdReaderPortName", "LoadPort.LoadPort7CarrierIdReaderPortName", "LoadPort.LoadPort8CarrierIdReaderPortName", "LoadPort.LoadPort9CarrierIdReaderPortName", "LoadPort.LoadPort10CarrierIdReaderPortName" };
        private readonly string[] _rfidReaderAddress = { "LoadPort.LoadPort1CarrierIdReaderAddress", "LoadPort.LoadPort2CarrierIdReaderAddress", "LoadPort.LoadPort3CarrierIdReaderAddress", "LoadPort.LoadPort4CarrierIdReaderAddress", "LoadPort.LoadPort5CarrierIdReaderAddress", "LoadPort.LoadPort6CarrierIdReaderAddress", "LoadPort.LoadPort7CarrierIdReaderAddress", "LoadPort.LoadPort8CarrierIdReaderAddress", "LoadPort.LoadPort9CarrierIdReaderAddress", "LoadPort.LoadPort10CarrierIdReaderAddress" };
        private readonly string[] _rfidReaderPages = { "LoadPort.LoadPort1CarrierIdReaderPage", "LoadPort.LoadPort2CarrierIdReaderPage", "LoadPort.LoadPort3CarrierIdReaderPage", "LoadPort.LoadPort4CarrierIdReaderPage", "LoadPort.LoadPort5CarrierIdReaderPage", "LoadPort.LoadPort6CarrierIdReaderPage", "LoadPort.LoadPort7CarrierIdReaderPage", "LoadPort.LoadPort8CarrierIdReaderPage", "LoadPort.LoadPort9CarrierIdReaderPage", "LoadPort.LoadPort10CarrierIdReaderPage" };
        /// <summary>
        /// One reader per load port, in load port order. GetRfidReader maps "LP3" to index 2,
        /// "RFIDReaderC", and Initialize registers readers under these same names.
        /// </summary>
        private readonly string[] _rfidNames = { "RFIDReaderA", "RFIDReaderB", "RFIDReaderC", "RFIDReaderD", "RFIDReaderE", "RFIDReaderF", "RFIDReaderG", "RFIDReaderH", "RFIDReaderI", "RFIDReaderJ" };
        private readonly string[] _lpPortNameSc = { "LoadPort.LoadPort1PortName", "LoadPort.LoadPort2PortName", "LoadPort.LoadPort3PortName", "LoadPort.LoadPort4PortName", "LoadPort.LoadPort5PortName", "LoadPort.LoadPort6PortName", "LoadPort.LoadPort7PortName", "LoadPort.LoadPort8PortName", "LoadPort.LoadPort9PortName", "LoadPort.LoadPort10PortName" };
        private readonly string[] _llNames = { "LL1", "LL2", "LL3", "LL4", "LL5", "LL6", "LL7", "LL8" };

        /// <summary>
        /// Take caps at the table length, so a quantity above ten still yields ten entries here.
        /// </summary>
        public string[] CarrierIdReader => _carrierIdReader.Take(LoadPortQuantity).ToArray();

        public string[] CarrierRfidReader => _carrierRfidReader.Take(LoadPortQuantity).ToArray();

        public System.Collections.Generic.IEnumerable<ModuleName> LpNames => _lpNames.Take(LoadPortQuantity);

        private string[] CarrierIdReaderPortScName => _carrierIdReaderPortScName.Take(LoadPortQuantity).ToArray();

        public string[] LpPortNameSc => _lpPortNameSc.Take(LoadPortQuantity).ToArray();

        public string[] LLNames => _llNames.Take(LoadLockQuantity).ToArray();

        private char[] rfidInstallment = null;
        private char[] carrierIdInstallment = null;
        private char[] e84Support = null;

        /// <summary>
        /// Short-circuits on the first idle port and returns false when there are no load ports. It
        /// assumes every load port in LpNames has been registered.
        /// </summary>
        public bool IsAnyLPIdle()
        {
            return LpNames.Any(moduleName => (DEVICE.GetDevice<LoadPortBaseDevice>(moduleName.ToString()).IsIdle));
        }

        public ModuleName[] GetAllLoadPortName()
        {
            return LpNames.ToArray();
        }

        public LoadPortBaseDevice[] GetAllLoadPorts()
        {
            return LpNames.Select(lpName => DEVICE.GetDevice<LoadPortBaseDevice>(lpName.ToString())).ToList().ToArray();
        }

        /// <summary>
        /// Finds the port's position in LpNames and builds a device name from it, e.g. "LP2" gives
        /// "LP2.CarrierIdReader". A name not in LpNames gives index -1, which throws on the array
        /// access.
        /// </summary>
        private OmronBarcodeReader GetBarcodeReader(string lp)
        {
            int index = Array.IndexOf(LpNames.Select(lpName => lpName.ToString()).ToArray(), lp);
            return DEVICE.GetDevice<OmronBarcodeReader>(lp + "." + _carrierIdReader[index]);
        }

        public OmronRfidReader GetRfidReader(string lp)
        {
            // Takes the first number with no leading zero from the name, so "LP10" gives 10. A
            // name with no digit gives an empty match, and int.Parse then throws.
            int lpIndex = int.Parse(new Regex("[1-9]\\d*").Match(lp).ToString());
            if (lpIndex > LoadPortQuantity)
            {
                // Ports beyond the configured count have no reader. The Invoke*Rfid handlers treat
                // this null as a failure.
                return null;
            }
            return DEVICE.GetDevice<OmronRfidReader>(_rfidNames[lpIndex - 1]);
        }

        public override bool Initialize()
        {
            // Each DeviceModel field is set from the device whose name equals the field name. This
            // has to run before any DeviceModel member below is used. SetValue with a null target
            // works only for static fields.
            foreach (var field in typeof(DeviceModel).GetFields())
            {
                field.SetValue(null, GetDevice(field.Name));
            }
            DeviceModel.TrigSafetytoSMIF2.SetTrigger(true, out string info);

            // Normal Prerequisite
            IoSensor[] sensorSystemInterlock = { DeviceModel.SensorPMASystemInterlock, DeviceModel.SensorPMBSystemInterlock };
            // Slot i of these arrays is passed to load lock i, so LoadLockQuantity must not exceed
            // their two entries.
            IoSensor[] sensorRBNotExtend = { DeviceModel.SensorRBNotExtendPMA, DeviceModel.SensorRBNotExtendPMB };
            IoTrigger[] trigSafetyToPM = { DeviceModel.TrigSafetytoPMA, DeviceModel.TrigSafetytoPMB };
            IoTrigger[] trigRBNotExtend = { DeviceModel.TrigRBNotExtendPMA, DeviceModel.TrigRBNotExtendPMB };
            // Cassette-ID Prerequisite
            IoSensor[] sensorSMIFPodOpen = { DeviceModel.SensorSMIF1PODOPEN, DeviceModel.SensorSMIF1PODOPEN };
            IoTrigger[] trigSafety2 = { DeviceModel.TrigSafetytoPMA, DeviceModel.TrigSafetytoPMB };
            IoTrigger[] trigSafetyToSMIF = { DeviceModel.TrigSafetytoSMIF1, DeviceModel.TrigSafetytoSMIF2 };

            ModuleName rbName = ModuleName.System;
            // The robot is created and initialized before the load port loop but registered after
            // it. Its slot map event is hooked only at the end of this method.
            RorzeRobot751 rb751 = new RorzeRobot751(rbName.ToString(), "Robot", "Robot", null, null);
            rb751.InitializeRobot();

            for (var i = 0; i < LoadPortQuantity; ++i)
            {
                rbName = ModuleName.System;
                // Each load port gets the whole trigSafetyToSMIF array, not one entry of it.
                AddCustomDevice(new Devices.LP.HirataLoadPort(rbName.ToString(), _lpNames[i].ToString(), "LoadPort", null, trigSafetyToSMIF), "LoadPort", typeof(LoadPortBaseDevice));
            }
            AddCustomDevice(rb751, "Robot", typeof(RobotBaseDevice));

            if (SC.GetValue<bool>("Aligner1.IsEnable"))
            {
                // Aligner1 id scanner associate
                WaferManager.Instance.SubscribeLocation(ModuleName.Ctc01AlignerModule1, 1);
                // The wafer location is subscribed with one slot before the aligner registers, and
                // the same step runs for Aligner2 below.
                AddCustomDevice(new PA.TcpPreAligner(ModuleName.System.ToString(), "Aligner1", SC.GetStringValue("Aligner1.Address")), "Aligner", typeof(PA.PreAligner));
            }
            if (SC.GetValue<bool>("Aligner2.IsEnable"))
            {
                // Aligner2 id scanner associate
                WaferManager.Instance.SubscribeLocation(ModuleName.Ctc01AlignerModule2, 1);
                AddCustomDevice(new PA.TcpPreAligner(ModuleName.System.ToString(), "Aligner2", SC.GetStringValue("Aligner2.Address")), "Aligner", typeof(PA.PreAligner));
            }

            if (DeviceDefineManager.Instance.GetValue<bool>("FfuMemoBusControl").GetValueOrDefault())
            {
                // The FFU is created only when the device definition enables MemoBus control.
                AddCustomDevice(new Ffu("", "FFU", "01", SC.GetStringValue("System.FFUComPortName")), "FFU", typeof(Ffu));
            }

            for (var i = 0; i < LoadLockQuantity; i++)
            {
                LoadLockDevice ll = new LoadLockDevice("System", _llNames[i], LoadLockSlot, sensorSystemInterlock[i], sensorRBNotExtend[i], trigSafetyToPM[i], trigRBNotExtend[i]);
                AddCustomDevice(ll, "LoadLockDevice", ll.GetType());
            }

            if (DisableSignalTower)
            {
                DeviceModel.SignalTower.CustomSignalTower($@"{Aitex.Common.Util.PathManager.GetCfgDir()}SignalTower.xml");
            }

            AddCustomDevice(new EquipmentMonitor(), "EquipmentMonitor", typeof(EquipmentMonitor));

            AddCustomDevice(new SimpleBuffer("Buffer"), "Buffer", typeof(SimpleBuffer));
            AddCustomDevice(new MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders.OcrReader(), "WIDReader", typeof(MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders.OcrReader));
            // Registers one RFID reader per configured load port, under the names that
            // GetRfidReader resolves.
            _rfidNames.Take(LoadPortQuantity).ToList().ForEach(rfid => AddCustomDevice(new OmronRfidReader(), rfid, typeof(OmronRfidReader)));

            #region OP Subscribe
            // Both "Scan" and "ReadCarrierId" route to InvokeScan.
            OP.Subscribe(OperationName.ResetDevice, InvokeResetDevice);
            OP.Subscribe("DeviceOperation", InvokeDeviceOperation);
            OP.Subscribe("SetManualScanCode", InvokeSetManualScanCode);
            OP.Subscribe("Scan", InvokeScan);
            OP.Subscribe("Write", InvokeWrite);
            OP.Subscribe("ReadCarrierId", InvokeScan);
            OP.Subscribe("ReadFoupRFID", InvokeReadRfid);
            OP.Subscribe("WriteFoupRFID", InvokeWriteRfid);
            #endregion
            rb751.OnSlotMapRead += Robot_OnSlotMapRead;

            return true;
        }

        /// <summary>
        /// args[0] is the load port name and args[1] the data to write. The default message stays
        /// in msg when no reader exists, because the null-conditional call skips Write. This
        /// handler logs under the port name, whereas InvokeWriteRfid logs under the operation name.
        /// </summary>
        private bool InvokeWrite(string arg1, object[] args)
        {
            string msg = $"{args[0]} has no RFID reader";
            if (GetRfidReader(args[0].ToString())?.Write(args[1].ToString(), out msg) != true)
            {
                tool.EV.PostWarningLog(args[0].ToString(), $"fail to write RFID, {msg}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the same arguments as InvokeWrite. Null from the ?. chain and a false result both
        /// fail the != true test.
        /// </summary>
        private bool InvokeWriteRfid(string arg1, object[] arg2)
        {
            string msg = $"{arg2[0]} has no RFID reader";
            if (GetRfidReader(arg2[0].ToString())?.Write(arg2[1].ToString(), out msg) != true)
            {
                tool.EV.PostWarningLog(arg1, $"fail to write RFID, {msg}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The value read is not returned here. Only success or failure reaches the caller.
        /// </summary>
        private bool InvokeReadRfid(string arg1, object[] arg2)
        {
            string msg = $"{arg2[0]} has no RFID reader";
            if (GetRfidReader(arg2[0].ToString())?.Read(out msg) != true)
            {
                tool.EV.PostWarningLog(arg1, $"fail to read RFID, {msg}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// args[0] names the load port. The call result is returned directly, with no log on
        /// failure.
        /// </summary>
        private bool InvokeScan(string arg1, object[] args)
        {
            return DEVICE.GetDevice<LoadPortBaseDevice>(args[0].ToString()).ReadCarrierID(0, 16);
        }

        private bool InvokeSetManualScanCode(string arg1, object[] args)
        {
            // Feeds the operator-supplied code in args[1] to the load port as if it had been read,
            // and always reports success.
            DEVICE.GetDevice<LoadPortBaseDevice>(args[0].ToString()).OnCarrierIdRead(args[1].ToString(), 1, 1, 16, true);
            return true;
        }

        private bool InvokeOffline(string arg1, object[] arg2)
        {
            return true;
        }

        private void Robot_OnSlotMapRead(ModuleName module, string slotMap)
        {
            // A module with no matching load port device is skipped by the null-conditional call.
            DEVICE.GetDevice<LoadPortBaseDevice>(module.ToString())?.OnSlotMapRead(slotMap);
        }
        /// <summary>
        /// args[0] is the device, args[1] the operation, and the rest are passed on as strings. For
        /// example, {"LP1","Load","x"} becomes OP.DoOperation("LP1.Load", {"x"}).
        /// </summary>
        private bool InvokeDeviceOperation(string arg1, object[] args)
        {
            string deviceName = "";
            string deviceOperation = "";
            try
            {
                deviceName = (string)args[0];
                deviceOperation = (string)args[1];

                // A null or non-bool poll result throws on the cast and lands in the catch below.
                if ((bool)DATA.Poll(ModuleName.System.ToString(), "IsMaintenanceMode"))
                {
                    tool.EV.PostMessage("System", EventEnum.INVALID_OPERATION_UNDER_MT_MOOD, $"System in maintenance, can not execute {deviceName}{deviceOperation}");
                    return false;
                }
                // Fewer than two args throws before this point, and the catch reports it as
                // invalid parameters.
                object[] param = new object[args.Length - 2];
                for (int i = 2; i < args.Length; i++)
                    param[i - 2] = args[i].ToString();

                if (deviceName == "SignalTower")
                {
                    // The signal tower operation runs without the extra parameters.
                    OP.DoOperation("System.SignalTower." + deviceOperation);
                    return true;
                }
                // Load ports are reached through their registered operations. Every other device
                // goes through DEVICE.Do.
                if (MECF.Framework.Common.Equipment.ModuleHelper.IsLoadPort(MECF.Framework.Common.Equipment.ModuleHelper.Converter(deviceName)))
                    OP.DoOperation(deviceName + "." + deviceOperation, param);
                else
                    DeviceCmd(deviceName, deviceOperation, param);
            }
            catch (Exception err)
            {
                tool.LogObject.Error("DeviceManager", err);
                // Every failure in the block, including bad casts and missing arguments, posts
                // this same event and returns false.
                tool.EV.PostMessage("System", EventEnum.INVALID_OPERATION_UNDER_MT_MOOD, $"Invalid parameters, can not execute {deviceName}{deviceOperation}");
                return false;
            }

            return true;
        }

        private bool InvokeResetDevice(string arg1, object[] arg2)
        {
            // Posts the reset message and returns at once without waiting for the reset to finish.
            DeviceEntity.Instance.PostMsg(DeviceEntity.MSG.Reset);
            return true;
        }

        private void DeviceCmd(string name, string cmd, params object[] args)
        {
            // The name and command are joined into the "Device.Command" form that DEVICE.Do
            // dispatches on.
            DEVICE.Do($"{name}.{cmd}", 0, true, args);
        }
    }
}
