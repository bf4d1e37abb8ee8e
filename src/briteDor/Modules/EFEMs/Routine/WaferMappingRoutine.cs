// WaferMappingRoutine (RouteManager1 MSG.MapWafer): 由 robot 扫描 load port 各槽
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using briteDor.Devices;
using briteDor.FSM;
using briteDor.Modules.Robot;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Modules.EFEMs.Routine
{
    /// <summary>
    /// robot 扫描 load port: robot 读到的 map 经 DeviceManager 交给 load port 的 OnSlotMapRead, 由它记入 WaferManager
    /// </summary>
    public class WaferMappingRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Monitor runs these in order: MapWafer sends the map command and waits for it, then
        /// CheckAfterMap verifies the result.
        /// </summary>
        private enum MapStep
        {
            MapWafer,
            CheckAfterMap,
        }

        public ModuleName Source { get; set; }

        private readonly RobotBaseDevice _robot;
        private LoadPortBaseDevice _lp;
        private int _timeout;
        /// <summary>
        /// Set by the robot's map event and read by Monitor's check, possibly on different threads;
        /// volatile keeps the write visible to the reader.
        /// </summary>
        private volatile bool _mapRead;

        public WaferMappingRoutine(ModuleName module) : base(module)
        {
            Name = "Wafer Mapping";
            _robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            // The handler is attached only for a RorzeRobot751. With any other robot type nothing
            // here sets _mapRead, so the first step ends only on a robot error or on the timeout.
            if (_robot is RorzeRobot751 rorze)
                rorze.OnSlotMapRead += OnSlotMapRead;
        }

        /// <summary>objs[0]: load port 名 ("LP1")</summary>
        public RState Start(params object[] objs)
        {
            // Reset runs first so that a rejected start leaves the runner at Init; each check
            // below returns Failed without starting the chain.
            Reset();
            if (objs == null || objs.Length == 0 || objs[0] == null)
            {
                LogObject.Error(Name, "no load port given");
                return RState.Failed;
            }
            Source = ModuleHelper.Converter(objs[0].ToString());
            _lp = DEVICE.GetDevice<LoadPortBaseDevice>(Source.ToString());
            if (_lp == null || !Source.IsLoadPort())
            {
                LogObject.Error(Name, $"{objs[0]} is not a load port");
                return RState.Failed;
            }
            if (!_lp.IsLoaded)
            {
                LogObject.Error(Name, $"{Source} is not loaded, can not map");
                return RState.Failed;
            }
            if (_robot == null || !_robot.IsReady())
            {
                LogObject.Error(Name, "robot isn't Ready.");
                return RState.Failed;
            }
            // The setting is in seconds; for example, 30 gives a 30000 ms limit for the map step.
            _timeout = SC.GetValue<int>("Robot.TimeLimitRobotHome") * 1000;
            // Cleared so that a map event from an earlier run cannot satisfy this one.
            _mapRead = false;
            return Runner.Start(Module, $"{Source} Wafer Mapping");
        }

        public RState Monitor()
        {
            // Called once per cycle. End with 0 ms finishes the routine in the same pass in which
            // CheckAfterMap returns true, and false turns the routine into Failed.
            Runner.Run(MapStep.MapWafer, MapWafer, WaitMapRead, _timeout)
                .End(MapStep.CheckAfterMap, CheckAfterMap, 0);
            return Runner.Status;
        }

        public void Abort()
        {
        }

        private void OnSlotMapRead(ModuleName module, string map)
        {
            // Maps for other stations are ignored, so only the station this run asked for is
            // flagged.
            if (module != Source)
                return;
            LogObject.Info(Name, $"{module} map {map}");
            _mapRead = true;
        }

        private bool MapWafer()
        {
            if (!_robot.MapWafer(Source))
            {
                LogObject.Error(Name, $"robot can not map {Source}");
                return false;
            }
            LogObject.Info(Name, $"robot maps {Source}");
            return true;
        }

        private bool WaitMapRead()
        {
            // An error also ends this wait once the robot is idle, so CheckAfterMap can fail the
            // run instead of waiting for the timeout.
            return !_robot.IsBusy && (_mapRead || _robot.IsError);
        }

        private bool CheckAfterMap()
        {
            if (_robot.IsError || !_mapRead || !_lp.IsMapped)
            {
                LogObject.Error(Name, $"{Source} map failed");
                return false;
            }
            return true;
        }
    }
}
