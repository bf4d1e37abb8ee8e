/*
 * Keeps one process-wide set of device references as public static fields: a signal tower, a
 * flipper, two cooling buffers, an aligner, and many digital sensors and triggers. Any code can
 * reach a device through the type name without passing instances around. None of the fields is
 * initialized here, so each stays null until something assigns it. Because the fields are shared
 * and writable, reassigning one changes what every reader sees.
 */
using Aitex.Core.RT.Device.Unit;
namespace briteDor.Devices
{
    /// <summary>
    /// Every member is static, so an instance would carry no state of its own and all access goes
    /// through the type name.
    /// </summary>
    public class DeviceModel
    {
        #region [Tower]

        public static IoSignalTower SignalTower;
        #endregion

        /// <summary>
        /// The flipper type is written with its full namespace, unlike the other device types,
        /// which come from the imported namespace.
        /// </summary>
        public static briteDor.Devices.FLP.JetFlipper TurnOverStation;

        /// <summary>
        /// The two buffers are separate fields of one type, so callers choose a buffer by field
        /// name rather than by index.
        /// </summary>
        public static IoCoolingBuffer CoolingBuffer1;
        public static IoCoolingBuffer CoolingBuffer2;

        public static IODevices.IoAligner Aligner1;

        #region [EFEM]
        /// <summary>
        /// Each sensor field in this region holds a single IoSensor, and reading one before it is
        /// assigned yields null.
        /// </summary>
        public static IoSensor SensorWaterLeakSW;
        public static IoSensor SensorWaterFlowSW;
        public static IoSensor SensorGratingSensorIN1;
        public static IoSensor SensorEFEMCSTDoorClosed;
        public static IoSensor SensorFFUalarm;
        public static IoSensor SensorCDAPressureSW;
        public static IoSensor SensorVACPressureSW;
        public static IoSensor SensorIONCDAPressureSW;
        public static IoSensor SensorIONAlarmSIGNAL;
        public static IoSensor SensorEFEMSideDoorClosed;
        public static IoSensor SensorPMASystemInterlock;
        public static IoSensor SensorPMBSystemInterlock;

        public static IoSensor SensorMaintenanceMode;
        public static IoSensor SensorEFEMPowerON;
        public static IoSensor SensorRobotTPusing;

        public static IoSensor SensorRobotEMStoEFEM;
        public static IoSensor SensorRobotEnabletoEFEM;
        public static IoSensor SensorRobotRemotetoEFEM;


        public static IoSensor SensorRBReady;
        public static IoSensor SensorRobotError;

        public static IoSensor SensorRBNotExtendPMA;
        public static IoSensor SensorRBNotExtendPMB;
        public static IoSensor SensorRBNotExtendSIMF1;
        public static IoSensor SensorRBNotExtendSIMF2;

        public static IoSensor SensorRBupperArmhavewafer;
        public static IoSensor SensorRBlowerArmhavewafer;

        //SMIF 1
        public static IoSensor SensorSMIF1PODOPEN;
        public static IoSensor SensorSMIF1PODPRESENT;
        public static IoSensor SensorSMIF1READY;
        public static IoSensor SensorSMIF1MAPPINGSENSORLASER;

        //SMIF 2
        public static IoSensor SensorSMIF2PODOPEN;
        public static IoSensor SensorSMIF2PODPRESENT;
        public static IoSensor SensorSMIF2READY;
        public static IoSensor SensorSMIF2MAPPINGSENSORLASER;
        #endregion

        /// <summary>
        /// Nothing here links a trigger to the sensor with a similar name, such as
        /// TrigEFEMSideDoorClosed and SensorEFEMSideDoorClosed, so each must be assigned on its
        /// own.
        /// </summary>
        public static IoTrigger TrigEFEMSideDoorClosed;
        public static IoTrigger TrigRBNotExtendPMA;
        public static IoTrigger TrigRBNotExtendPMB;
        public static IoTrigger TrigPauseResumetoRobot;
        public static IoTrigger TrigEnableToRobot;
        public static IoTrigger TrigEMSToRobot;
        public static IoTrigger TrigSafetytoPMA;
        public static IoTrigger TrigSafetytoPMB;
        public static IoTrigger TrigSafetytoSMIF1;
        public static IoTrigger TrigSafetytoSMIF2;
        public static IoTrigger TrigRBbusytoSIMF1;
        public static IoTrigger TrigRBbusytoSIMF2;




        /// <summary>
        /// The six slot sensors are numbered fields rather than an array, so code that walks the
        /// slots must name each one.
        /// </summary>
        public static IoSensor SensorCoolingStageSLOT1WaferON;
        public static IoSensor SensorCoolingStageSLOT2WaferON;
        public static IoSensor SensorCoolingStageSLOT3WaferON;
        public static IoSensor SensorCoolingStageSLOT4WaferON;
        public static IoSensor SensorCoolingStageSLOT5WaferON;
        public static IoSensor SensorCoolingStageSLOT6WaferON;
        public static IoSensor SensorPreAlignerWaferOn;

        /// <summary>
        /// Each load port has its own Presence and Placement pair of sensors.
        /// </summary>
        public static IoSensor LP1Presence;
        public static IoSensor LP1Placement;

        public static IoSensor LP2Presence;
        public static IoSensor LP2Placement;


        public static IoSensor LL1DoorIsOpen;
        public static IoSensor LL2DoorIsOpen;
    }
}
