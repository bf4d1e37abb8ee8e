/*
 * Runs a repeatable wafer transfer cycle for an EFEM robot. Wafers found in a source load port are
 * carried, in list order, through optional pass-through stations (aligners, load locks, buffers,
 * turnover stations) to the same slots of a destination load port, and the direction can then
 * reverse for a configured number of passes. Start validates its arguments, starts loading both
 * FOUPs and builds the stage list; the owner then polls Monitor. Monitor waits until both ports
 * are mapped and loaded and tags the source wafers once through PrepareTask; after that, each scan
 * advances the flipper bookkeeping and then the robot. Progress lives in WaferManager's wafer
 * records (E90 status, next station, destination) plus per-slot flipper lists indexed by each
 * wafer's origin slot.
 */
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices;
using briteDor.Devices.FLP;
using briteDor.FSM;
using briteDor.Modules.EFEMs.Routine;
using briteDor.Modules.FLP;
using briteDor.Modules.LPs;
using briteDor.tool;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using System.Collections.Generic;
using System.Linq;
using SCCore = Aitex.Core.RT.SCCore;
using DataCenter = Common.DataCenter;

namespace briteDor.Modules
{
    /// <summary>
    /// Follows the routine contract: Start returns Failed or Running, Monitor is polled and reports
    /// Running until the passes finish (End) or a step fails (Failed), and Abort forces End.
    /// </summary>
    public class AutoCycle : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Origin and target load ports of the current pass; CheckDone swaps them between passes,
        /// so on the second pass wafers travel back from the original destination.
        /// </summary>
        private ModuleName _source = ModuleName.EFEM;
        private ModuleName _destination = ModuleName.EFEM;
        /// <summary>
        /// Resolved once in Start from the parsed names; LPTaskDone consults them only before the
        /// first PrepareTask, while cyclecreated is still false.
        /// </summary>
        private LoadPortBaseDevice m_sourcelp;
        private LoadPortBaseDevice m_destlp;
        /// <summary>
        /// Fetched by the name "Robot" in Start; CheckDone, EFEMRobotTask and the arm helpers
        /// dereference it, so Start must run before Monitor.
        /// </summary>
        RobotBaseDevice m_Robot = null;
        /// <summary>
        /// Number of wafers PrepareTask tagged in the current source; CheckDone finishes a pass
        /// when the destination holds this many COMPLETED wafers.
        /// </summary>
        private int cyclewafernum;
        /// <summary>
        /// Gate for Monitor: false until the ports are ready and PrepareTask has tagged the wafers;
        /// Start resets it to false.
        /// </summary>
        private bool cyclecreated = false;
        /// <summary>
        /// Count of finished passes, published as Process.CycleIndex; it also picks the buffer slot
        /// (CycleIndex % 10) in UpdateWaferNextStation.
        /// </summary>
        private int CycleIndex;

        private Queue<SchedulerEfemRobot.MoveItem> _moveQueue = new Queue<SchedulerEfemRobot.MoveItem>();
        private List<SchedulerEfemRobot.MoveItem> _efemMovingItems = new List<SchedulerEfemRobot.MoveItem>();

        /// <summary>
        /// One instance of each, created in Start and reused for every move; RunEFEMRobotTask polls
        /// them in pick, place, swap order.
        /// </summary>
        private PickRoutine m_pickRoutine = null;
        private PlaceRoutine m_placeRoutine = null;
        private SwapRoutine m_swapRoutine = null;
        /// <summary>
        /// Started in Start for each port and polled by LPTaskDone until the ports are mapped and
        /// loaded.
        /// </summary>
        private LoadFoupRoutine m_sourceLoadRoutine = null;
        private LoadFoupRoutine m_destLoadRoutine = null;
        SchedulerEfemRobot _efemRobot;
        
        /// <summary>
        /// Read from Robot.Blade1Enable and Robot.Blade2Enable in Start; Start refuses to run when
        /// both are false.
        /// </summary>
        private bool _isLowerArmEnable = true;
        private bool _isUpperArmEnable = true;
        string _name;
        /// <summary>
        /// Overall result returned by Start and Monitor; set to Failed by any failing step and to
        /// End by CheckDone's completion or by Abort.
        /// </summary>
        RState _cycleState;

        /// <summary>
        /// Per-slot stage of the source wafers, rebuilt by PrepareTask with 25 entries: Waiting
        /// where a wafer exists, None otherwise.
        /// </summary>
        private List<MovingStatus> _movingStatus = new List<MovingStatus>();
        /// <summary>
        /// Ordered pass-through stations; a wafer visits them in list order before going to its
        /// destination. It is the same list object supplied as the third Start argument.
        /// </summary>
        private List<ModuleName> _lstPass = new List<ModuleName>();
        /// <summary>
        /// Stage sequence used by NextStation: two Waiting entries, then one entry per station kind
        /// present in the pass list, in the fixed order align, process, cool, flip.
        /// </summary>
        private List<MovingStatus> _taskQueue = new List<MovingStatus>();

        /// <summary>
        /// Flip bookkeeping keyed by origin slot (0–24): _hasFlipper turns true once the flipper is
        /// seen turning with that wafer, and _flippertimes goes from 0 to 1 when the flipper is
        /// idle again; EFEMRobotTask picks from a turnover station only in that state.
        /// </summary>
        private List<bool> _hasFlipper = new List<bool>();
        private List<int> _flippertimes = new List<int>();
        /// <summary>
        /// Total passes; forced to 1 in Start when Process.CycleEnable is false. A value below 1
        /// still runs one pass, because CheckDone compares only after incrementing CycleIndex.
        /// </summary>
        private int cyclenumber = 0;
        
        /// <summary>
        /// Pass modules tagged by kind; Start fills it with Dictionary.Add, so a module named twice
        /// in the pass list throws ArgumentException there.
        /// </summary>
        private Dictionary<ModuleName,ModuleType> module2type = new Dictionary<ModuleName, ModuleType>();

        /// <summary>
        /// Kind tags stored in module2type; load locks are tagged PM.
        /// </summary>
        enum ModuleType
        {
            Align,Flip,Cool,PM,
        }
        enum EFEMCycle
        {
            start,
            End,
        }

        /// <summary>
        /// Registers getters rather than values for cyclenumber and CycleIndex, so the published
        /// data follows the fields as Start and CheckDone change them.
        /// </summary>
        public AutoCycle(ModuleName module) : base(module)
        {
            _name = "AutoCycle";
            _cycleState = RState.Init;

            cyclenumber = SCCore.SC.GetValue<int>("Process.CycleCount");
            DataCenter.DATA.Subscribe("Process.cyclenumber", () => cyclenumber);
            DataCenter.DATA.Subscribe("Process.CycleIndex", () => CycleIndex);
        }

        #region startCycle
        /// <summary>
        /// Expects exactly three arguments: the source module name, the destination module name
        /// (both parsed from their ToString text) and a List&lt;ModuleName&gt; of pass stations.
        /// Any other length leaves the routine Failed.
        /// </summary>
        public RState Start(params object[] objs)
        {
            m_Robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");

            CycleIndex = 0;


            // Disabled cycling means one pass. The configured count is read again here, so a
            // change between runs takes effect.
            if (!SCCore.SC.GetValue<bool>("Process.CycleEnable"))
                cyclenumber = 1;
            else
                cyclenumber = SCCore.SC.GetValue<int>("Process.CycleCount");
            LogObject.Info("Cycle", string.Format("cycle圈数:{0}", cyclenumber));


            if (objs.Length == 3)//0 start modulename 1 end modulename 2 Pass Modulename collection
            {
                // Enum.TryParse accepts a ModuleName name or its numeric text; a failure ends
                // Start before any device lookup.
                if (!Enum.TryParse(objs[0].ToString(), out _source))
                {
                    LogObject.Error(_name, string.Format("{0} is invalid ModuleName, source undefined", objs[0]));
                    _cycleState = RState.Failed;
                    return _cycleState;
                }

                if (!Enum.TryParse(objs[1].ToString(), out _destination))
                {
                    LogObject.Error(_name, string.Format("{0} is invalid ModuleName, destination undefined", objs[1]));
                    _cycleState = RState.Failed;
                    return _cycleState;
                }
                 // Both names must resolve to load port devices registered under those names,
                 // because IsPlacement is read right after.
                 m_sourcelp = DEVICE.GetDevice<LoadPortBaseDevice>(_source.ToString());
                 m_destlp = DEVICE.GetDevice<LoadPortBaseDevice>(_destination.ToString());

                // Each FOUP must be sitting on its port; each load routine is started only after
                // its own port passes this check.
                if (!m_sourcelp.IsPlacement)
                {
                    LogObject.Error(_name, string.Format("{0} is not Placed", m_sourcelp));
                    return RState.Failed;
                }
                m_sourceLoadRoutine = new LoadFoupRoutine(_source);
                m_sourceLoadRoutine.Start();
                if (!m_destlp.IsPlacement)
                {
                    LogObject.Error(_name, string.Format("{0} is not Placed", m_destlp));
                    return RState.Failed;
                }
                m_destLoadRoutine = new LoadFoupRoutine(_destination);
                m_destLoadRoutine.Start();
                // Rebuilt on every Start so stages from an earlier pass list do not carry over.
                _taskQueue = new List<MovingStatus>();

                _taskQueue.Add(MovingStatus.Waiting);

                List<ModuleName> passModules = ((List<ModuleName>)objs[2]);
                module2type.Clear();

                // This is a cast, not a copy, so the caller's list and its order become the route.
                _lstPass = ((List<ModuleName>)objs[2]);
                _lstPass.ForEach(x => LogObject.Info("cycle", string.Format("Module=>{0}", x)));

                _taskQueue.Add(MovingStatus.Waiting);
                m_pickRoutine = new PickRoutine(ModuleName.System);
                m_placeRoutine = new PlaceRoutine(ModuleName.System);
                m_swapRoutine = new SwapRoutine(ModuleName.System);
                _isLowerArmEnable = SCCore.SC.GetValue<bool>("Robot.Blade1Enable");
                _isUpperArmEnable = SCCore.SC.GetValue<bool>("Robot.Blade2Enable");
                if (!_isLowerArmEnable && !_isUpperArmEnable)
                {
                    LogObject.Error(_name, "Robot both cannot Work");
                    return RState.Failed;
                }

                // Stage entries are added per kind, not per module and not in pass-list order; for
                // example, pass list [buffer, aligner] still yields Waiting, Waiting, WaitAlign,
                // WaitCool.
                if (passModules.Exists(x => ModuleHelper.IsAligner(x)))
                {
                    _taskQueue.Add(MovingStatus.WaitAlign);
                    passModules.FindAll(x => ModuleHelper.IsAligner(x)).ForEach(x => module2type.Add(x, ModuleType.Align));
                }
                if (passModules.Exists(x => ModuleHelper.IsLoadLock(x)))
                {
                    _taskQueue.Add(MovingStatus.WaitProcess);
                    passModules.FindAll(x => ModuleHelper.IsLoadLock(x)).ForEach(x => module2type.Add(x, ModuleType.PM));
                }
                if (passModules.Exists(x => ModuleHelper.IsBuffer(x)))
                {
                    _taskQueue.Add(MovingStatus.WaitCool);
                    passModules.FindAll(x => ModuleHelper.IsBuffer(x)).ForEach(x => module2type.Add(x, ModuleType.Cool));
                }
                if (passModules.Exists(x => ModuleHelper.IsTurnOverStation(x)))
                {
                    _taskQueue.Add(MovingStatus.WaitFlip);
                    passModules.FindAll(x => ModuleHelper.IsTurnOverStation(x)).ForEach(x => module2type.Add(x, ModuleType.Flip));
                }

                
                // Clearing the flag makes Monitor wait for the ports and call PrepareTask before
                // any robot move.
                cyclecreated = false;
                Reset();
                _cycleState = RState.Running;
            }
            else
            {
                LogObject.Error(_name, "illegal params length, cannot start");
                _cycleState = RState.Failed;
            }
            return _cycleState;
        }
        #endregion

        #region monitor cycle
        /// <summary>
        /// While Running, the first scans only poll the load ports; then PrepareTask runs once.
        /// After that each scan does the flipper bookkeeping before the robot work, so a finished
        /// flip counts toward the robot's choice in the same scan.
        /// </summary>
        public RState Monitor()
        {
            if (_cycleState == RState.Running)
            {
                //判断可以做CyclePrepare//
                if (!cyclecreated)
                {
                    // Until both ports are ready, or after a load failure, the scan ends here and
                    // no robot work is attempted.
                    if (!LPTaskDone())
                        return _cycleState;
                    PrepareTask();
                }

                RunOtherTask();
                RunEFEMRobotTask();
            }
            return _cycleState;
        }
        #endregion

        #region check done
        /// <summary>
        /// Judges completion only while the robot reports ready, that is, between moves. It first
        /// marks the wafer at the last place target COMPLETED when that slot is its recorded
        /// destination, then counts COMPLETED wafers at the destination port.
        /// </summary>
        public bool CheckDone()
        {
            if (m_Robot.IsReady())
            {
                var placed = WaferManager.Instance.GetWafer(m_placeRoutine.Station, m_placeRoutine.Slot);
                if (placed != null && placed.DestinationStation == (int)m_placeRoutine.Station && placed.DestinationSlot == m_placeRoutine.Slot) placed.SubstE90Status = EnumE90Status.COMPLETED;
                WaferInfo[] destWafers = WaferManager.Instance.GetWafers(_destination);
                // Example with cyclenumber 2 and three wafers: when the third COMPLETED wafer
                // lands, CycleIndex goes from 0 to 1, the ports swap and PrepareTask re-tags the
                // three wafers INPROCESS, so the count drops back. When all three are back,
                // CycleIndex reaches 2 and the method returns true.
                if (destWafers.ToList().FindAll(wafer => !wafer.IsEmpty && wafer.SubstE90Status == EnumE90Status.COMPLETED).Count() == cyclewafernum)
                {
                    CycleIndex++;
                    if (CycleIndex >= cyclenumber)
                    {
                        return true;
                    }
                    else//翻转重测
                    {
                        // Reverses the direction: the wafers now in the destination become the
                        // source, and PrepareTask gives each the same slot number on the original
                        // source as its destination.
                        ModuleName temp = _destination;
                        _destination = _source;
                        _source = temp;

                        PrepareTask();
                    }
                }
            }
            return false;
        }
        #endregion

        #region 等待Lp Load Done
        /// <summary>
        /// Returns true when each port involved is already mapped and loaded, or its load routine
        /// reports something other than Running, Failed or Timeout. Failed or Timeout sets the
        /// cycle Failed and returns false. The destination is skipped when it is the same port as
        /// the source.
        /// </summary>
        public bool LPTaskDone()
        {
            if (!m_sourcelp.IsMapped || !m_sourcelp.IsLoaded)
            {
                if (m_sourceLoadRoutine.Monitor() == RState.Failed || m_sourceLoadRoutine.Monitor() == RState.Timeout)
                {
                    LogObject.Error(_name, string.Format("{0} Load Failed or Timeout", _source));
                    _cycleState = RState.Failed;
                    return false;
                }
                if (m_sourceLoadRoutine.Monitor() == RState.Running)
                    return false;
            }
            if (_source != _destination && (!m_destlp.IsMapped || !m_destlp.IsLoaded))
            {
                if (m_destLoadRoutine.Monitor() == RState.Failed || m_destLoadRoutine.Monitor() == RState.Timeout)
                {
                    LogObject.Error(_name, string.Format("{0} Load Failed or Timeout", _destination));
                    _cycleState = RState.Failed;
                    return false;
                }
                if (m_destLoadRoutine.Monitor() == RState.Running)
                    return false;
            }
            return true;
        }
        #endregion

        #region onetime per cycle
        /// <summary>
        /// Scans slots 0–24 of the source and tags each wafer found for this pass. Its destination
        /// is the same slot number on the destination port; wafers in slots 0 and 3, for example,
        /// give cyclewafernum 2 and destinations slot 0 and slot 3. The flipper lists and
        /// _movingStatus are rebuilt to 25 entries so they can be indexed by slot.
        /// </summary>
        public void PrepareTask()
        {
            LogObject.Info(_name, "建立传送任务 确认需要传送的晶圆信息");
            cyclewafernum = 0;
            _hasFlipper.Clear();
            _flippertimes.Clear();
            _movingStatus.Clear();
            for (int i = 0; i < 25; i++)
            {
                _hasFlipper.Add(false);
                _flippertimes.Add(0);
                if (WaferManager.Instance.CheckHasWafer(_source, i))
                {
                    cyclewafernum++;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(_source, i);
                    // INPROCESS is the status GetFirstWafer and UpdateWaferNextStation select on;
                    // CheckDone later counts the COMPLETED ones.
                    wafer.SubstE90Status = EnumE90Status.INPROCESS;
                    wafer.DestinationStation = (int)_destination;
                    wafer.DestinationSlot = i;
                    wafer.IsChecked = false;
                    // Process status starts as InsideFinished; UpdateWaferNextStation switches the
                    // source wafers to Running.
                    WaferManager.Instance.UpdateWaferProcessStatus(_source, i, EnumWaferProcessStatus.InsideFinished);
                    _movingStatus.Add(MovingStatus.Waiting);
                }
                else
                {
                    _movingStatus.Add(MovingStatus.None);
                }
            }
            cyclecreated = true;
        }
        #endregion

        #region efem
        /// <summary>
        /// Starts at most one robot move, chosen by what the arms hold: nothing, both arms or one
        /// arm. It returns the started routine's state, Failed for a situation it cannot resolve,
        /// or Running when the robot is busy or no listed station kind matched. In that last case
        /// nothing starts and the next scan tries again.
        /// </summary>
        public RState EFEMRobotTask()
        {
            if (m_Robot.IsReady())
            {
                LogObject.Info("cycle", "robot is Idle,prepare to have the Robot's Task");
                if (IsRobotEmpty())
                {
                    LogObject.Info("cycle", "手臂全空");
                    // Source wafers take priority over pass stations, and an empty robot picks
                    // with blade A in both cases.
                    var moveSource = GetFirstWafer(new List<ModuleName>() { _source }, EnumE90Status.INPROCESS);
                    if (moveSource != null)
                    {
                        LogObject.Info("cycle", "开始Pick from LP");
                        m_pickRoutine.Source = _source;
                        m_pickRoutine.Slot = moveSource.Slot;
                        m_pickRoutine.Blade = Hand.A;
                        return m_pickRoutine.Start();
                    }

                    // Pass stations are searched in route order for the first INPROCESS wafer;
                    // GetFirstWafer sets its Station, so the cast below names the module it was
                    // found in.
                    moveSource = GetFirstWafer(_lstPass, EnumE90Status.INPROCESS);
                    if (moveSource != null)
                    {
                        LogObject.Info("cycle", "开始Pick from Pass");
                        m_pickRoutine.Blade = Hand.A;

                        LogObject.Info("cycle", string.Format("确定station => {0}", moveSource.Station));
                        m_pickRoutine.Source = (ModuleName)moveSource.Station;

                        LogObject.Info("cycle", string.Format("确定slot => {0}", moveSource.Slot));
                        m_pickRoutine.Slot = moveSource.Slot;
                        if (ModuleHelper.IsLoadPort(m_pickRoutine.Source))
                        {
                            return m_pickRoutine.Start();
                        }
                        if (ModuleHelper.IsCoolingBuffer(m_pickRoutine.Source))
                        {
                            return m_pickRoutine.Start();
                        }
                        if (ModuleHelper.IsLoadLock(m_pickRoutine.Source))
                        {
                            return m_pickRoutine.Start();
                        }
                        // A wafer on a turnover station is picked only after its flip finished
                        // (_hasFlipper true and _flippertimes 1, both set by RunOtherTask) and the
                        // flipper is idle.
                        if (ModuleHelper.IsTurnOverStation(m_pickRoutine.Source) && _hasFlipper[moveSource.OriginSlot] == true && _flippertimes[moveSource.OriginSlot] == 1 && Singleton<RouteManager1>.Instance.GetFlipper().IsIdle)
                        {
                            return m_pickRoutine.Start();
                        }
                        if (ModuleHelper.IsAligner(m_pickRoutine.Source))
                        {
                            return m_pickRoutine.Start();
                        }
                        if (ModuleHelper.IsBuffer(m_pickRoutine.Source))
                        {
                            return m_pickRoutine.Start();
                        }
                    }
                }
                else
                {
                    if (IsRobotFull())//机械手上有两片
                    {
                        LogObject.Info("cycle", "手臂全满");
                        // With both arms loaded, the wafer on arm 0 is placed first with blade A.
                        // If its next slot is already occupied, neither arm can take that wafer,
                        // so the cycle fails.
                        var wafer = WaferManager.Instance.GetWafer(ModuleName.Robot, 0);
                        if (WaferManager.Instance.CheckHasWafer((ModuleName)wafer.NextStation, wafer.NextStationSlot))
                        {
                            LogObject.Error("System", "下一步有wafer 而手臂全满");
                            return RState.Failed;
                        }
                        m_placeRoutine.Blade = Hand.A;
                        m_placeRoutine.Station = (ModuleName)wafer.NextStation;
                        m_placeRoutine.Slot = wafer.NextStationSlot;

                        // Load ports and load locks are placed into only when the device reports
                        // that transfer is enabled; otherwise nothing starts and the check repeats
                        // next scan.
                        if (ModuleHelper.IsLoadPort(m_placeRoutine.Station))
                        {
                            var lp = DEVICE.GetDevice<LoadPortBaseDevice>(m_placeRoutine.Station.ToString());
                            if (lp.IsEnableTransferWafer(out string err))
                            {
                                return m_placeRoutine.Start();
                            }
                        }
                        if (ModuleHelper.IsCoolingBuffer(m_placeRoutine.Station))
                        {
                            return m_placeRoutine.Start(null);
                        }
                        if (ModuleHelper.IsAligner(m_placeRoutine.Station))
                        {
                            return m_placeRoutine.Start(null);
                        }
                        if (ModuleHelper.IsLoadLock(m_placeRoutine.Station))
                        {
                            var ll = DEVICE.GetDevice<LoadLockDevice>(m_placeRoutine.Station.ToString());
                            if (ll.IsEnableTransferWafer(out string err))
                            {
                                return m_placeRoutine.Start();
                            }
                        }
                        if (ModuleHelper.IsTurnOverStation(m_placeRoutine.Station))
                        {
                            return m_placeRoutine.Start();
                        }
                    }
                    else//机械手上有一片
                    {
                        // With one arm loaded, GetFirstWafer over the robot returns that wafer,
                        // with Slot as the arm index (0 or 1).
                        LogObject.Info("cycle", "手臂一只手wafer 一只手空");
                        var moveSource = GetFirstWafer(new List<ModuleName>() { ModuleName.Robot }, EnumE90Status.INPROCESS);
                        if (moveSource == null)
                        {
                            LogObject.Error(_name, "未能获取手臂wafer信息");
                            return RState.Failed;
                        }
                        //if: 放这个
                        if (WaferManager.Instance.CheckNoWafer((ModuleName)moveSource.NextStation, moveSource.NextStationSlot))
                        {
                            // Here the arm index is cast straight to Hand, while the swap branch
                            // maps 0 to A and any other index to B.
                            m_placeRoutine.Blade = (Hand)moveSource.Slot;
                            m_placeRoutine.Station = (ModuleName)moveSource.NextStation;
                            m_placeRoutine.Slot = moveSource.NextStationSlot;


                            if (ModuleHelper.IsLoadPort(m_placeRoutine.Station))
                            {
                                var lp = DEVICE.GetDevice<LoadPortBaseDevice>(m_placeRoutine.Station.ToString());
                                if (lp.IsEnableTransferWafer(out string err))
                                {
                                    return m_placeRoutine.Start();
                                }
                            }
                            if (ModuleHelper.IsCoolingBuffer(m_placeRoutine.Station))
                            {
                                return m_placeRoutine.Start();
                            }
                            if (ModuleHelper.IsAligner(m_placeRoutine.Station))
                            {
                                return m_placeRoutine.Start();
                            }
                            if (ModuleHelper.IsLoadLock(m_placeRoutine.Station))
                            {
                                var ll = DEVICE.GetDevice<LoadLockDevice>(m_placeRoutine.Station.ToString());
                                if (ll.IsEnableTransferWafer(out string err))
                                {
                                    return m_placeRoutine.Start();
                                }
                            }
                            if (ModuleHelper.IsBuffer(m_placeRoutine.Station))
                            {
                                var cb = DEVICE.GetDevice<SimpleBuffer>(m_placeRoutine.Station.ToString());
                                return m_placeRoutine.Start();
                            }
                            if (ModuleHelper.IsTurnOverStation(m_placeRoutine.Station))
                            {
                                return m_placeRoutine.Start();
                            }
                        }
                        else//swap//不太可能
                        {
                            // The target slot is occupied, so a swap is used. A load port target
                            // fails the cycle; for a load lock the swap still waits for its
                            // transfer permission.
                            if (ModuleHelper.IsLoadPort((ModuleName)moveSource.NextStation))
                            {
                                LogObject.Error(_name, "目标loadport 不可能swap");
                                return RState.Failed;
                            }
                            m_swapRoutine.Source = (ModuleName)moveSource.NextStation;
                            m_swapRoutine.Slot = moveSource.NextStationSlot;

                            // Explicit mapping of the loaded arm: index 0 places with A, any other
                            // index with B.
                            if (moveSource.Slot == 0)//move 是A手
                            {
                                m_swapRoutine.PlaceBlade = Hand.A;
                            }
                            else
                            {
                                m_swapRoutine.PlaceBlade = Hand.B;
                            }

                            if (ModuleHelper.IsCoolingBuffer(m_swapRoutine.Source))
                            {
                                return m_swapRoutine.Start();
                            }
                            if (ModuleHelper.IsAligner(m_swapRoutine.Source))
                            {
                                return m_swapRoutine.Start();
                            }
                            if (ModuleHelper.IsBuffer(m_swapRoutine.Source))
                            {
                                return m_swapRoutine.Start();
                            }
                            if (ModuleHelper.IsLoadLock(m_swapRoutine.Source))
                            {
                                var ll = DEVICE.GetDevice<LoadLockDevice>(m_swapRoutine.Source.ToString());
                                if (ll.IsEnableTransferWafer(out string err))
                                {
                                    return m_swapRoutine.Start();
                                }
                            }
                            if (ModuleHelper.IsTurnOverStation(m_swapRoutine.Source))
                            {
                                return m_swapRoutine.Start();
                            }
                        }
                    }
                }
            }
            return RState.Running;
        }
        #endregion

        #region efem private
        /// <summary>
        /// Robot slots 0 and 1 are the two arms; both must be free for the robot to count as empty,
        /// and both loaded for IsRobotFull.
        /// </summary>
        bool IsRobotEmpty()
        {
            return WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0) && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);
        }


        bool IsRobotFull()
        {
            return WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1);
        }

        /// <summary>
        /// Walks the modules in the given order and each module's slots in array order, returning
        /// the first non-empty wafer with the requested E90 status, or null. It writes the queried
        /// module into wafer.Station, so callers can cast Station back to the module they searched.
        /// </summary>
        WaferInfo GetFirstWafer(List<ModuleName> modules, EnumE90Status estatus)
        {
            foreach (var station in modules)
            {
                var wafers = WaferManager.Instance.GetWafers(station);
                foreach (var wafer in wafers)
                {
                    if (!wafer.IsEmpty && wafer.SubstE90Status == estatus)
                    {
                        wafer.Station = (int)station;
                        return wafer;
                    }
                }
            }
            return null;
        }
        #endregion

        #region Robot operation
        /// <summary>
        /// Pick path driven by _movingStatus: takes the lowest slot still Waiting and picks it with
        /// blade A when arm 0 is free, otherwise with blade B when arm 1 is free. Only the blade B
        /// branch advances that slot's status, and only when the pick started Running.
        /// </summary>
        public void GetWaferFromLP()
        {
            if (m_Robot.IsIdle)
            {
                if (WaferManager.Instance.CheckNoWafer(m_Robot.Module, 0))
                {
                    if (_movingStatus.Exists(x => x == MovingStatus.Waiting))
                    {
                        int index = _movingStatus.FindIndex(x => x == MovingStatus.Waiting);
                        m_pickRoutine.Source = _source;
                        m_pickRoutine.Slot = index;
                        m_pickRoutine.Blade = Hand.A;
                        m_pickRoutine.Start();
                    }
                }
                else if (WaferManager.Instance.CheckNoWafer(m_Robot.Module, 1))
                {
                    if (_movingStatus.Exists(x => x == MovingStatus.Waiting))
                    {
                        int index = _movingStatus.FindIndex(x => x == MovingStatus.Waiting);
                        m_pickRoutine.Source = _source;
                        m_pickRoutine.Slot = index;
                        m_pickRoutine.Blade = Hand.B;
                        if (m_pickRoutine.Start() == RState.Running)
                        {
                            _movingStatus[index] = NextStation(MovingStatus.Waiting);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Arm 0 loaded gives B, otherwise arm 1 loaded gives A, otherwise AB. With both arms
        /// loaded it still returns B, so the result alone does not show a full robot.
        /// </summary>
        public Hand GetFreeHand()
        {
            if (WaferManager.Instance.CheckHasWafer(m_Robot.Module, 0))
            {
                return Hand.B;
            }
            else if (WaferManager.Instance.CheckHasWafer(m_Robot.Module, 1))
            {
                return Hand.A;
            }
            return Hand.AB;
        }

        /// <summary>
        /// Returns the entry after the first match in _taskQueue. With [Waiting, Waiting,
        /// WaitAlign, WaitCool], Waiting maps to Waiting and WaitAlign to WaitCool; WaitCool, the
        /// last entry, indexes past the end and List throws ArgumentOutOfRangeException. An input
        /// not in the list logs an error, fails the cycle and returns None.
        /// </summary>
        public MovingStatus NextStation(MovingStatus currentStation)
        {
            if (_taskQueue.Exists(x => x == currentStation))
            {
                return _taskQueue[_taskQueue.FindIndex(x => x == currentStation) + 1];
            }
            else
            {
                LogObject.Error(_name, string.Format("meet unknown Status:{0}", currentStation));
                _cycleState = RState.Failed;
                return MovingStatus.None;
            }
        }

        /// <summary>
        /// Polls pick, place and swap in that order. The first one still Running ends the scan,
        /// Failed or Timeout fails the cycle, and any other result lets the checks continue. Only
        /// when none is busy does it test completion and, if the robot is ready, refresh the next
        /// stations before choosing a move, so the routing uses positions after the last move.
        /// </summary>
        public void RunEFEMRobotTask()
        {
            try
            {
                var ret = m_pickRoutine.Monitor();
                switch (ret)
                {
                    case RState.Running:
                        _cycleState = RState.Running;
                        return;
                    case RState.Failed:
                    case RState.Timeout:
                        LogObject.Error(_name, "pick失败");
                        _cycleState = RState.Failed;
                        return;
                }

                ret = m_placeRoutine.Monitor();
                switch (ret)
                {
                    case RState.Running:
                        _cycleState = RState.Running;
                        return;
                    case RState.Failed:
                    case RState.Timeout:
                        LogObject.Error(_name, "place失败");
                        _cycleState = RState.Failed;
                        return;
                }

                ret = m_swapRoutine.Monitor();
                switch (ret)
                {
                    case RState.Running:
                        _cycleState = RState.Running;
                        return;
                    case RState.Failed:
                    case RState.Timeout:
                        LogObject.Error(_name, "swap失败");
                        _cycleState = RState.Failed;
                        return;
                }

                if (CheckDone())
                {
                    _cycleState = RState.End;
                    return;
                }
                if (m_Robot.IsReady())
                {
                    UpdateWaferNextStation();
                    switch (EFEMRobotTask())
                    {
                        case RState.Failed:
                        case RState.Timeout:
                            _cycleState = RState.Failed;
                            break;
                    }
                }
            }

            catch (Exception e)
            {
                // Any exception from the routines or wafer lookups ends the cycle as Failed
                // instead of escaping Monitor.
                LogObject.Error("cycle", string.Format("Cycle Exception: {0},Site:{1}|Source:{2}", e.Message, e.TargetSite, e.Source));
                _cycleState = RState.Failed;
            }
        }

        #region flipper run


        /// <summary>
        /// Drives Flipper1 and records, per origin slot, whether the wafer on it was turned.
        /// Monitor calls this only after PrepareTask has sized the lists to 25, so OriginSlot must
        /// be 0–24.
        /// </summary>
        public void RunOtherTask()
        {
            // Trace for a wafer from slot 4: it arrives with _flippertimes[4]=0 and
            // _hasFlipper[4]=false, so TurnOver is posted. A later scan sees Turning and sets
            // _hasFlipper[4]. Once the flipper is Idle again, _flippertimes[4] becomes 1, which
            // lets EFEMRobotTask pick the wafer up.
            if(_lstPass.Contains(ModuleName.Flipper1) && Singleton<RouteManager1>.Instance.GetFlipper().State == FlipperState.Idle && WaferManager.Instance.CheckHasWafer(ModuleName.Flipper1,0))
            {
                var wafer = WaferManager.Instance.GetWafer(ModuleName.Flipper1, 0);
                if(_flippertimes[wafer.OriginSlot] < 1 && _hasFlipper[wafer.OriginSlot] ==false)
                {

                    LogObject.Info("Cycle", string.Format("Flipper上有wafer且未翻面 可以旋转 Slot:{0}|hasFlip:{1}", wafer.OriginSlot, _hasFlipper[wafer.OriginSlot]));
                    Singleton<RouteManager1>.Instance.GetFlipper().PostMsg<FlipperEntity.FlipperMSG>(FlipperEntity.FlipperMSG.TurnOver);
                }
            }




            // Seeing the Turning state with a wafer loaded is what marks the slot as flipped; the
            // flag is set again on each scan while turning.
            if(Singleton<RouteManager1>.Instance.GetFlipper().State == FlipperState.Turning && WaferManager.Instance.CheckHasWafer(ModuleName.Flipper1, 0))
            {
                var wafer = WaferManager.Instance.GetWafer(ModuleName.Flipper1, 0);
                _hasFlipper[wafer.OriginSlot] = true;
                

            }

            if(Singleton<RouteManager1>.Instance.GetFlipper().State == FlipperState.Idle && WaferManager.Instance.CheckHasWafer(ModuleName.Flipper1, 0))
            {
                var wafer = WaferManager.Instance.GetWafer(ModuleName.Flipper1, 0);
                if(_hasFlipper[wafer.OriginSlot]==true && _flippertimes[wafer.OriginSlot]==0)
                {
                    _flippertimes[wafer.OriginSlot] = 1;
                }
               // Moves a slot counted once but no longer flagged to 2, which keeps the turnover
               // pick condition in EFEMRobotTask from matching it.
               if(_hasFlipper[wafer.OriginSlot]==false && _flippertimes[wafer.OriginSlot]==1)
                {
                    _flippertimes[wafer.OriginSlot] = 2;
                }

            }
        }
        #endregion

        #region update the Wafer Status
        /// <summary>
        /// Recomputes NextStation and NextStationSlot for each INPROCESS wafer from the route.
        /// Source wafers go to the first pass station, a wafer on pass station i goes to station
        /// i+1, and one on the last station goes to its destination slot. When there are no pass
        /// stations, source wafers go straight to their destination. Buffers use slot CycleIndex %
        /// 10 and every other station uses slot 0.
        /// </summary>
        private void UpdateWaferNextStation()
        {
            WaferInfo[] infos = WaferManager.Instance.GetWafers(_source);
            LogObject.Info("cycle", "更新LP wafer下一刻状态");
            foreach (var info in infos)
            {
                if (!info.IsEmpty && info.SubstE90Status == EnumE90Status.INPROCESS)
                {
                    LogObject.Info("cycle", string.Format("LP waferInfo:{0}|{1}", info.OriginStation, info.OriginSlot));
                    if (_lstPass.Count != 0)
                    {
                        info.NextStation = (int)_lstPass[0];
                        int nextSlot = 0;
                        if (ModuleHelper.IsBuffer((ModuleName)info.NextStation))
                            nextSlot = CycleIndex % 10;
                        info.NextStationSlot = nextSlot;
                        LogObject.Info("cycle", string.Format("buffer cycle waferInfo:{0}|{1}", info.NextStation, info.NextStationSlot));
                        // Source wafers are marked Running here; the pass-station loop below
                        // leaves process status unchanged.
                        WaferManager.Instance.UpdateWaferProcessStatus((ModuleName)info.Station, info.Slot, EnumWaferProcessStatus.Running);
                    }
                    else
                    {
                        info.NextStation = info.DestinationStation;
                        info.NextStationSlot = info.DestinationSlot;
                        WaferManager.Instance.UpdateWaferProcessStatus((ModuleName)info.Station, info.Slot, EnumWaferProcessStatus.Running);
                    }
                }
            }

            LogObject.Info("cycle", "更新Pass station wafer下一刻状态");

            // Example with pass list [aligner, buffer] and CycleIndex 3: a source wafer targets
            // aligner slot 0, the aligner's wafer targets buffer slot 3, and the wafer in buffer
            // slot 3 targets its destination.
            for (int i = 0; i < _lstPass.Count(); i++)
            {
                LogObject.Info("cycle", string.Format("Pass waferInfo => Pass index:{0} & Pass Module:{1}", i, _lstPass[i]));
                int slotnumber = 0;
                if (ModuleHelper.IsBuffer(_lstPass[i]))
                    slotnumber = CycleIndex % 10;
                // Only this one slot is inspected per station; for a buffer it is the slot chosen
                // from the current CycleIndex.
                WaferInfo info = WaferManager.Instance.GetWafer(_lstPass[i], slotnumber);
                LogObject.Info("cycle", string.Format("Pass waferInfo => Empty:{0}", info.IsEmpty));
                if (!info.IsEmpty && info.SubstE90Status == EnumE90Status.INPROCESS)
                {
                    LogObject.Info("cycle", string.Format("Pass waferInfo:{0}|0", _lstPass[i]));
                    if (i == _lstPass.Count - 1)
                    {
                        info.NextStation = info.DestinationStation;
                        info.NextStationSlot = info.DestinationSlot;
                    }
                    else
                    {
                        info.NextStation = (int)_lstPass[i + 1];
                        info.NextStationSlot = 0;
                        if (ModuleHelper.IsBuffer((ModuleName)info.NextStation))
                            info.NextStationSlot = CycleIndex % 10;
                    }
                }
            }
        }
        #endregion

        #region transferManager
        /// <summary>
        /// Advances a pass stage by one step, Wait* to *ing to *Done, for align, cool, flip and
        /// process; every other status, including the Done states, maps to Idle.
        /// </summary>
        MovingStatus throughPath(MovingStatus currentStatus)
        {
            switch (currentStatus)
            {
                case MovingStatus.WaitAlign:
                    return MovingStatus.Aligning;
                case MovingStatus.Aligning:
                    return MovingStatus.AlignDone;
                case MovingStatus.WaitCool:
                    return MovingStatus.Cooling;
                case MovingStatus.Cooling:
                    return MovingStatus.CoolDone;
                case MovingStatus.WaitFlip:
                    return MovingStatus.Flipping;
                case MovingStatus.Flipping:
                    return MovingStatus.FlipDone;
                case MovingStatus.WaitProcess:
                    return MovingStatus.Processing;
                case MovingStatus.Processing:
                    return MovingStatus.ProcessDone;
                default:
                    return MovingStatus.Idle;
            }
        }

        /// <summary>
        /// True when slot 0 of every listed module is empty, and true for an empty list; other
        /// slots are not checked.
        /// </summary>
        private bool IsModulesEmpty(List<ModuleName> lstPassThrough)
        {
            foreach (var module in lstPassThrough)
            {
                if (WaferManager.Instance.CheckHasWafer(module, 0))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region event abort

        /// <summary>
        /// Only sets the state to End, which makes Monitor stop driving the loop; it touches no
        /// routine or device.
        /// </summary>
        public void Abort()
        {
            _cycleState = RState.End;
        }

        #endregion
    }
}
