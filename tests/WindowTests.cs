// 测试: 主窗口的 view model (MainWindowViewModel) 各项工作, 以及 EfemEntity 的 Online/Offline 操作
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Automation.BDaq;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.tool;
using Common.OP;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Xunit;

namespace briteDor.Tests
{
    [Collection("Program")]
    public class WindowTests
    {
        const string Card = "PCIE-1756,BID#0";
        /// <summary>
        /// LP1 map with wafers in slots 0 and 1.
        /// </summary>
        const string Map2 = "1100000000000000000000000\n";
        readonly MainWindowViewModel _vm;
        readonly RouteManager1 _rm = Singleton<RouteManager1>.Instance;

        public WindowTests(ProgramFixture program)
        {
            // The view model comes from the shared fixture, so its selection and SC edits persist
            // between tests.
            _vm = program.ViewModel;
        }

        /// <summary>窗口的 2 s 定时器触发一次: 调用 Load() 挂在 DispatcherTimer.Tick 上的处理</summary>
        void Tick()
        {
            // _dp is read as a public instance field; the test asserts that the timer is enabled
            // at a 2 s interval before firing it.
            object timer = typeof(MainWindowViewModel).GetField("_dp").GetValue(_vm);
            Assert.True((bool)timer.GetType().GetProperty("IsEnabled").GetValue(timer));
            Assert.Equal(TimeSpan.FromSeconds(2), timer.GetType().GetProperty("Interval").GetValue(timer));
            ((EventHandler)timer.GetType().GetField("Tick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(timer))(timer, EventArgs.Empty);
        }

        /// <summary>在列表里选一条消息, 如界面绑定 SelectedMsg</summary>
        void Select(string msg)
        {
            string raised = null;
            // Records the last PropertyName raised, so the assertion proves the setter notified
            // SelectedMsg.
            PropertyChangedEventHandler handler = (s, e) => raised = e.PropertyName;
            _vm.PropertyChanged += handler;
            _vm.SelectedMsg = msg;
            _vm.PropertyChanged -= handler;
            Assert.Equal("SelectedMsg", raised);
        }

        void Idle()
        {
            if (_rm.IsIdle)
                return;
            Select("HOME");
            _vm.ChangeState();
            // The home is started through the same message path as the window and may take up to
            // 60 s.
            ProgramFixture.WaitFor(() => _rm.IsIdle, 60000);
        }

        /// <summary>载具放上 (在位与放置传感器) 并 load</summary>
        LoadPortBaseDevice Loaded(string name)
        {
            // Sets inputs 41 to 44, the sensors of both ports, whichever port is named.
            foreach (var input in new[] { 41, 42, 43, 44 })
                DeviceImage.SetInput(Card, input, true);
            var lp = DEVICE.GetDevice<LoadPortBaseDevice>(name);
            if (!lp.IsLoaded)
            {
                // Load is retried until the device accepts it, because it can refuse while still
                // busy.
                ProgramFixture.WaitFor(() => lp.Load(out _));
                ProgramFixture.WaitFor(() => lp.IsLoaded);
            }
            return lp;
        }

        /// <summary>
        /// Matches log lines for replies received on the LP1 pseudo-terminal that contain the given
        /// text.
        /// </summary>
        static bool Received(string reply) => LogObject.GetLogList().ToList().Any(l => l.Contains("/tmp/jetefem/LP1 Receive Message:") && l.Contains(reply));

        [Fact]
        public void ConfigValuesEditedInGridAreWrittenToSC()
        {
            Assert.Equal("PortName", _vm.SCTree.Children.Single(c => c.Name == "LoadPort").Children.Single(c => c.Name == "LP1").Items.Single().Name);
            var system = _vm.SCTree.Children.Single(c => c.Name == "System");
            // Opening the System node fills GridDatas with its items; original values are saved
            // first and written back in the finally block.
            system.ShowItems.Execute(system.Items);
            var rows = _vm.GridDatas.ToDictionary(r => r.Name);
            var saved = rows.Values.ToDictionary(r => r.Name, r => r.CurrentValue);
            try
            {
                foreach (var edit in new[] { ("TimeLimitEfemComandDelay", "61"), ("OnlyLotId", "True"), ("EFEMNUM", "002") })
                {
                    rows[edit.Item1].Setpoint = edit.Item2;
                    // Confirming must update both the row and SC with typed values: 61 as int,
                    // True as bool and "002" as a string that keeps its leading zeros.
                    rows[edit.Item1].Comfirm.Execute(rows[edit.Item1]);
                    Assert.Equal(edit.Item2, rows[edit.Item1].CurrentValue);
                }
                Assert.Equal(61, SC.GetValue<int>("System.TimeLimitEfemComandDelay"));
                Assert.True(SC.GetValue<bool>("System.OnlyLotId"));
                Assert.Equal("002", SC.GetStringValue("System.EFEMNUM"));
            }
            finally
            {
                foreach (var item in saved)
                    SC.SetItemValueFromString("System." + item.Key, item.Value);
            }
        }

        [Fact]
        public void IntegerThatDoesNotParseIsLeftUnchanged()
        {
            var robot = _vm.SCTree.Children.Single(c => c.Name == "Robot");
            robot.ShowItems.Execute(robot.Items);
            var row = _vm.GridDatas.Single(r => r.Name == "TimeLimitRobotHome");
            string before = row.CurrentValue;
            // "3O" ends with a letter O, so it does not parse as an integer and neither SC nor the
            // row may change.
            row.Setpoint = "3O";
            row.Comfirm.Execute(row);
            Assert.Equal(before, SC.GetStringValue("Robot.TimeLimitRobotHome"));
            Assert.Equal(before, row.CurrentValue);
        }

        [Fact]
        public void InputSetOnCardIsListedAfterTimer()
        {
            DeviceImage.SetInput(Card, 33, true);
            try
            {
                ProgramFixture.WaitFor(() =>
                {
                    // Each poll fires the timer once more, so the input list refreshes until input
                    // 33 shows as DI_SMIF2MappingSensorLaser being true.
                    Tick();
                    return _vm.DiItemList.Single(i => i.Name == "DI_SMIF2MappingSensorLaser").BoolValue;
                });
            }
            finally
            {
                DeviceImage.SetInput(Card, 33, false);
            }
        }

        [Fact]
        public void FlipperStateShownAfterTimer()
        {
            // Cleared first, so the equality only holds if Tick wrote the flipper state.
            _vm.FlipperState = null;
            Tick();
            Assert.Equal(_rm.GetFlipper().State.ToString(), _vm.FlipperState);
        }

        [Fact]
        public void ChangeStateMapWaferRecordsTheMap()
        {
            // The message list offered by the window must be exactly the MSG names in enum order.
            Assert.Equal(Enum.GetNames(typeof(RouteManager1.MSG)), _vm.RTMsg);
            Idle();
            Loaded("LP1");
            File.WriteAllText(Path.Combine(ProgramFixture.Dir, "LP1.map"), Map2);
            // All 25 records are removed, so any record afterwards must come from the new map:
            // slots 0 and 1 present, slot 2 empty.
            WaferManager.Instance.DeleteWafer(ModuleName.LP1, 0, 25);
            Select("MapWafer");
            _vm.ChangeState();
            ProgramFixture.WaitFor(() => _rm.IsIdle && WaferManager.Instance.CheckHasWafer(ModuleName.LP1, 1));
            Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.LP1, 0));
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.LP1, 2));
        }

        [Fact]
        public void ChangeStatePickThenPlaceOnCoolingBuffer1()
        {
            Idle();
            File.WriteAllText(Path.Combine(ProgramFixture.Dir, "CoolingBuffer1.map"), "1\n");
            WaferManager.Instance.DeleteWafer(ModuleName.CoolingBuffer1, 0, 1);
            WaferManager.Instance.CreateWafer(ModuleName.CoolingBuffer1, 0, WaferStatus.Normal);
            string delay = SC.GetStringValue("System.CoolingPinDownDelay");
            // The pin-down delay is set to 0 and saved as a string so SetItemValueFromString can
            // restore it exactly.
            SC.SetItemValue("System.CoolingPinDownDelay", 0);
            try
            {
                Select("Pick");
                _vm.ChangeState();
                ProgramFixture.WaitFor(() => _rm.IsIdle && WaferManager.Instance.CheckNoWafer(ModuleName.CoolingBuffer1, 0), 30000);
                Select("Place");
                _vm.ChangeState();
                ProgramFixture.WaitFor(() => _rm.IsIdle && WaferManager.Instance.CheckHasWafer(ModuleName.CoolingBuffer1, 0), 30000);
            }
            finally
            {
                SC.SetItemValueFromString("System.CoolingPinDownDelay", delay);
            }
        }

        static int Wafers(ModuleName module) => WaferManager.Instance.GetWafers(module).Count(w => !w.IsEmpty);

        [Fact]
        public void StartCycleMovesTheWafersFromLP1ToLP2()
        {
            Idle();
            Loaded("LP1");
            Loaded("LP2");
            File.WriteAllText(Path.Combine(ProgramFixture.Dir, "LP1.map"), Map2);
            // LP2's map is 25 zeros, and the records are reset to two wafers in LP1 slots 0 and 1.
            File.WriteAllText(Path.Combine(ProgramFixture.Dir, "LP2.map"), new string('0', 25) + "\n");
            WaferManager.Instance.DeleteWafer(ModuleName.LP1, 0, 25);
            WaferManager.Instance.DeleteWafer(ModuleName.LP2, 0, 25);
            WaferManager.Instance.CreateWafer(ModuleName.LP1, 0, WaferStatus.Normal);
            WaferManager.Instance.CreateWafer(ModuleName.LP1, 1, WaferStatus.Normal);
            _vm.StartCycle();
            try
            {
                ProgramFixture.WaitFor(() => _rm.IsCycle);
                // The cycle must first start and then finish within 60 s, after which both wafers
                // are in LP2.
                ProgramFixture.WaitFor(() => !_rm.IsCycle, 60000);
                Assert.True(_rm.IsIdle);
                Assert.Equal(0, Wafers(ModuleName.LP1));
                Assert.Equal(2, Wafers(ModuleName.LP2));
            }
            finally
            {
                // A cycle still running after a failed assertion is aborted, so later tests find
                // the manager idle.
                if (_rm.IsCycle)
                {
                    _rm.PostMsg(RouteManager1.MSG.ABORT);
                    ProgramFixture.WaitFor(() => _rm.IsIdle);
                }
            }
        }

        [Fact]
        public void LoadPortDebugCommandsAreAnsweredByLoadPort()
        {
            var lp = DEVICE.GetDevice<LoadPortBaseDevice>("LP1");
            if (lp.IsLoaded)
            {
                // The port is unloaded first, retrying until accepted.
                ProgramFixture.WaitFor(() => lp.Unload(out _));
                ProgramFixture.WaitFor(() => !lp.IsLoaded);
            }
            // The log is cleared so Received only matches this test's replies.
            LogObject.ClearLogList();
            _vm.LPSetCommand = "RSET";
            _vm.SetParam = "";
            _vm.SendSet();
            ProgramFixture.WaitFor(() => Received("SET:RSET;"));
            _vm.LPGetCommand = "STAS";
            _vm.SendGet();
            ProgramFixture.WaitFor(() => Received("GET:STAS/"));
            Assert.Contains("ORGN", _vm.LPMOV);
            _vm.LPMovCommand = "ORGN";
            _vm.SendMov();
            ProgramFixture.WaitFor(() => Received("INF:ORGN;"));
        }

        /// <summary>
        /// Collects each Trace.WriteLine message under a lock, since trace output may come from
        /// other threads; Write calls are ignored.
        /// </summary>
        class Lines : TraceListener
        {
            public readonly List<string> All = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                lock (All)
                    All.Add(message);
            }
        }

        [Fact]
        public void GetSomeDeviceFindsTheDevicesItNames()
        {
            var lines = new Lines();
            Trace.Listeners.Add(lines);
            _vm.GetSomeDevice();
            // The listener is attached only for this call, so lines.All holds just its messages,
            // and the not-found message must be absent.
            Trace.Listeners.Remove(lines);
            foreach (var found in new[] { "LP设备获取完毕", "Robot设备获取完毕", "LL1设备获取完毕", "coolingBuffer1设备获取完毕" })
                Assert.Contains(found, lines.All);
            Assert.DoesNotContain("暂无此设备", lines.All);
        }

        [Fact]
        public void OnlineAndOfflineSwitchHostControlOfSignalTower()
        {
            var efem = Singleton<EfemEntity>.Instance;
            var tower = DEVICE.GetDevice<IoSignalTower>("SignalTower");
            // Offline first gives a known start; Online must set online mode and signal-tower host
            // control, and Offline must clear both.
            Assert.True(OP.DoOperation("Offline"));
            ProgramFixture.WaitFor(() => !efem.IsOnlineMode);
            Assert.True(OP.DoOperation("Online"));
            ProgramFixture.WaitFor(() => efem.IsOnlineMode && tower.HostControl);
            Assert.True(OP.DoOperation("Offline"));
            ProgramFixture.WaitFor(() => !efem.IsOnlineMode && !tower.HostControl);
        }

        [Fact]
        public void OnlineRefusedWhileSystemIsBusy()
        {
            var efem = Singleton<EfemEntity>.Instance;
            OP.DoOperation("Offline");
            ProgramFixture.WaitFor(() => !efem.IsOnlineMode);
            Select("HOME");
            _vm.ChangeState();
            ProgramFixture.WaitFor(() => _rm.IsRunning);
            // Online is requested while the home is running, and the EFEM must still be offline
            // after the manager returns to Idle.
            OP.DoOperation("Online");
            ProgramFixture.WaitFor(() => _rm.IsIdle, 60000);
            Assert.False(efem.IsOnlineMode);
        }
    }
}
