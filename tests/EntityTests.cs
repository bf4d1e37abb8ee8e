/*
 * Drives load-port and flipper behaviour through named operations and checks the resulting entity
 * states, device states and wafer maps. HomedLoadPort prepares a port: it fakes the carrier
 * inputs, writes the slot map file, homes the device and resets its entity. RmIdle puts
 * RouteManager1 through an error and a reset so that EFEM.* commands start from Idle. Flipper
 * tests go through FlipperHomed and read or set PLC bits over the socket that Plc opens. All tests
 * share one running program through the xUnit "Program" collection, which is why several of them
 * set back the inputs, fail files and PLC bits they change.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using Automation.BDaq;
using briteDor.Devices;
using briteDor.Modules;
using briteDor.Modules.FLP;
using briteDor.Modules.LPs;
using briteDor.tool;
using Common.OP;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Xunit;
using FlipperState = briteDor.Devices.FLP.FlipperState;

namespace briteDor.Tests
{
    /// <summary>载入口经 LoadPortEntity (RouteManager1 的 EFEM.* 操作与 {LP}.* 操作), 翻转台经 FlipperEntity, DeviceManager 的设备操作</summary>
    [Collection("Program")]
    public class EntityTests
    {
        /// <summary>
        /// Card name passed to DeviceImage.SetInput; every digital input these tests fake is
        /// addressed by this card and a bit index.
        /// </summary>
        const string Card = "PCIE-1756,BID#0";

        static RouteManager1 Rm => Singleton<RouteManager1>.Instance;

        static FlipperEntity Flipper => Rm.GetFlipper();

        /// <summary>
        /// Taking ProgramFixture ties each test instance to the collection's shared running
        /// program; nothing from it is stored.
        /// </summary>
        public EntityTests(ProgramFixture program)
        {
        }

        /// <summary>
        /// Reads FsmState from the entity that RouteManager1 holds for the port and casts it to
        /// LoadPortEntity.STATE, so tests can compare against named states.
        /// </summary>
        static LoadPortEntity.STATE State(ModuleName lp) => (LoadPortEntity.STATE)Rm.GetLP(lp).FsmState;

        /// <summary>
        /// Polls State until it equals the wanted state, with a default limit of 10000 ms.
        /// </summary>
        static void WaitState(ModuleName lp, LoadPortEntity.STATE state, int timeoutMs = 10000) => ProgramFixture.WaitFor(() => State(lp) == state, timeoutMs);

        /// <summary>载台上放一个按 map 装片的 FOUP, 清掉失败文件, 载入口设备归零到未对接, 实体复位到 IDLE</summary>
        static LoadPortBaseDevice HomedLoadPort(ModuleName lp, string map)
        {
            // LP1 uses inputs 41 and 42 and LP2 uses 43 and 44; both inputs of the pair are set.
            // The later test that clears 42 loses LP1's placement, so the IsPlacement wait below
            // depends on these writes.
            int bit = lp == ModuleName.LP1 ? 41 : 43;
            DeviceImage.SetInput(Card, bit, true);
            DeviceImage.SetInput(Card, bit + 1, true);
            // One character per slot plus a newline. A later load reports exactly this string
            // through Map, as the tests assert; for example "1010…0001" fills slots 1, 3 and 25.
            File.WriteAllText($"{ProgramFixture.Dir}/{lp}.map", map + "\n");
            // Removes a fail file that an earlier test may have left, so that homing and loading
            // here are not made to fail.
            File.Delete($"{ProgramFixture.Dir}/{lp}.fail");
            var dev = DEVICE.GetDevice<LoadPortBaseDevice>(lp.ToString());
            // ClearError must succeed before Home is tried; no attempt is made to home from error.
            if (dev.IsError)
                Assert.True(dev.ClearError(out _));
            // Waits until the clear has taken effect, meaning the device is idle or still
            // initializing.
            ProgramFixture.WaitFor(() => dev.IsIdle || dev.CurrentState == LoadPortStateEnum.Initializing);
            Assert.True(dev.Home(out string reason), reason);
            // Home returns at once, so this wait requires a finished home, an undocked carrier and
            // placement seen. A later Load then starts from the undocked state.
            ProgramFixture.WaitFor(() => dev.IsIdle && dev.IsHomed && dev.DockState != FoupDockState.Docked && dev.IsPlacement);
            // The entity is reset separately from the device, so its state machine also ends in
            // IDLE, which the tests' state checks compare against.
            Assert.True(OP.DoOperation($"{lp}.LPReset"));
            WaitState(lp, LoadPortEntity.STATE.IDLE);
            return dev;
        }

        /// <summary>
        /// EFEM.ERROR forces RouteManager1 into error and RESET from there leads to Idle. Waiting
        /// for IsError first keeps the reset from being posted before the error is reached.
        /// </summary>
        static void RmIdle()
        {
            OP.DoOperation("EFEM.ERROR");
            ProgramFixture.WaitFor(() => Rm.IsError);
            Rm.PostMsg(RouteManager1.MSG.RESET);
            ProgramFixture.WaitFor(() => Rm.IsIdle);
        }

        /// <summary>
        /// Builds the map from wafer tracking, not from the device: '0' for an empty slot and '1'
        /// otherwise, in slot order, so it compares directly with the map file string.
        /// </summary>
        static string Map(ModuleName lp) => string.Concat(WaferManager.Instance.GetWafers(lp).Select(w => w.IsEmpty ? '0' : '1'));

        static string Plc(string line)
        {
            using (var client = new TcpClient("127.0.0.1", 6732))
            {
                var stream = client.GetStream();
                // AutoFlush pushes the line out at once; otherwise ReadLine would wait for a reply
                // to a command that was never sent.
                new StreamWriter(stream) { AutoFlush = true }.Write(line + "\n");
                return new StreamReader(stream).ReadLine();
            }
        }

        static void FlipperHomed()
        {
            // M258 is set to 1 before homing; the time-out test shows that with M258 at 0 the home
            // ends in error instead.
            Plc("SET M258 1");
            Assert.True(OP.DoOperation("Flipper1.Home"));
            // Waiting for Homing first makes the idle check below see the end of this home, not
            // the idle state from before the command was taken up.
            ProgramFixture.WaitFor(() => Flipper.State == FlipperState.Homing);
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.IsFlipperOrigin && Flipper.ClampClose);
        }

        [Fact]
        public void EfemLoadMapsCarrierAndEfemUnloadClearsIt()
        {
            // EFEM.LOAD goes through RouteManager1, so it needs both a homed port and an idle
            // route manager; the map is then checked against the file written here.
            var dev = HomedLoadPort(ModuleName.LP1, "1010000000000000000000001");
            RmIdle();
            Assert.True(OP.DoOperation("EFEM.LOAD", ModuleName.LP1));
            ProgramFixture.WaitFor(() => dev.DockState == FoupDockState.Docked && State(ModuleName.LP1) == LoadPortEntity.STATE.IDLE);
            Assert.Equal("1010000000000000000000001", Map(ModuleName.LP1));
            Assert.True(OP.DoOperation("EFEM.UNLOAD", ModuleName.LP1));
            ProgramFixture.WaitFor(() => dev.DockState != FoupDockState.Docked && State(ModuleName.LP1) == LoadPortEntity.STATE.IDLE);
            // After unload the tracked slots read 25 zeros, so the unload removes the wafers from
            // tracking rather than only undocking.
            Assert.Equal(new string('0', 25), Map(ModuleName.LP1));
            Assert.True(Rm.IsIdle);
        }

        [Fact]
        public void LoadPortOperationsLoadAndHome()
        {
            // LP2.Load acts on the port entity directly, so RmIdle is not needed here; LP2.Home
            // afterwards is expected to undock again.
            var dev = HomedLoadPort(ModuleName.LP2, "0110000000000000000000000");
            Assert.True(OP.DoOperation("LP2.Load"));
            ProgramFixture.WaitFor(() => dev.DockState == FoupDockState.Docked && State(ModuleName.LP2) == LoadPortEntity.STATE.IDLE);
            Assert.Equal("0110000000000000000000000", Map(ModuleName.LP2));
            Assert.True(OP.DoOperation("LP2.Home"));
            ProgramFixture.WaitFor(() => dev.DockState != FoupDockState.Docked && dev.IsIdle && State(ModuleName.LP2) == LoadPortEntity.STATE.IDLE);
        }

        [Fact]
        public void ReadAndLoadLoadsCarrierThenRunsWaferIdRead()
        {
            var dev = HomedLoadPort(ModuleName.LP1, "1100000000000000000000000");
            RmIdle();
            // Clearing the log first means the "ReadWaferID end" match below can only come from
            // this run.
            OP.DoOperation("ClearLogList");
            Assert.True(OP.DoOperation("EFEM.ReadAndLoad", ModuleName.LP1));
            ProgramFixture.WaitFor(() => dev.DockState == FoupDockState.Docked && State(ModuleName.LP1) == LoadPortEntity.STATE.IDLE);
            Assert.Equal("1100000000000000000000000", Map(ModuleName.LP1));
            Assert.Contains(LogObject.GetLogList(), line => line.Contains("ReadWaferID end"));
            Assert.True(Rm.IsIdle);
        }

        [Fact]
        public void LoadWithoutCarrierFailsToErrorAndLpResetRecovers()
        {
            HomedLoadPort(ModuleName.LP1, "1100000000000000000000000");
            // Clearing input 42 takes away LP1's placement while the map file stays in place; the
            // wait makes sure the device has seen this before loading.
            DeviceImage.SetInput(Card, 42, false);
            ProgramFixture.WaitFor(() => !DEVICE.GetDevice<LoadPortBaseDevice>("LP1").IsPlacement);
            RmIdle();
            Assert.True(OP.DoOperation("LP1.Load"));
            // A load without placement ends the entity in ERROR and also puts RouteManager1 in
            // error; LPReset alone brings the port entity back to IDLE.
            WaitState(ModuleName.LP1, LoadPortEntity.STATE.ERROR);
            ProgramFixture.WaitFor(() => Rm.IsError);
            Assert.True(OP.DoOperation("LP1.LPReset"));
            WaitState(ModuleName.LP1, LoadPortEntity.STATE.IDLE);
            // Gives the placement input back for later tests.
            DeviceImage.SetInput(Card, 42, true);
        }

        [Fact]
        public void UnloadRefusedByLoadPortTimesOutToError()
        {
            var dev = HomedLoadPort(ModuleName.LP1, "1100000000000000000000000");
            Assert.True(OP.DoOperation("LP1.Load"));
            ProgramFixture.WaitFor(() => dev.DockState == FoupDockState.Docked && State(ModuleName.LP1) == LoadPortEntity.STATE.IDLE);
            RmIdle();
            // Writing LP1.fail with this content makes the unload fail; the device goes to error
            // first, then the entity and RouteManager1 follow.
            File.WriteAllText($"{ProgramFixture.Dir}/LP1.fail", "FPMU/21\n");
            Assert.True(OP.DoOperation("LP1.UnLoad"));
            ProgramFixture.WaitFor(() => dev.IsError);
            WaitState(ModuleName.LP1, LoadPortEntity.STATE.ERROR);
            ProgramFixture.WaitFor(() => Rm.IsError);
            // HomedLoadPort also deletes this file, so later port setups home normally either way.
            File.Delete($"{ProgramFixture.Dir}/LP1.fail");
        }

        [Fact]
        public void AbortReturnsLoadPortToIdleWithoutSystemError()
        {
            HomedLoadPort(ModuleName.LP1, "1100000000000000000000000");
            RmIdle();
            Assert.True(OP.DoOperation("LP1.Abort"));
            // Abort has no state to wait for, so a fixed 500 ms passes before checking that
            // neither the entity nor the route manager left idle.
            Thread.Sleep(500);
            Assert.Equal(LoadPortEntity.STATE.IDLE, State(ModuleName.LP1));
            Assert.True(Rm.IsIdle);
        }

        [Fact]
        public void FlipperHomeRoutineClosesClampAtOrigin()
        {
            FlipperHomed();
            Assert.True(OP.DoOperation("Flipper1.UnClamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampOpen);
            // A second home after UnClamp must close the clamp again, and the PLC then reports
            // M261 as "1".
            FlipperHomed();
            Assert.Equal("1", Plc("GET M261"));

            // 夹紧电机报警 (M264 低) 时夹爪不动: 回原点停在夹紧一步, 不先转回原点; 报警解除后夹紧完成再转回
            Assert.True(OP.DoOperation("Flipper1.UnClamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampOpen);
            try
            {
                Plc("SET M264 0");
                Assert.True(OP.DoOperation("Flipper1.Home"));
                // A fixed 3 s lets the routine reach the step where it stops. The state is read
                // from DeviceModel.TurnOverStation, the device, not from the entity.
                Thread.Sleep(3000);
                Assert.Equal(FlipperState.Gripping, DeviceModel.TurnOverStation.State);
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave the bit at 0 for later
                // tests; once it is restored the home can finish, which the wait below checks.
                Plc("SET M264 1");
            }
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.IsFlipperOrigin && Flipper.ClampClose);
        }

        [Fact]
        public void FlipperTurnsOverAndBackWithClamp()
        {
            FlipperHomed();
            // Clears any wafer left in slot 0 (count 1) so that CreateWafer starts from an empty
            // slot.
            WaferManager.Instance.DeleteWafer(ModuleName.Flipper1, 0, 1);
            WaferManager.Instance.CreateWafer(ModuleName.Flipper1, 0, WaferStatus.Normal);
            Assert.True(OP.DoOperation("Flipper1.TurnOver"));
            // Waits for Turning before waiting for idle, for the same reason as in FlipperHomed.
            ProgramFixture.WaitFor(() => Flipper.State == FlipperState.Turning);
            ProgramFixture.WaitFor(() => Flipper.IsIdle);
            Assert.True(Flipper.IsFlipperHorizontal);
            // Turning over marks the wafer held by the flipper as checked in wafer tracking.
            Assert.True(WaferManager.Instance.GetWafer(ModuleName.Flipper1, 0).IsChecked);
            Assert.True(OP.DoOperation("Flipper1.TurnOver"));
            ProgramFixture.WaitFor(() => Flipper.State == FlipperState.Turning);
            ProgramFixture.WaitFor(() => Flipper.IsIdle);
            Assert.True(Flipper.IsFlipperOrigin);
            Assert.True(OP.DoOperation("Flipper1.UnClamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampOpen);
            Assert.True(OP.DoOperation("Flipper1.Clamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampClose);
            // Removes the test wafer so later flipper tests start with an empty flipper.
            WaferManager.Instance.DeleteWafer(ModuleName.Flipper1, 0, 1);
        }

        [Fact]
        public void FlipperManualTurnJogsUntilStop()
        {
            FlipperHomed();
            // manualTurn with "P" starts a jog. PLC bit M516 reads "1" while it runs and "0" after
            // manualTurnStop, so both the entity state and the PLC are checked.
            Assert.True(OP.DoOperation("Flipper1.manualTurn", "P"));
            ProgramFixture.WaitFor(() => Flipper.State == FlipperState.TurnOverJog && Plc("GET M516") == "1");
            Assert.True(OP.DoOperation("Flipper1.manualTurnStop", "P"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Plc("GET M516") == "0");
        }

        [Fact]
        public void FlipperRefusesTurnWithClampOpenAndAbortStopsTurn()
        {
            FlipperHomed();
            Assert.True(OP.DoOperation("Flipper1.UnClamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampOpen);
            Assert.True(OP.DoOperation("Flipper1.TurnOver"));
            // With the clamp open the turn is refused: the device goes to Error while the entity
            // still reports idle at origin.
            ProgramFixture.WaitFor(() => DeviceModel.TurnOverStation.State == FlipperState.Error);
            Assert.True(Flipper.IsIdle && Flipper.IsFlipperOrigin);
            // Flipper1.Reset is needed to bring the device back to Idle before clamping and
            // turning again.
            Assert.True(OP.DoOperation("Flipper1.Reset"));
            ProgramFixture.WaitFor(() => DeviceModel.TurnOverStation.State == FlipperState.Idle);
            Assert.True(OP.DoOperation("Flipper1.Clamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampClose);
            Assert.True(OP.DoOperation("Flipper1.TurnOver"));
            ProgramFixture.WaitFor(() => Flipper.State == FlipperState.Turning);
            Assert.True(OP.DoOperation("Flipper1.Abort"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle);
            // After an abort during Turning, the flipper is expected to be back at origin 800 ms
            // after the entity turns idle.
            Thread.Sleep(800);
            Assert.True(Flipper.IsFlipperOrigin);
            // Sets M258 again so the next flipper test homes normally.
            Plc("SET M258 1");
        }

        [Fact]
        public void FlipperHomeTimesOutToErrorWhenMotorNeverInPosition()
        {
            FlipperHomed();
            Plc("SET M258 0");
            Assert.True(OP.DoOperation("Flipper1.Home"));
            // With M258 at 0 the home is expected to end in Error, so this wait allows up to 70 s.
            ProgramFixture.WaitFor(() => Flipper.State == FlipperState.Error, 70000);
            Plc("SET M258 1");
            // Reset is sent only after M258 has been restored.
            Assert.True(OP.DoOperation("Flipper1.Reset"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle);
        }

        [Fact]
        public void DeviceOperationDrivesLoadPortEntity()
        {
            var dev = HomedLoadPort(ModuleName.LP2, "1000000000000000000000000");
            // DeviceOperation with module "LP2" and operation "Load" reaches the same entity load
            // as LP2.Load, as the same dock, state and map checks show.
            Assert.True(OP.DoOperation("DeviceOperation", "LP2", "Load"));
            ProgramFixture.WaitFor(() => dev.DockState == FoupDockState.Docked && State(ModuleName.LP2) == LoadPortEntity.STATE.IDLE);
            Assert.Equal("1000000000000000000000000", Map(ModuleName.LP2));
        }

        [Fact]
        public void ManualScanCodeSetsCarrierIdAndScanReadsIt()
        {
            var dev = HomedLoadPort(ModuleName.LP1, "1100000000000000000000000");
            Assert.True(OP.DoOperation("SetManualScanCode", "LP1", "FOUP0042"));
            // The manual code shows up on the device as LPLotID immediately, without a wait.
            Assert.Equal("FOUP0042", dev.LPLotID);
            Assert.True(OP.DoOperation("Scan", "LP1"));
        }

        [Fact]
        public void ResetDeviceClearsFlipperError()
        {
            FlipperHomed();
            Assert.True(OP.DoOperation("Flipper1.UnClamp"));
            ProgramFixture.WaitFor(() => Flipper.IsIdle && Flipper.ClampOpen);
            Assert.True(OP.DoOperation("Flipper1.TurnOver"));
            ProgramFixture.WaitFor(() => DeviceModel.TurnOverStation.State == FlipperState.Error);
            // ResetDevice clears the flipper device's error without naming the flipper.
            Assert.True(OP.DoOperation("ResetDevice"));
            ProgramFixture.WaitFor(() => DeviceModel.TurnOverStation.State == FlipperState.Idle);
        }

        [Fact]
        public void FoupRfidOperationsWriteThenReadTheCarrierId()
        {
            // The first read on LP2 is expected to fail, and the same read succeeds after
            // WriteFoupRFID. "Write" on LP1 is a separate operation name that is also accepted.
            Assert.False(OP.DoOperation("ReadFoupRFID", "LP2"));
            Assert.True(OP.DoOperation("WriteFoupRFID", "LP2", "FOUP0042"));
            Assert.True(OP.DoOperation("ReadFoupRFID", "LP2"));
            Assert.True(OP.DoOperation("Write", "LP1", "FOUP0043"));
        }
    }
}
