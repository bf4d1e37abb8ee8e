/*
 * Drives RouteManager1 jobs either through OP.DoOperation or by invoking its messages directly.
 * After each call the test waits on the FSM state, usually first the job's own state and then
 * Idle, and finally checks the wafer records and robot sensors. Because the program is shared,
 * every test begins with Ready or Place to bring the robot, load ports and records to a known
 * layout. Failures are injected by writing command names into a device's .fail file. Any SC value
 * changed by a test is restored in a finally block.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using Automation.BDaq;
using briteDor.Devices;
using briteDor.FSM;
using briteDor.Modules;
using briteDor.Modules.EFEMs.Tasks;
using briteDor.tool;
using Common.OP;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Xunit;

namespace briteDor.Tests
{
    /// <summary>RouteManager1 的系统作业: 初始化, 扫片, 单片搬送, 传送, 循环, 调速, 错误, 传感器联锁, 晶圆记录操作</summary>
    [Collection("Program")]
    public class RouteManagerTests
    {
        /// <summary>
        /// DAQ card whose digital inputs the tests drive through DeviceImage.SetInput.
        /// </summary>
        const string Card = "PCIE-1756,BID#0";
        /// <summary>
        /// The robot script's fail file; a command name written here, such as HOME, MAPP or WCHK,
        /// is what the tests use to make that robot command fail.
        /// </summary>
        const string RobotFail = ProgramFixture.Dir + "/robot.fail";

        static RouteManager1 Rt => Singleton<RouteManager1>.Instance;

        /// <summary>
        /// GetFsmState is a numeric string; it is parsed and cast to RtState, and int.Parse throws
        /// FormatException on anything non-numeric.
        /// </summary>
        static RtState State => (RtState)int.Parse(Rt.GetFsmState);

        static RobotBaseDevice Robot => DEVICE.GetDevice<RobotBaseDevice>("Robot");

        /// <summary>
        /// The parameter makes xUnit inject the shared fixture, which guarantees the program is
        /// running; nothing else is needed from it.
        /// </summary>
        public RouteManagerTests(ProgramFixture program)
        {
        }

        static void WaitState(RtState state, int timeoutMs = 10000) => ProgramFixture.WaitFor(() => State == state, timeoutMs);

        /// <summary>
        /// One character per slot in GetWafers order, '1' for a record and '0' for an empty slot;
        /// wafers in slots 0 and 1 give "11" followed by 23 zeros.
        /// </summary>
        static string Map(ModuleName module) => string.Concat(WaferManager.Instance.GetWafers(module).Select(w => w.IsEmpty ? '0' : '1'));

        static void Home()
        {
            // ERROR is posted first so that HOME always starts from the Error state, whatever
            // state an earlier test left behind.
            OP.DoOperation("EFEM.ERROR");
            WaitState(RtState.Error);
            OP.DoOperation("EFEM.HOME");
            WaitState(RtState.Idle, 30000);
        }

        /// <summary>RouteManager1 Idle, 机械手空臂 (臂上的片放回 LP1 空槽), 载入口按 map 装好并扫过片</summary>
        static void Ready(string lp1Map, string lp2Map = null)
        {
            File.Delete(RobotFail);
            // Homes only when needed, which saves a full home cycle between tests that already end
            // idle.
            if (State != RtState.Idle || !Robot.IsIdle)
                Home();
            for (int blade = 0; blade < 2; blade++)
            {
                if (!WaferManager.Instance.CheckHasWafer(ModuleName.Robot, blade))
                    continue;
                // Each wafer found on a blade goes into the lowest empty LP1 slot per the current
                // record map; the blade index is cast directly to Hand.
                int slot = Map(ModuleName.LP1).IndexOf('0');
                Assert.True(Robot.Place((Hand)blade, "LP1", slot));
                ProgramFixture.WaitFor(() => Robot.IsIdle);
            }
            // Loading rewrites LP1 afterwards, so the returned wafers only matter for leaving both
            // blades empty.
            Load(ModuleName.LP1, lp1Map);
            if (lp2Map != null)
                Load(ModuleName.LP2, lp2Map);
        }

        static void Load(ModuleName lp, string map)
        {
            var dev = Place(lp, map);
            Assert.True(dev.Load(out string reason), reason);
            // The load counts as done only when the records read back exactly the requested map,
            // which shows that the load port mapped the new .map file.
            ProgramFixture.WaitFor(() => dev.IsIdle && dev.IsLoaded && dev.IsMapped && Map(lp) == map);
        }

        /// <summary>载台上放一个按 map 装片的 FOUP, 载入口归零 (未装载)</summary>
        static LoadPortBaseDevice Place(ModuleName lp, string map)
        {
            // LP1 uses card inputs 41 and 42 and LP2 uses 43 and 44; both inputs of the pair are
            // set.
            int bit = lp == ModuleName.LP1 ? 41 : 43;
            DeviceImage.SetInput(Card, bit, true);
            DeviceImage.SetInput(Card, bit + 1, true);
            File.WriteAllText($"{ProgramFixture.Dir}/{lp}.map", map + "\n");
            // The map file is written and the port's fail file deleted before the device is homed,
            // so the next load maps this content with no injected failure.
            File.Delete($"{ProgramFixture.Dir}/{lp}.fail");
            var dev = DEVICE.GetDevice<LoadPortBaseDevice>(lp.ToString());
            ProgramFixture.WaitFor(() => dev.IsPlacement && (dev.IsIdle || dev.IsError));
            // A port that went to error before placement was detected is cleared, and then it must
            // come back to idle before Home is sent.
            if (dev.IsError)
                Assert.True(dev.ClearError(out _));
            ProgramFixture.WaitFor(() => dev.IsIdle);
            Assert.True(dev.Home(out string reason), reason);
            ProgramFixture.WaitFor(() => dev.IsIdle && dev.IsHomed && !dev.IsLoaded);
            return dev;
        }

        [Fact]
        public void HomeInitialisesRobotLoadPortsAndBladeRecords()
        {
            Ready("1000000000000000000000000");
            // Adds a record on robot slot 1; the test then expects HOME to clear that record.
            WaferManager.Instance.CreateWafer(ModuleName.Robot, 1, WaferStatus.Normal);

            OP.DoOperation("EFEM.HOME");
            WaitState(RtState.Initializing);
            WaitState(RtState.Idle, 30000);

            Assert.Equal(RobotStateEnum.Idle, Robot.RobotState);
            Assert.False(WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1));
            var lp = DEVICE.GetDevice<LoadPortBaseDevice>("LP1");
            Assert.True(lp.IsHomed && !lp.IsLoaded);
        }

        [Fact]
        public void HomeEndsInErrorWhenRobotRefusesHomeAndResetReturnsToIdle()
        {
            Ready("0000000000000000000000000");
            var timeout = SC.GetValue<int>("Robot.TimeLimitRobotHome");
            try
            {
                // Shortens the home time limit to 1 so the refused HOME ends in Error quickly; the
                // finally block restores the old limit and removes the injection.
                SC.SetItemValue("Robot.TimeLimitRobotHome", 1);
                File.WriteAllText(RobotFail, "HOME\n");
                OP.DoOperation("EFEM.HOME");
                WaitState(RtState.Initializing);
                WaitState(RtState.Error);
                Assert.True(Robot.IsError);

                // Reset is invoked on the route manager itself and is expected to leave Error for
                // Idle.
                Rt.Invoke("Reset");
                WaitState(RtState.Idle);
            }
            finally
            {
                SC.SetItemValue("Robot.TimeLimitRobotHome", timeout);
                File.Delete(RobotFail);
            }
        }

        [Fact]
        public void AbortWhileInitialisingGoesBackToInit()
        {
            Ready("0000000000000000000000000");
            OP.DoOperation("EFEM.HOME");
            // ABORT is posted right after HOME so it arrives while Initializing.
            OP.DoOperation("EFEM.ABORT");
            WaitState(RtState.Init);
            // The pause checks that the manager stays in Init and does not go on to finish the
            // home.
            Thread.Sleep(500);
            Assert.Equal(RtState.Init, State);
        }

        [Fact]
        public void MapWaferRecordsTheRobotsMapOfTheLoadPort()
        {
            Ready("0000000000000000000000000");
            // The file is changed after Ready so the robot's scan, which reads this directory,
            // differs from the load port's earlier map; the records must follow the robot.
            File.WriteAllText(ProgramFixture.Dir + "/LP1.map", "1010000000000000000000011\n");

            OP.DoOperation("EFEM.MapWafer", "LP1");
            WaitState(RtState.MapWafer);
            WaitState(RtState.Idle);

            Assert.Equal("1010000000000000000000011", Map(ModuleName.LP1));
        }

        [Fact]
        public void MapWaferFailsIntoErrorWhenRobotCancels()
        {
            Ready("1000000000000000000000000");
            // With MAPP injected the robot fails the scan, and the job must end in Error rather
            // than Idle.
            File.WriteAllText(RobotFail, "MAPP\n");
            OP.DoOperation("EFEM.MapWafer", "LP1");
            WaitState(RtState.Error);
            File.Delete(RobotFail);
        }

        [Fact]
        public void PickAsTheHostTaskPostsItTakesTheWaferOntoTheBlade()
        {
            Ready("0100000000000000000000000");
            // Blade2 maps to robot record slot 1; the wafer in LP1 slot 1 leaves the map and
            // appears on that slot and on the blade2 sensor.
            Rt.Invoke("Pick", new object[] { "LP1", 1, Hand.Blade2 });
            WaitState(RtState.Pick);
            WaitState(RtState.Idle);

            Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1));
            Assert.Equal("0000000000000000000000000", Map(ModuleName.LP1));
            Assert.True(Robot.IsWaferPresenceOnBlade2);
        }

        [Fact]
        public void PlaceAsTheHostTaskPostsItPutsTheWaferIntoTheSlot()
        {
            // 单臂放一片; 双臂把两只手上的片放入相邻两槽
            foreach (var (map, blade, placed) in new[] {
                ("1000000000000000000000000", Hand.Blade1, "0000100000000000000000000"),
                ("1100000000000000000000000", Hand.Both, "0000110000000000000000000") })
            {
                Ready(map);
                OP.DoOperation("EFEM.Pick", "LP1", 0, blade.ToString());
                WaitState(RtState.Pick);
                WaitState(RtState.Idle);

                Rt.Invoke("Place", "LP1", 4, blade);
                WaitState(RtState.Place);
                WaitState(RtState.Idle);

                Assert.Equal(placed, Map(ModuleName.LP1));
                Assert.False(WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0));
                Assert.False(Robot.IsWaferPresenceOnBlade1 || Robot.IsWaferPresenceOnBlade2);
            }
        }

        [Fact]
        public void SwapExchangesTheBladesWaferWithTheSlots()
        {
            Ready("1100000000000000000000000");
            OP.DoOperation("EFEM.Pick", "LP1", 0, "Blade2");
            WaitState(RtState.Pick);
            WaitState(RtState.Idle);

            // Blade2 holds slot 0's wafer; after the swap, LP1 slot 1 holds the wafer from slot 0
            // and blade1 (record slot 0) holds the wafer from slot 1, which OriginSlot shows.
            OP.DoOperation("EFEM.Swap", "LP1", 1, "Blade2");
            WaitState(RtState.Swap);
            WaitState(RtState.Idle);

            Assert.Equal(0, WaferManager.Instance.GetWafer(ModuleName.LP1, 1).OriginSlot);
            Assert.Equal(1, WaferManager.Instance.GetWafer(ModuleName.Robot, 0).OriginSlot);
            Assert.True(Robot.IsWaferPresenceOnBlade1 && !Robot.IsWaferPresenceOnBlade2);
        }

        [Fact]
        public void MpntMovesTheWaferOutOfAndBackIntoTheLoadLockInStages()
        {
            Ready("0000000000000000000000000");
            // LL1 gets a one-slot map with a wafer, a matching record and card input 45 set before
            // the staged moves.
            File.WriteAllText(ProgramFixture.Dir + "/LL1.map", "1\n");
            WaferManager.Instance.CreateWafer(ModuleName.LL1, 0, WaferStatus.Normal);
            DeviceImage.SetInput(Card, 45, true);

            // The pick runs as two invocations, G1 then G4, each a separate MPNTPick that returns
            // to Idle; the place below runs P1 then P4.
            foreach (var step in new[] { MpntTaskEnum.G1, MpntTaskEnum.G4 })
            {
                Rt.Invoke("MPNTPick", new object[] { "LL1", 0, Hand.Blade1, step });
                WaitState(RtState.MPNTPick);
                WaitState(RtState.Idle);
            }
            Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && Robot.IsWaferPresenceOnBlade1);
            Assert.False(WaferManager.Instance.CheckHasWafer(ModuleName.LL1, 0));

            foreach (var step in new[] { MpntTaskEnum.P1, MpntTaskEnum.P4 })
            {
                OP.DoOperation("EFEM.MPNTPlace", "LL1", 0, Hand.Blade1, step);
                WaitState(RtState.MPNTPlace);
                WaitState(RtState.Idle);
            }
            Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.LL1, 0));
            Assert.False(Robot.IsWaferPresenceOnBlade1);

            // 双臂取片: Blade2 对应的下一槽 (LL1 只有一槽) 没有片, 取片前的检查不过
            var limit = SC.GetValue<int>("Robot.TimeLimitForPickWafer");
            try
            {
                // Shortens the pick time limit so the refused dual-blade pick reaches Error
                // quickly.
                SC.SetItemValue("Robot.TimeLimitForPickWafer", 1);
                Rt.Invoke("MPNTPick", new object[] { "LL1", 0, Hand.Both, MpntTaskEnum.G1 });
                WaitState(RtState.Error);
            }
            finally
            {
                SC.SetItemValue("Robot.TimeLimitForPickWafer", limit);
            }
            // Removes the LL1 record and map so later tests start without it.
            WaferManager.Instance.DeleteWafer(ModuleName.LL1, 0, 1);
            File.Delete(ProgramFixture.Dir + "/LL1.map");
        }

        [Fact]
        public void AlignRunsTheAlignRoutineBackToIdle()
        {
            Ready("0000000000000000000000000");
            // The log is cleared first, so the aligner routine's end line found below can only
            // come from this run.
            OP.DoOperation("ClearLogList");
            OP.DoOperation("EFEM.Align");
            // Waits for the Align message to be acknowledged because no Align state is awaited;
            // only the return to Idle is checked.
            ProgramFixture.WaitFor(() => Rt.CheckAcked((int)RouteManager1.MSG.Align));
            WaitState(RtState.Idle);
            Assert.Contains(LogObject.GetLogList(), line => line.Contains("aligner routine") && line.EndsWith(" end"));
        }

        [Fact]
        public void MoveWaferAsTheTransferTaskInvokesItPicksAndPlaces()
        {
            Ready("0100000000000000000000000");
            // The arguments are move type, option, hand, source module and slot, then destination
            // module and slot: LP1 slot 1 to LP1 slot 5.
            Rt.InvokeMoveWafer("MoveWafer", new object[] { MoveType.Move, MoveOption.none, Hand.Blade1, ModuleName.LP1, 1, ModuleName.LP1, 5 });
            WaitState(RtState.Transfer);
            WaitState(RtState.Idle);

            Assert.Equal("0000010000000000000000000", Map(ModuleName.LP1));
            Assert.Equal(RState.End, Rt.GetTaskState("MoveWafer"));

            // 单片搬送不能指定双臂, 双片搬送可以
            Ready("1100000000000000000000000");
            Rt.InvokeMoveWafer("MoveWafer", new object[] { MoveType.Move, MoveOption.none, Hand.Both, ModuleName.LP1, 0, ModuleName.LP1, 5 });
            // A Move with Hand.Both is rejected at once, so the task state is checked without
            // waiting for any state change.
            Assert.Equal(RState.Failed, Rt.GetTaskState("MoveWafer"));
            // AllAccess takes two source/destination pairs: slot 0 to 5 and slot 1 to 6, giving
            // slots 5 and 6 filled.
            Rt.InvokeMoveWafer("MoveWafer", new object[] { MoveType.AllAccess, MoveOption.none, Hand.Both,
                ModuleName.LP1, 0, ModuleName.LP1, 5, ModuleName.LP1, 1, ModuleName.LP1, 6 });
            WaitState(RtState.Transfer);
            WaitState(RtState.Idle);
            Assert.Equal("0000011000000000000000000", Map(ModuleName.LP1));
        }

        [Fact]
        public void TwoWaferTransferKeepsTheFirstOnTheRobotAndPlacesTheSecond()
        {
            Ready("1100000000000000000000000");
            // The first pair's destination is the robot itself (slot 0, blade1), so that wafer
            // stays on the blade while slot 1's wafer moves to slot 10.
            OP.DoOperation("EFEM.MoveWafer", MoveType.AllAccess, MoveOption.none, Hand.Blade1,
                ModuleName.LP1, 0, ModuleName.Robot, 0, ModuleName.LP1, 1, ModuleName.LP1, 10);
            WaitState(RtState.Transfer);
            WaitState(RtState.Idle);

            Assert.Equal(0, WaferManager.Instance.GetWafer(ModuleName.Robot, 0).OriginSlot);
            Assert.Equal(1, WaferManager.Instance.GetWafer(ModuleName.LP1, 10).OriginSlot);
            Assert.True(Robot.IsWaferPresenceOnBlade1 && !Robot.IsWaferPresenceOnBlade2);
        }

        [Fact]
        public void ReturnWaferPutsTheRobotsWaferIntoAFreeSlot()
        {
            Ready("0010000000000000000000000");
            OP.DoOperation("EFEM.Pick", "LP1", 2, "Blade1");
            WaitState(RtState.Pick);
            WaitState(RtState.Idle);

            // The wafer picked from slot 2 is expected back in slot 0, the lowest free slot, not
            // its origin.
            OP.DoOperation("EFEM.ReturnWafer");
            WaitState(RtState.Transfer);
            WaitState(RtState.Idle);

            Assert.Equal("1000000000000000000000000", Map(ModuleName.LP1));
            Assert.False(Robot.IsWaferPresenceOnBlade1);
        }

        [Fact]
        public void CycleLoadsThePortsAndRunsCycleCountRoundsThroughTheFlipper()
        {
            Ready("0000000000000000000000000");
            // Ports are only placed and homed, not loaded, so the cycle itself must load them
            // before moving wafers.
            Place(ModuleName.LP1, "1100000000000000000000000");
            Place(ModuleName.LP2, "0000000000000000000000000");
            OP.DoOperation("Flipper1.Home");
            ProgramFixture.WaitFor(() => Rt.GetFlipper().IsIdle);
            var enable = SC.GetValue<bool>("Process.CycleEnable");
            var count = SC.GetValue<int>("Process.CycleCount");
            try
            {
                SC.SetItemValue("Process.CycleEnable", true);
                // Two rounds: midway both wafers are in LP2, and after the second round they are
                // back in LP1 with slot 0 marked checked.
                SC.SetItemValue("Process.CycleCount", 2);
                OP.DoOperation("EFEM.StartCycle", "LP1", "LP2", "Flipper1");
                WaitState(RtState.Cycle);
                ProgramFixture.WaitFor(() => Map(ModuleName.LP2) == "1100000000000000000000000", 30000);
                WaitState(RtState.Idle, 30000);
            }
            finally
            {
                SC.SetItemValue("Process.CycleEnable", enable);
                SC.SetItemValue("Process.CycleCount", count);
            }
            Assert.Equal("1100000000000000000000000", Map(ModuleName.LP1));
            Assert.Equal("0000000000000000000000000", Map(ModuleName.LP2));
            Assert.True(WaferManager.Instance.GetWafer(ModuleName.LP1, 0).IsChecked);
        }

        [Fact]
        public void StopEndsTheCycle()
        {
            Ready("1111111111000000000000000", "0000000000000000000000000");
            // An empty third argument runs the cycle without the flipper; the ten wafers give Stop
            // time to land mid-cycle.
            OP.DoOperation("EFEM.StartCycle", "LP1", "LP2", "");
            WaitState(RtState.Cycle);
            ProgramFixture.WaitFor(() => Map(ModuleName.LP2).Contains('1'));
            OP.DoOperation("EFEM.Stop");
            WaitState(RtState.Idle);
            // Some wafers must remain in LP1, which shows that Stop ended the cycle before it
            // moved every wafer.
            Assert.Contains('1', Map(ModuleName.LP1));
        }

        [Fact]
        public void SetSpeedRunsTheSpeedRoutineBackToIdle()
        {
            Ready("0000000000000000000000000");
            // Repeated five times to show that each SetSpeed run leaves the manager ready to
            // accept the next.
            for (int i = 0; i < 5; i++)
            {
                OP.DoOperation("EFEM.SetSpeed");
                WaitState(RtState.SetSpeed);
                WaitState(RtState.Idle);
            }
            Assert.True(Robot.IsIdle);
        }

        [Fact]
        public void ErrorFailsTheRunningTasks()
        {
            Ready("0100000000000000000000000");
            Rt.InvokeMoveWafer("MoveWafer", new object[] { MoveType.Move, MoveOption.none, Hand.Blade1, ModuleName.LP1, 1, ModuleName.LP1, 5 });
            // ERROR is posted while the transfer runs; the task must then report Failed, not End.
            OP.DoOperation("EFEM.ERROR");
            WaitState(RtState.Error);
            Assert.Equal(RState.Failed, Rt.GetTaskState("MoveWafer"));
        }

        [Fact]
        public void ChangeCassetteOfThePickSourceStopsThePickIntoError()
        {
            Ready("1000000000000000000000000");
            OP.DoOperation("EFEM.Pick", "LP1", 0, "Blade1");
            // Changing the source cassette during the pick must stop it; the unchanged map shows
            // the wafer was never taken.
            OP.DoOperation("EFEM.ChangeCassette", "LP1");
            WaitState(RtState.Error);
            ProgramFixture.WaitFor(() => Robot.IsIdle);
            Assert.Equal("1000000000000000000000000", Map(ModuleName.LP1));
        }

        [Fact]
        public void SensorHandlersSetTheSafetyAndPauseTriggers()
        {
            Ready("1000000000000000000000000");
            var pause = IO.GetDo("DO_PauseResumetoRobot");
            var safetyPmb = IO.GetDo("DO_SafetytoPMB");
            var busySmif1 = IO.GetDo("DO_RBBusytoSMIF1");
            try
            {
                // Dropping inputs 11 and 22 must turn DO_SafetytoPMB off and DO_RBBusytoSMIF1 on,
                // and raising them reverses both outputs.
                DeviceImage.SetInput(Card, 11, false);
                DeviceImage.SetInput(Card, 22, false);
                ProgramFixture.WaitFor(() => !safetyPmb.Value && busySmif1.Value);
                DeviceImage.SetInput(Card, 11, true);
                DeviceImage.SetInput(Card, 22, true);
                ProgramFixture.WaitFor(() => safetyPmb.Value && !busySmif1.Value);

                // Input 0 drives the water-leak sensor; while the robot is idle, dropping it must
                // not set the pause output, which the 200 ms pause confirms.
                var leak = DeviceModel.SensorWaterLeakSW;
                DeviceImage.SetInput(Card, 0, false);
                ProgramFixture.WaitFor(() => !leak.Value);
                Thread.Sleep(200);
                Assert.False(pause.Value);
                DeviceImage.SetInput(Card, 0, true);
                ProgramFixture.WaitFor(() => leak.Value);
                Thread.Sleep(200);

                // With WCHK injected, a pick is started; while in Pick, inputs 0 and 2 each set
                // the pause output when low and clear it when high.
                File.WriteAllText(RobotFail, "WCHK\n");
                OP.DoOperation("EFEM.Pick", "LP1", 0, "Blade1");
                WaitState(RtState.Pick);
                foreach (int sensor in new[] { 0, 2 })
                {
                    DeviceImage.SetInput(Card, sensor, false);
                    ProgramFixture.WaitFor(() => pause.Value);
                    DeviceImage.SetInput(Card, sensor, true);
                    ProgramFixture.WaitFor(() => !pause.Value);
                }
            }
            finally
            {
                // Restores all four inputs high and removes the injection even if an assertion
                // failed, then ABORT brings the manager back to Idle.
                foreach (int sensor in new[] { 0, 2, 11, 22 })
                    DeviceImage.SetInput(Card, sensor, true);
                File.Delete(RobotFail);
            }
            OP.DoOperation("EFEM.ABORT");
            WaitState(RtState.Idle);
        }

        [Fact]
        public void WaferTrackingOperationsEditTheRecords()
        {
            Ready("0000000000000000000000000");
            // Creates three records from slot 0, giving slots 0 to 2; the single wafer then goes
            // to slot 20 and the buffer wafer moves to slot 21.
            OP.DoOperation("CreateWafer", ModuleName.LP1, 3, WaferSize.Wafer300);
            Assert.Equal("1110000000000000000000000", Map(ModuleName.LP1));
            OP.DoOperation("CreateLPSingleWafer", ModuleName.LP1, 20, WaferSize.Wafer300);
            OP.DoOperation("CreatebufferSingleWafer", ModuleName.Buffer, 0, WaferSize.Wafer300);
            Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.Buffer, 0));
            OP.DoOperation("MoveWafer", "Buffer", 0, "LP1", 21);
            // Deleting slot 0 leaves slots 1, 2, 20 and 21, which is the asserted map, and the
            // buffer ends up empty.
            OP.DoOperation("DeleteWafer", ModuleName.LP1, 0, WaferSize.Wafer300);
            Assert.Equal("0110000000000000000011000", Map(ModuleName.LP1));
            Assert.False(WaferManager.Instance.CheckHasWafer(ModuleName.Buffer, 0));

            LogObject.Info("test", "wafer tracking entry");
            OP.DoOperation("ClearLogList");
            Assert.DoesNotContain(LogObject.GetLogList(), line => line.Contains("wafer tracking entry"));
        }
    }
}
