/*
 * Builds a queue of pick, place and align routines for a wafer transfer and runs them one after
 * another. Start parses the request from an object array, fills preallocated routine objects with
 * stations, slots and blades, queues them by move type, and starts the first one. Monitor is
 * polled; it advances to the next queued routine whenever the current one ends and posts an ERROR
 * message to RouteManager1 on any failure. Return builds a separate queue that moves wafers still
 * on the robot or the aligner back into empty load-port slots. The queue and the current step are
 * shared by all entry points, and Clear empties both.
 */
using Aitex.Core.RT.Device;

using Aitex.Core.Util;

using Aitex.Sorter.Common;

using briteDor.FSM;

using briteDor.Modules.EFEMs.Routine;

using briteDor.tool;

using MECF.Framework.Common.Equipment;

using MECF.Framework.Common.SubstrateTrackings;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;
using System.Collections.Generic;

namespace briteDor.Modules.EFEMs
{
    /// <summary>
    /// 支持静态4步Transfer 
    /// </summary>
    public class StaticTransfer
    {
        /// <summary>
        /// Notch angle that Start hands to the first align routine when it queues an alignment.
        /// </summary>
        public int Notch1 { get; set; }
        /// <summary>
        /// Set by Start from the parsed request and exposed read-only.
        /// </summary>
        private ModuleName _sourceStation;
        public ModuleName SourceStation { get { return _sourceStation; } }

        private ModuleName _targetStation;
        public ModuleName TargetStation { get { return _targetStation; } }

        public string Name = "Transfer";
        private readonly RobotBaseDevice robot;
        /// <summary>
        /// 保存完整Transfer动作的所有子步骤
        /// </summary>
        Queue<IRoutine> steps = null;
        /// <summary>
        /// 当前正在执行的子步骤
        /// </summary>
        IRoutine curStep = null;

        /// <summary>
        /// Routine objects are created once and reused. Their properties are set in place before
        /// queuing, so one transfer must not queue the same instance twice, or the later settings
        /// would overwrite the earlier ones.
        /// </summary>
        PickRoutine[] pickRoutine = null;
        PlaceRoutine[] placeRoutine = null;
        AlignRoutine[] alignRoutine = null;
        /// <summary>
        /// Creates five pick and five place routines bound to ModuleName.System, and two align
        /// routines.
        /// </summary>
        public StaticTransfer()
        {
            robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            int routineCount = 5;
            steps = new Queue<IRoutine>();
            pickRoutine = new PickRoutine[routineCount];
            for (int i = 0; i < routineCount; i++)
                pickRoutine[i] = new PickRoutine(ModuleName.System);
            placeRoutine = new PlaceRoutine[routineCount];
            for (int i = 0; i < routineCount; i++)
                placeRoutine[i] = new PlaceRoutine(ModuleName.System);

            alignRoutine = new AlignRoutine[2];
            for (int i = 0; i < 2; i++)
                alignRoutine[i] = new AlignRoutine();
        }
        /// <summary>
        /// Expects objs[0..6] as move type, move option, hand, source, source slot, target and
        /// target slot. Move types other than OneAccess and TwoAccess also read objs[7..10] as a
        /// second source and target. Returns false if nothing was queued or the first routine fails
        /// to start.
        /// </summary>
        public bool Start(object[] objs)
        {

            LogObject.Info(Name, "transfer start");
            MoveType type;
            // The TryParse result is ignored; on a failed parse the out value is the enum's
            // default, and the request proceeds with that value.
            Enum.TryParse(objs[0].ToString(), out type);
            LogObject.Info(Name, "transfer MoveType");
            MoveOption option;
            Enum.TryParse(objs[1].ToString(), out option);
            LogObject.Info(Name, "transfer MoveOption");
            bool verifyOCR = false;
            Hand blade;
            Enum.TryParse(objs[2].ToString(), out blade);
            LogObject.Info(Name, "transfer Hand");
            var sourceName = ModuleHelper.Converter(objs[3].ToString());
            LogObject.Info(Name, "transfer Source");
            _sourceStation = sourceName;
            var sourceSlot = Convert.ToInt32(objs[4]);
            LogObject.Info(Name, "transfer source slot");

            var target = ModuleHelper.Converter(objs[5].ToString());
            LogObject.Info(Name, "transfer destination");
            _targetStation = target;

            var targetSlot = Convert.ToInt32(objs[6]);
            LogObject.Info(Name, "transfer destiation slot");

            // Cleared first so that steps left from an earlier transfer or return never run.
            steps.Clear();
            // 清空队列到一个确定的状态
            switch (type)
            {
                // #Robot1和Aligner的操作，根据Source是否是Robot1, Target是否是Aligner而添加  
                case MoveType.OneAccess:
                    #region 一个机械手一次取放
                    //是否需要添加Pick
                    if (sourceName != ModuleName.Robot)
                    {
                        // OneAccess: a wafer not already on the robot is first picked with the
                        // requested blade. For example, LP1 slot 3 to LP2 slot 5 queues pick[0]
                        // (LP1, 3) and then place[1] (LP2, 5).
                        pickRoutine[0].Source = sourceName;
                        pickRoutine[0].Slot = sourceSlot;
                        pickRoutine[0].Blade = blade;
                        steps.Enqueue(pickRoutine[0]);
                    }
                    else
                    {
                        // The source is the robot itself, so only the place is queued and the case
                        // ends here without reaching the target check below.
                        placeRoutine[1].Station = target;
                        placeRoutine[1].Slot = targetSlot;
                        placeRoutine[1].Blade = blade;
                        steps.Enqueue(placeRoutine[1]);
                        //断掉后续操作
                        break;
                    }
                    //是否需要添加verify OCR操作
                    if (verifyOCR)
                    {
                        // 添加 Aligner在Pick之前               
                        placeRoutine[0].Station = ModuleName.Aligner;
                        placeRoutine[0].Slot = 0;
                        placeRoutine[0].Blade = blade;
                        steps.Enqueue(placeRoutine[0]);
                        //继续添加对齐
                        alignRoutine[0].Option = option;
                        alignRoutine[0].Notch = Notch1;
                        steps.Enqueue(alignRoutine[0]);
                        //pick到目的站
                        switch (target)
                        {
                            case ModuleName.Aligner:
                                break;
                            case ModuleName.Robot:
                                pickRoutine[1].Source = ModuleName.Aligner;
                                pickRoutine[1].Slot = 0;
                                pickRoutine[1].Blade = (Hand)targetSlot;
                                steps.Enqueue(pickRoutine[1]);
                                break;
                            default:
                                pickRoutine[1].Source = ModuleName.Aligner;
                                pickRoutine[1].Slot = 0;
                                pickRoutine[1].Blade = blade;
                                steps.Enqueue(pickRoutine[1]);
                                placeRoutine[1].Station = target;
                                placeRoutine[1].Slot = targetSlot;
                                placeRoutine[1].Blade = blade;
                                steps.Enqueue(placeRoutine[1]);
                                break;
                        }
                    }
                    else if (target != ModuleName.Robot)
                    {
                        // No place is queued when the target is the robot, so the wafer stays on
                        // the blade after the pick.
                        placeRoutine[1].Station = target;
                        placeRoutine[1].Slot = targetSlot;
                        placeRoutine[1].Blade = blade;
                        steps.Enqueue(placeRoutine[1]);
                    }

                    #endregion
                    break;
                // TwoAccess queues nothing, so Start then returns false.
                case MoveType.TwoAccess:
                    break;
                default:
                    // These are direct unboxing casts, so objs[7] and objs[9] must hold ModuleName
                    // values and objs[8] and objs[10] boxed ints. Strings here throw
                    // InvalidCastException, unlike the first seven entries, which are parsed.
                    ModuleName sourceName1 = (ModuleName)objs[7];
                    int sourceSlot1 = (int)objs[8];
                    ModuleName target1 = (ModuleName)objs[9];
                    int targetSlot1 = (int)objs[10];

                    // AllAccess and OneArm pick both wafers, using Blade1 for the first source and
                    // Blade2 for the second.
                    if (type == MoveType.AllAccess || type == MoveType.OneArm)
                    {
                        if (sourceName != ModuleName.Robot && sourceName1 != ModuleName.Robot)
                        {
                            pickRoutine[0].Source = sourceName;
                            pickRoutine[0].Slot = sourceSlot;
                            pickRoutine[0].Blade = Hand.Blade1;
                            steps.Enqueue(pickRoutine[0]);
                            //blade 2 mark source State
                            pickRoutine[1].Source = sourceName1;
                            pickRoutine[1].Slot = sourceSlot1;
                            pickRoutine[1].Blade = Hand.Blade2;
                            steps.Enqueue(pickRoutine[1]);
                        }
                        else if (sourceName == ModuleName.Robot)
                        {
                            // The first wafer is already on the robot, so only the second is
                            // picked; a sourceSlot of 0 picks with Blade2 and any other value with
                            // Blade1.
                            pickRoutine[1].Source = sourceName1;
                            pickRoutine[1].Slot = sourceSlot1;
                            pickRoutine[1].Blade = sourceSlot == 0 ? Hand.Blade2 : Hand.Blade1;
                            steps.Enqueue(pickRoutine[1]);
                        }
                        else
                        {
                            // The second source is the robot, so only the first wafer is picked,
                            // with the blade chosen from sourceSlot1 in the same way.
                            pickRoutine[0].Source = sourceName;
                            pickRoutine[0].Slot = sourceSlot;
                            pickRoutine[0].Blade = sourceSlot1 == 0 ? Hand.Blade2 : Hand.Blade1;
                            steps.Enqueue(pickRoutine[0]);
                        }
                    }
                    else if (sourceName != ModuleName.Robot)
                    {
                        // Other move types with a non-robot source pick once using
                        // Hand.AutoMapBlade2.
                        pickRoutine[0].Source = sourceName;
                        pickRoutine[0].Slot = sourceSlot;
                        pickRoutine[0].Blade = Hand.AutoMapBlade2;
                        steps.Enqueue(pickRoutine[0]);
                    }

                    // Places mirror the picks: AllAccess and TwoArm place from Blade1 to the first
                    // target and from Blade2 to the second. For example, AllAccess from LP1 slots
                    // 3 and 4 to LP2 slots 1 and 2 queues pick[0] Blade1, pick[1] Blade2, place[1]
                    // Blade1, place[2] Blade2.
                    if (type == MoveType.AllAccess || type == MoveType.TwoArm)
                    {
                        if (target != ModuleName.Robot && target1 != ModuleName.Robot)
                        {
                            placeRoutine[1].Station = target;
                            placeRoutine[1].Slot = targetSlot;
                            placeRoutine[1].Blade = Hand.Blade1;
                            steps.Enqueue(placeRoutine[1]);
                            //blade 2 mark source State
                            placeRoutine[2].Station = target1;
                            placeRoutine[2].Slot = targetSlot1;
                            placeRoutine[2].Blade = Hand.Blade2;
                            steps.Enqueue(placeRoutine[2]);
                        }
                        else if (target == ModuleName.Robot)
                        {
                            // The first target is the robot, so only the second is placed; a
                            // targetSlot of 0 selects Blade2 and any other value selects Blade1.
                            placeRoutine[2].Station = target1;
                            placeRoutine[2].Slot = targetSlot1;
                            placeRoutine[2].Blade = targetSlot == 0 ? Hand.Blade2 : Hand.Blade1;
                            steps.Enqueue(placeRoutine[2]);
                        }
                        else
                        {
                            placeRoutine[1].Station = target;
                            placeRoutine[1].Slot = targetSlot;
                            placeRoutine[1].Blade = targetSlot1 == 0 ? Hand.Blade2 : Hand.Blade1;
                            steps.Enqueue(placeRoutine[1]);
                        }
                    }
                    else if (target != ModuleName.Robot)
                    {
                        // Other move types place once with Hand.AutoMapBlade2, unless the target
                        // is the robot.
                        placeRoutine[1].Station = target;
                        placeRoutine[1].Slot = targetSlot;
                        placeRoutine[1].Blade = Hand.AutoMapBlade2;
                        steps.Enqueue(placeRoutine[1]);
                    }
                    break;
            }

            // #如果队列没有任务，则条件不完备客户端传入错误参数
            if (steps.Count == 0)
            {
                // An empty queue means this combination of type, source and target produced no
                // work.
                LogObject.Error(Name, "没有任务进入队列");
                return false;
            }

            // Only the first routine receives objs; Monitor starts later routines with no
            // arguments.
            curStep = steps.Dequeue();
            // #如果没有问题，发送指令失败则返回false。
            if (curStep.Start(objs) == RState.Failed)
            {
                LogObject.Error(Name, "Failed start transfer");
                return false;
            }
            LogObject.Info(Name, "开始当前步骤");
            return true;
        }

        /// <summary>
        /// Returns true when the transfer is over, whether every routine ended or one failed, and
        /// false while the current routine is still running. With no current step (before Start,
        /// after Clear, or after completion) the state stays Failed and an ERROR is posted.
        /// </summary>
        public bool Monitor(object[] objs)
        {
            RState state = RState.Failed;

            if (curStep != null)
                state = curStep.Monitor();

            switch (state)
            {
                case RState.End:
                    // Takes the next routine and starts it in the same call, so a finished step
                    // hands over without waiting for another poll.
                    curStep = steps.Count > 0 ? curStep = steps.Dequeue() : null;
                    if (curStep == null)
                    {
                        LogObject.Info(Name, "所有Routine已经执行完毕");
                        return true;
                    }
                    else if (curStep.Start() == RState.Failed)
                    {
                        // A failed start of a later routine is reported the same way as a failed
                        // run.
                        PostMsg(RouteManager1.MSG.ERROR);
                        return true;
                    }
                    break;
                case RState.Failed:
                    LogObject.Error(Name, "当前Routine执行失败 置错误");
                    PostMsg(RouteManager1.MSG.ERROR);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Queues moves that return each wafer left on the robot or the aligner to an empty
        /// load-port slot. The search starts from LP1 slot 0, and the slot cursor moves forward
        /// after each placement so later wafers do not land in the same slot. Any failed search
        /// clears the queue and returns false.
        /// </summary>
        public bool Return(object[] objs)
        {
            steps.Clear();
            var station = ModuleName.LP1;
            var slot = 0;

            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, (int)Hand.Blade1))
            {
                if (!FindEmptySlot(ref station, ref slot))
                {
                    steps.Clear();
                    return false;
                }
                // The Blade1 wafer is placed first, which also empties Blade1 before the aligner
                // wafer is picked with Blade1 further down.
                placeRoutine[0].Station = station;
                placeRoutine[0].Slot = slot;
                placeRoutine[0].Blade = Hand.Blade1;
                steps.Enqueue(placeRoutine[0]);
            }

            // Robot slots 1 to 3 are checked, and any wafer there is placed with Blade2 into three
            // consecutive empty slots.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 1) ||
                Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 2) ||
                Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 3))
            {
                slot++;
                if (!FindEmptySlotForMultiBlade(ref station, ref slot))
                {
                    steps.Clear();
                    return false;
                }
                placeRoutine[1].Station = station;
                placeRoutine[1].Slot = slot;
                placeRoutine[1].Blade = Hand.Blade2;
                steps.Enqueue(placeRoutine[1]);
                // Skips past the slots Blade2 fills. With Blade2Slots of 3, Blade1 goes to slot 0
                // and Blade2 to slots 1 to 3, leaving slot at 3, so the aligner search starts at
                // 4.
                slot += robot.Blade2Slots - 1;
            }

            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner, 0))
            {
                slot++;
                if (!FindEmptySlot(ref station, ref slot))
                {
                    steps.Clear();
                    return false;
                }
                // The aligner wafer needs a pick into Blade1 followed by a place.
                pickRoutine[0].Source = ModuleName.Aligner;
                pickRoutine[0].Slot = 0;
                pickRoutine[0].Blade = Hand.Blade1;
                steps.Enqueue(pickRoutine[0]);

                placeRoutine[2].Station = station;
                placeRoutine[2].Slot = slot;
                placeRoutine[2].Blade = Hand.Blade1;
                steps.Enqueue(placeRoutine[2]);
            }

            // Nothing on the robot or the aligner means there is nothing to return.
            if (steps.Count == 0)
                return false;

            curStep = steps.Dequeue();
            if (curStep.Start(objs) == RState.Failed)
            {
                EV.PostWarningLog(ModuleName.System.ToString(), "Failed start return");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks for one empty slot. It first searches the given port from slot upward through
        /// index 24, if that port allows transfers, then each other enabled port from index 0. On
        /// success it updates lpModule and slot through the refs; the port name must parse as a
        /// ModuleName, or Enum.Parse throws.
        /// </summary>
        private bool FindEmptySlot(ref ModuleName lpModule, ref int slot)
        {
            LoadPortBaseDevice sourcePort = DEVICE.GetDevice<LoadPortBaseDevice>(lpModule.ToString());
            string info;
            // #如果Pick Wafer来自LP, 优先将Wafer返回到Source Slot
            if (sourcePort.IsEnableTransferWafer(out info))
            {
                // Each port is searched over 25 slots; a starting slot of 25 or more skips
                // straight to the other ports.
                for (int index = slot; index < 25; index++)
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(sourcePort.Name, index))
                    {
                        slot = index;
                        return true;
                    }
                }
            }

            foreach (LoadPortBaseDevice port in Singleton<briteDor.Devices.DeviceManager>.Instance.GetAllLoadPorts())
            {
                // skip source LoadPort slots
                if (port.Name == lpModule.ToString())
                {
                    continue;
                }
                if (!port.IsEnableTransferWafer(out info))
                {
                    continue;
                }

                for (int index = 0; index < 25; index++)
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(port.Name, index))
                    {
                        lpModule = (ModuleName)Enum.Parse(typeof(ModuleName), port.Name);
                        slot = index;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same search as FindEmptySlot, but it needs three consecutive empty slots, index through
        /// index+2.
        /// </summary>
        private bool FindEmptySlotForMultiBlade(ref ModuleName lpModule, ref int slot)
        {
            LoadPortBaseDevice sourcePort = DEVICE.GetDevice<LoadPortBaseDevice>(lpModule.ToString());
            string info;
            // #如果Pick Wafer来自LP, 优先将Wafer返回到Source Slot
            if (sourcePort.IsEnableTransferWafer(out info))
            {
                // The upper bound of 23 keeps index+2 at 24 or below. For example, if slots 4, 5
                // and 6 are empty, the search returns slot 4.
                for (int index = slot; index < 23; index++)
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(sourcePort.Name, index))
                        if (Singleton<WaferManager>.Instance.CheckNoWafer(sourcePort.Name, index + 1))
                            if (Singleton<WaferManager>.Instance.CheckNoWafer(sourcePort.Name, index + 2))
                            {
                                slot = index;
                                return true;
                            }

                }
            }

            foreach (LoadPortBaseDevice port in Singleton<briteDor.Devices.DeviceManager>.Instance.GetAllLoadPorts())
            {
                // skip source LoadPort slots
                if (port.Name == lpModule.ToString())
                {
                    continue;
                }
                if (!port.IsEnableTransferWafer(out info))
                {
                    continue;
                }

                for (int index = 0; index < 23; index++)
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(port.Name, index))
                        if (Singleton<WaferManager>.Instance.CheckNoWafer(port.Name, index + 1))
                            if (Singleton<WaferManager>.Instance.CheckNoWafer(port.Name, index + 2))
                            {
                                lpModule = (ModuleName)Enum.Parse(typeof(ModuleName), port.Name);
                                slot = index;
                                return true;
                            }
                }
            }

            return false;
        }
        /// <summary>
        /// After Clear, Monitor reports a failure because no step is current.
        /// </summary>
        public void Clear()
        {
            steps.Clear();
            curStep = null;
        }

        /// <summary>
        /// Forwards the message to the RouteManager1 singleton.
        /// </summary>
        void PostMsg(RouteManager1.MSG msg, params object[] objs)
        {
            Singleton<RouteManager1>.Instance.PostMsg(msg, objs);
        }
    }
}
