/*
 * Base class that gathers device handles and configuration flags for routines. Field initializers
 * read install and type settings from DeviceDefineManager and system settings from SC when an
 * instance is created. The constructor then looks up the robot, aligners, OCR reader, cooling
 * buffers, load locks and load ports by device name.
 */
using System.Collections.Generic;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Fsm;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

using Aitex.Core.RT.SCCore;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders;
using briteDor.Devices.PA;
using briteDor.Devices;


namespace briteDor.tool
{
    public class CommonRoutine
    {
        /// <summary>
        /// Protected fields are shared with derived routines, and bUINotify and _ioCoolBuffer are
        /// not set anywhere in this class.
        /// </summary>
        protected bool bUINotify;
        protected IoCoolingBuffer _ioCoolBuffer;
        public string Module { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        protected RobotBaseDevice robot = null;
        protected Aligner aligner = null;
        protected OcrReader widreader = null;
        protected IoCoolingBuffer buffer1 = null;
        protected IoCoolingBuffer buffer2 = null;
        protected PreAligner aligner1 = null;
        protected PreAligner aligner2 = null;
        protected briteDor.Devices.LoadLockDevice ll1 = null;
        protected briteDor.Devices.LoadLockDevice ll2 = null;
        private List<LoadPortBaseDevice> LPs;

        /// <summary>
        /// GetValueOrDefault makes a missing bool setting read as false and a missing int setting
        /// read as 0, so LoadPortQuantity is 0 when its key is absent.
        /// </summary>
        protected readonly bool HaveAligner = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("AlignerInstalled").GetValueOrDefault();
        protected readonly bool AlignerNeedMoveUpCommand = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("AlignerNeedMoveUpCommand").GetValueOrDefault();
        protected readonly int LoadPortQuantity = Singleton<DeviceDefineManager>.Instance.GetValue<int>("LoadPortQuantity").GetValueOrDefault();
        protected readonly string RobotTypeDefine = Singleton<DeviceDefineManager>.Instance.GetValue("RobotType");
        protected readonly bool HaveMotionAxis = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MotionAxisInstalled").GetValueOrDefault();
        protected readonly string LoadPortTypeDefine = Singleton<DeviceDefineManager>.Instance.GetValue("LoadPortType");
        /// <summary>
        /// Because this field is static, the flag is read once for the type rather than once per
        /// instance.
        /// </summary>
        protected static readonly bool LoadLockDoorControlByStation = Singleton<DeviceDefineManager>.Instance.GetValue<bool>("LLDoorControlByStation").GetValueOrDefault();

        private DeviceTimer _timerQuery = new DeviceTimer();
        private int _queryPeriod = 500;
        private int _existInterval = SC.GetValue<int>("Robot.Robot.ExistInterval");
        protected bool NeedRobotGripAndUngrip = SC.GetValue<bool>("System.EnableRobotGripAndUngrip");

        /// <summary>
        /// The offsets start at zero and are protected, so derived routines can change them.
        /// </summary>
        protected int OffsetX = 0;
        protected int OffsetY = 0;
        protected int OffsetZ = 0;

        protected bool NeedSetParameter = false;

        protected bool IsStopped = false;

        private DeviceTimer _timerPerf = new DeviceTimer();
        public CommonRoutine()
        {
            // Each lookup uses a fixed device name, and the field holds whatever DEVICE.GetDevice
            // returns for that name.
            robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            aligner = DEVICE.GetDevice<Aligner>("Aligner");
            widreader = DEVICE.GetDevice<OcrReader>("WIDReader");
            buffer1 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer1");
            buffer2 = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer2");
            aligner1 = DEVICE.GetDevice<PreAligner>("Aligner1");
            aligner2 = DEVICE.GetDevice<PreAligner>("Aligner2");
            ll1 = DEVICE.GetDevice<Devices.LoadLockDevice>("LL1");
            ll2 = DEVICE.GetDevice<Devices.LoadLockDevice>("LL2");
            // The load port name list is copied first, and each name's ToString() is then used as
            // a device name, so LPs keeps the same order as LpNames.
            List<ModuleName> LoadPorts = new List<ModuleName>(Singleton<DeviceManager>.Instance.LpNames);
            LPs = new List<LoadPortBaseDevice>();
            LoadPorts.ForEach((lp) => LPs.Add(DEVICE.GetDevice<LoadPortBaseDevice>(lp.ToString())));
        }
    }



}
