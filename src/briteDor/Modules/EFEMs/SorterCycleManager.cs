/*
 * Prepares a sorter cycle that moves wafers from a source load port to a destination load port,
 * optionally through pass-through modules. Start resets state, parses the stations, reads blade
 * enables and the cycle count from system configuration, starts a load-foup routine on each docked
 * port, and then starts the routine runner. Monitor refreshes CycleMoveTime from the time Start
 * recorded. The pick, place, swap and load routines are built once in the constructor, around the
 * single robot device fetched there.
 */
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using briteDor.FSM;
using briteDor.Modules.EFEMs.Routine;
using briteDor.Modules.LPs;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using System.Collections.Generic;
using Aitex.Core.Common;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Device;



namespace briteDor.Modules.EFEMs
{
    public class SorterCycleManager : ModuleRoutineBase, IRoutine
    {
        private LoadPortBaseDevice m_destlp = null;
        RobotBaseDevice m_robot = null;
        private LoadPortBaseDevice m_sourcelp = null;
        private double elapsedTime = 0;
        private double lastTime = 0;
        private int WaferCount = 0;
        public int TransferCount { get { return WaferCount; } }
        public int CycleCount { get { return CycleCounter; } }
        private int CycleCounter = 0;
        private DateTime _cycleStartTime;
        private ModuleName _originStation;
        private ModuleName _toStation;
        public ModuleName OriginStation { get { return _originStation; } }
        public ModuleName ToStation { get { return _toStation; } }
        /// <summary>
        /// Refilled on every Start from objs[2], in the order the names were given.
        /// </summary>
        private List<ModuleName> _lstPassThrough = new List<ModuleName>();
        public double CycleMoveTime { get; private set; }
        public int CycleWaferCount { get; set; }
        private IEfemPickRoutine m_pickRoutine = null;
        private IEfemPlaceRoutine m_placeRoutine = null;
        private SwapRoutine m_swaproutine = null;
        private LoadFoupRoutine m_sourceLoadRoutine = null;
        private LoadFoupRoutine m_destLoadRoutine = null;
        private UnloadFoupRoutine m_sourceUnloadRoutine = null;
        private UnloadFoupRoutine m_destUnloadRoutine = null;
        /// <summary>
        /// Reset to zero by Clear, then re-read from the Process.CycleCount configuration value
        /// during Start.
        /// </summary>
        private int _cycleTaskCount;
        private int _cycleTaskRunningCounter;
        private bool _isLowerArmEnable = true;
        private bool _isUpperArmEnable = true;
        string Name = "Cycle";

        public enum CycleStep
        {
            DestLoad,
            DestUnload,
            SourceLoad,
            SourceUnload,

            Pick,
            Place,
            Swap,
        }

        public SorterCycleManager() : base(ModuleName.System)
        {
            m_robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            initRoutines();
            _cycleStartTime = System.DateTime.Now;
        }

        private void initRoutines()
        {
            m_pickRoutine = new PickRoutine(ModuleName.System, m_robot);
            m_placeRoutine = new PlaceRoutine(ModuleName.System, m_robot);
            m_swaproutine = new SwapRoutine(ModuleName.System, m_robot);
            m_sourceLoadRoutine = new LoadFoupRoutine(ModuleName.System);
            m_destLoadRoutine = new LoadFoupRoutine(ModuleName.System);
        }

        /// <summary>
        /// Expects objs as [source ModuleName, destination ModuleName, string[] pass-through
        /// names]; any pass-through name that does not parse as a ModuleName fails the start before
        /// the robot or load ports are touched.
        /// </summary>
        public RState Start(params object[] objs)
        {
            Reset();

            ModuleName lp_source = (ModuleName)objs[0];
            ModuleName lp_dest = (ModuleName)objs[1];
            string[] passThroughs = (string[])objs[2];

            _originStation = lp_source;
            _toStation = lp_dest;

            _lstPassThrough.Clear();
            foreach (var p in passThroughs)
            {
                ModuleName tempName;
                if (!Enum.TryParse<ModuleName>(p, out tempName))
                    return RState.Failed;
                _lstPassThrough.Add(tempName);
            }

            // Clear zeroes _cycleTaskCount, but the configured value is read again below, so the
            // cycle runs with the configured count.
            Clear();
            // Forces the robot's busy flag off before any routine is started.
            m_robot.IsBusy = false;

            _isLowerArmEnable = SC.GetValue<bool>($"Robot.Blade1Enable");
            _isUpperArmEnable = SC.GetValue<bool>($"Robot.Blade2Enable");
            // At least one blade must be enabled; with both disabled, Start fails here after Clear
            // has already reset the counters.
            if (!_isLowerArmEnable && !_isUpperArmEnable)
            {
                LogObject.Error(Name, "robot双臂都被禁止 无法使用");
                return RState.Failed;
            }

            _cycleTaskCount = SC.GetValue<int>($"Process.CycleCount");

            _cycleTaskRunningCounter = 0;
            // Both ends must be load ports; this is checked before the device lookups, so
            // GetDevice is only asked for load-port names.
            if (!ModuleHelper.IsLoadPort(lp_source) || !ModuleHelper.IsLoadPort(lp_dest))
            {
                LogObject.Error(Name, "传入的 起点LP或终点LP 名称有误 无法转化");
                return RState.Failed;
            }

            m_sourcelp = DEVICE.GetDevice<LoadPortBaseDevice>(lp_source.ToString());
            m_destlp = DEVICE.GetDevice<LoadPortBaseDevice>(lp_dest.ToString());
            // A load routine starts only on a port whose foup is already docked; an undocked port
            // is passed over without error.
            if (m_sourcelp.DockState == Aitex.Sorter.Common.FoupDockState.Docked)
            {
                m_sourceLoadRoutine._chamber = _originStation;
                if (m_sourceLoadRoutine.Start() == RState.Failed)
                {
                    {
                        LogObject.Error(Name, "起点LP的Load操作无法执行");
                        return RState.Failed;
                    }
                }
            }

            // When source and destination are the same device, only the source load runs, so one
            // port is not loaded twice in a single start.
            if (m_sourcelp.Name != m_destlp.Name && m_destlp.DockState == Aitex.Sorter.Common.FoupDockState.Docked)
            {
                m_destLoadRoutine._chamber = _toStation;
                if (m_destLoadRoutine.Start() == RState.Failed)
                {
                    {
                        LogObject.Error(Name, "终点LP的Load操作无法执行");
                        return RState.Failed;
                    }
                }
            }
            // Taken again after the load routines start, so CycleMoveTime counts from the runner
            // start rather than from construction.
            _cycleStartTime = DateTime.Now;
            return Runner.Start(ModuleName.System, "Cycle Start");
        }

        public RState Monitor()
        {
            // Elapsed seconds since Start; for example, polling 90 seconds after Start gives 90.0.
            CycleMoveTime = (DateTime.Now - _cycleStartTime).TotalSeconds;

            return RState.End;
        }

        /// <summary>
        /// Zeroes the per-start task counters and the wafer count reported through CycleWaferCount.
        /// </summary>
        private void Clear()
        {
            _cycleTaskCount = 0;
            _cycleTaskRunningCounter = 0;
            CycleWaferCount = 0;
        }

        public void Abort()
        {
        }


        private bool IsRobotFull()
        {
            return true;
        }
        private bool IsRobotEmpty()
        {
            return true;
        }
    }
}
