/*
 * Checks the program's device drivers end to end: each test gets a device from DEVICE, an
 * operation through OP or an IO point from IO, starts an action, and polls with
 * ProgramFixture.WaitFor until the driver reports the expected state. Faults are injected by
 * writing files under ProgramFixture.Dir or DeviceImage.FailFile, by changing card inputs through
 * DeviceImage, or by text commands sent to a TCP listener on port 6732. Every test undoes its
 * change in a finally block and then waits for the normal state, because all tests in the Program
 * collection share one running program, so a change left behind would carry into the next test.
 */
using System.IO;
using System.Net.Sockets;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using Automation.BDaq;
using briteDor.Devices;
using briteDor.Devices.EFEM;
using briteDor.Devices.PA;
using briteDor.Modules;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Xunit;
using FlipperState = briteDor.Devices.FLP.FlipperState;

namespace briteDor.Tests
{
    /// <summary>各设备经程序自己的驱动与其替身对接: 载入口, 机械手, 预对准器, 翻转台, 冷却缓冲, 装载锁, PLC</summary>
    [Collection("Program")]
    public class DeviceTests
    {
        /// <summary>
        /// Card name passed to DeviceImage.SetInput and GetOutput; the numbers given with it (6,
        /// 10, 24) are bit positions on that card.
        /// </summary>
        const string Card = "PCIE-1756,BID#0";

        /// <summary>
        /// The body is empty; taking the fixture as a parameter makes xUnit build it before any
        /// test here runs, and the tests use only its static members.
        /// </summary>
        public DeviceTests(ProgramFixture program)
        {
        }

        /// <summary>
        /// Returns a load port that is homed and idle: an error left by an earlier test is cleared
        /// first, so each test can start from any state the previous one ended in.
        /// </summary>
        static LoadPortBaseDevice HomedLoadPort(string name)
        {
            var lp = DEVICE.GetDevice<LoadPortBaseDevice>(name);
            if (lp.IsError)
                Assert.True(lp.ClearError(out _));
            // Home is sent only once the port is idle or in Initializing, not while it is still
            // busy with an earlier command.
            ProgramFixture.WaitFor(() => lp.IsIdle || lp.CurrentState == LoadPortStateEnum.Initializing);
            Assert.True(lp.Home(out string reason), reason);
            ProgramFixture.WaitFor(() => lp.IsIdle && lp.IsHomed);
            return lp;
        }

        /// <summary>
        /// Sends Clamp when on is true and Unclamp otherwise, then waits for idle with ClampState
        /// Close for on and Open for off; the driver's reason text becomes the assertion message.
        /// </summary>
        static void Clamp(LoadPortBaseDevice lp, bool on)
        {
            string reason;
            Assert.True(on ? lp.Clamp(out reason) : lp.Unclamp(out reason), reason);
            ProgramFixture.WaitFor(() => lp.IsIdle && lp.ClampState == (on ? FoupClampState.Close : FoupClampState.Open));
        }

        /// <summary>
        /// Each call opens a new connection, sends one command line and returns the first reply
        /// line; the using block closes the connection, so polling inside WaitFor opens one
        /// connection per check.
        /// </summary>
        static string Plc(string line)
        {
            using (var client = new TcpClient("127.0.0.1", 6732))
            {
                var stream = client.GetStream();
                var writer = new StreamWriter(stream) { AutoFlush = true };
                // AutoFlush sends the line before ReadLine waits; with a buffered writer the
                // command would not leave and the read would block.
                writer.Write(line + "\n");
                return new StreamReader(stream).ReadLine();
            }
        }

        [Fact]
        public void LoadPortHomeReadsStatus()
        {
            var lp = HomedLoadPort("LP1");

            Assert.Equal(FoupDoorState.Closed, lp.DoorState);
            Assert.Equal(FoupDockState.UnDock, lp.DockState);
        }

        [Fact]
        public void LoadPortClampsAndUnclamps()
        {
            var lp = HomedLoadPort("LP1");
            // The test toggles the clamp and then restores it, so it works from either state: if
            // the port starts clamped it unclamps, then clamps again.
            bool clamped = lp.ClampState == FoupClampState.Close;

            Clamp(lp, !clamped);
            Clamp(lp, clamped);
        }

        [Fact]
        public void LoadPortDocksAndUndocks()
        {
            var lp = HomedLoadPort("LP1");
            // Dock is issued only with the carrier clamped, so the clamp is closed first when it
            // is open.
            if (lp.ClampState != FoupClampState.Close)
                Clamp(lp, true);

            Assert.True(lp.Dock(out string reason), reason);
            ProgramFixture.WaitFor(() => lp.IsIdle && lp.DockState == FoupDockState.Docked);
            Assert.True(lp.Undock(out reason), reason);
            ProgramFixture.WaitFor(() => lp.IsIdle && lp.DockState == FoupDockState.UnDock);
        }

        [Fact]
        public void LoadPortOpenMapsCarrierAndCloses()
        {
            var lp = HomedLoadPort("LP1");
            var port = new LoadPortServerModule("LP1");
            // Open is expected to report exactly this 25-character map in lp.SlotMap, so the file
            // must be in place before Open is called.
            File.WriteAllText(ProgramFixture.Dir + "/LP1.map", "1010000000000000000000001\n");
            try
            {
                Assert.True(port.Open(out string reason), reason);
                ProgramFixture.WaitFor(() => lp.IsIdle && lp.IsLoaded);
                Assert.Equal("1010000000000000000000001", lp.SlotMap);
                Assert.Equal(FoupDoorState.Open, lp.DoorState);

                Assert.True(port.Close(out reason), reason);
                ProgramFixture.WaitFor(() => lp.IsIdle && !lp.IsLoaded);
                Assert.Equal(FoupDoorState.Closed, lp.DoorState);
                Assert.Equal(FoupDockState.UnDock, lp.DockState);
            }
            finally
            {
                // Writes back a fixed LP1 map so later tests see the same content however this
                // test ended.
                File.WriteAllText(ProgramFixture.Dir + "/LP1.map", "1100000000000000000000000\n");
            }
        }

        [Fact]
        public void LoadPortAbortPutsDriverInError()
        {
            var lp = HomedLoadPort("LP2");
            // While this file exists the Load that follows is expected to end in Error; it is
            // deleted in finally before ClearError so the recovery is not disturbed by it.
            File.WriteAllText(ProgramFixture.Dir + "/LP2.fail", "FPML/21\n");
            try
            {
                Assert.True(lp.Load(out string reason), reason);
                ProgramFixture.WaitFor(() => lp.IsError);
                Assert.Equal(LoadPortStateEnum.Error, lp.CurrentState);
            }
            finally
            {
                File.Delete(ProgramFixture.Dir + "/LP2.fail");
            }
            // Recovery path: after ClearError the driver must reach idle with no error.
            Assert.True(lp.ClearError(out string text), text);
            ProgramFixture.WaitFor(() => lp.IsIdle && !lp.IsError);

            // 无法解析的应答 (一位的错误码) 之后, 后续应答照常处理
            File.WriteAllText(ProgramFixture.Dir + "/LP2.fail", "FCCL/4\n");
            try
            {
                Assert.True(lp.Clamp(out text), text);
                // A fixed pause rather than a wait on a state: this part only requires that the
                // driver still works afterwards, which the ClearError and wait below check.
                System.Threading.Thread.Sleep(500);
            }
            finally
            {
                File.Delete(ProgramFixture.Dir + "/LP2.fail");
            }
            Assert.True(lp.ClearError(out text), text);
            ProgramFixture.WaitFor(() => lp.IsIdle && !lp.IsError);
        }

        [Fact]
        public void RobotPicksAndPlacesWithWaferRecord()
        {
            var robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            // The map marks only slot 0, and a wafer record is created for LP2 slot 0, so the
            // driver's slot data and WaferManager agree before the pick.
            File.WriteAllText(ProgramFixture.Dir + "/LP2.map", "1000000000000000000000000\n");
            WaferManager.Instance.CreateWafer(ModuleName.LP2, 0, WaferStatus.Normal);
            try
            {
                Assert.True(robot.Home());
                ProgramFixture.WaitFor(() => robot.IsIdle);

                Assert.True(robot.Pick(Hand.Blade1, "LP2", 0));
                ProgramFixture.WaitFor(() => robot.IsIdle);
                Assert.True(robot.IsWaferPresenceOnBlade1);
                // A pick moves the wafer record from LP2 slot 0 to Robot slot 0; the place below
                // moves it back.
                Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0));
                Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.LP2, 0));

                Assert.True(robot.Place(Hand.Blade1, "LP2", 0));
                ProgramFixture.WaitFor(() => robot.IsIdle);
                Assert.False(robot.IsWaferPresenceOnBlade1);
                Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0));
                Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.LP2, 0));
            }
            finally
            {
                // Removes the wafer record and writes an empty map for LP2, so later LP2 tests do
                // not find this wafer.
                WaferManager.Instance.DeleteWafer(ModuleName.LP2, 0, 1);
                File.WriteAllText(ProgramFixture.Dir + "/LP2.map", "0000000000000000000000000\n");
            }
        }

        [Fact]
        public void AlignerHomes()
        {
            var aligner = DEVICE.GetDevice<PreAligner>("Aligner1");

            Assert.True(aligner.Home(out string reason), reason);
            // Home returns before the motion ends: Busy is already true right after the call and
            // clears only later.
            Assert.True(aligner.Busy);
            ProgramFixture.WaitFor(() => !aligner.Busy);
            Assert.False(aligner.Error);
            Assert.Equal(PreAligner.PAStatus.Idle, aligner.Status);
        }

        [Fact]
        public void FlipperClampsAndTurnsOver()
        {
            var flipper = Singleton<RouteManager1>.Instance.GetFlipper();
            Common.OP.OP.DoOperation("Flipper1.Home");
            // Waiting for Homing first keeps the next wait from passing on the idle, clamped,
            // origin state the flipper may have had before Home took effect; 15000 is the longer
            // limit given to that wait.
            ProgramFixture.WaitFor(() => flipper.State == FlipperState.Homing);
            ProgramFixture.WaitFor(() => flipper.IsIdle && flipper.ClampClose && flipper.IsFlipperOrigin, 15000);

            Common.OP.OP.DoOperation("Flipper1.TurnOver");
            ProgramFixture.WaitFor(() => flipper.IsIdle && flipper.IsFlipperHorizontal);

            Common.OP.OP.DoOperation("Flipper1.UnClamp");
            // Both clamp sensors are checked each time, so a single sensor that never changes
            // would fail the test.
            ProgramFixture.WaitFor(() => flipper.IsIdle && flipper.ClampOpen && !flipper.ClampClose);
            Common.OP.OP.DoOperation("Flipper1.Clamp");
            ProgramFixture.WaitFor(() => flipper.IsIdle && flipper.ClampClose && !flipper.ClampOpen);
        }

        [Fact]
        public void CoolingBufferLiftsUpAndDown()
        {
            var module = new BufferServerModule("CoolingBuffer1");
            var buffer = module.GetDevice();

            Assert.True(module.LiftUp(out string reason), reason);
            ProgramFixture.WaitFor(() => !buffer.Busy);
            Assert.False(buffer.Error);
            Assert.True(buffer.CheckPinUp());

            // LiftDown takes the wafer size; after it the test expects CheckMovedDown and
            // Feedback4Inch to be true.
            Assert.True(module.LiftDown(WaferSize.Wafer300, out reason), reason);
            ProgramFixture.WaitFor(() => !buffer.Busy);
            Assert.False(buffer.Error);
            Assert.True(buffer.CheckMovedDown());
            Assert.True(buffer.Feedback4Inch);
        }

        [Fact]
        public void LoadLockFollowsItsDoorInterlock()
        {
            var ll = DEVICE.GetDevice<LoadLockDevice>("LL1");
            try
            {
                DeviceImage.SetInput(Card, 10, false);
                // The input change reaches the load lock only on a later scan, so the test waits
                // for the interlock to take effect before reading the reason text.
                ProgramFixture.WaitFor(() => !ll.IsEnableTransferWafer(out _));
                ll.IsEnableTransferWafer(out string reason);
                Assert.Equal("LL1 is not ready for transfer", reason);
                // With input 10 off, card output 6 is expected to be off as well.
                Assert.False(DeviceImage.GetOutput(Card, 6));
            }
            finally
            {
                DeviceImage.SetInput(Card, 10, true);
            }
            // Waits until both the interlock and output 6 are back before the next test runs.
            ProgramFixture.WaitFor(() => ll.IsEnableTransferWafer(out _) && DeviceImage.GetOutput(Card, 6));
        }

        [Fact]
        public void CardBitErrorEndsTheCycleAsFailed()
        {
            var curtain = IO.GetDi("DI_GratingSensorIN1");
            var output = IO.GetDo("DO_LP2E84LoadReq");
            // Starts only once the curtain input reads true, so the check below shows a value kept
            // from before the fault, not one that was never read.
            ProgramFixture.WaitFor(() => curtain.Value);
            try
            {
                // While this file exists, inputs keep the value last read and the output write to
                // the card does not happen, as the two asserts below check.
                File.WriteAllText(DeviceImage.FailFile, "di 2\ndo 0\n");
                Assert.True(output.SetValue(true, out string reason), reason);
                System.Threading.Thread.Sleep(500);
                Assert.True(curtain.Value);
                // DO_LP2E84LoadReq is set but output 24 stays off, so the write is not treated as
                // done while the file exists.
                Assert.False(DeviceImage.GetOutput(Card, 24));
            }
            finally
            {
                File.Delete(DeviceImage.FailFile);
            }
            // Once the file is gone the value already set on the point reaches the card in a later
            // cycle without being set again.
            ProgramFixture.WaitFor(() => DeviceImage.GetOutput(Card, 24));
            output.SetValue(false, out _);
            ProgramFixture.WaitFor(() => !DeviceImage.GetOutput(Card, 24));
        }

        [Fact]
        public void PlcInputsReadAndOutputsWritten()
        {
            var input = IO.GetDi("DI_FlipperEnableToRobot");
            var output = IO.GetDo("DO_FlipperClampSEL0");
            try
            {
                // Each PLC command is expected to answer "OK"; M260 at 0 must clear
                // DI_FlipperEnableToRobot and the turn-over station's ready flag.
                Assert.Equal("OK", Plc("SET M260 0"));
                ProgramFixture.WaitFor(() => !input.Value && !DeviceModel.TurnOverStation.IsReadyForRobot);
                Assert.True(output.SetValue(true, out string reason), reason);
                // Setting DO_FlipperClampSEL0 must show up in the PLC as M519 reading "1".
                ProgramFixture.WaitFor(() => Plc("GET M519") == "1");
            }
            finally
            {
                // Restores M260 and the output in finally, and the wait after it checks that both
                // values are back before the next step.
                Plc("SET M260 1");
                output.SetValue(false, out _);
            }
            ProgramFixture.WaitFor(() => input.Value && Plc("GET M519") == "0");

            // PLC 以错误结束代码应答时, 输入保持上次读到的值
            Assert.Equal("OK", Plc("FAIL C051"));
            try
            {
                System.Threading.Thread.Sleep(300);
                // After a 300 ms pause the input still holds true, the value read before FAIL C051
                // was sent.
                Assert.True(input.Value);
            }
            finally
            {
                // FAIL 0 is sent in finally, so later tests get normal replies from the PLC again.
                Plc("FAIL 0");
            }
        }
    }
}
