/*
 * Tests host commands end to end. Each test opens a Host session on the program's EFEM TCP
 * service, sends MOV:, GET: or SET: commands and checks the ACK/CAN/NAK answer and the INF/ABS end
 * line. It then inspects devices, IO, wafer tracking or configuration. Host wraps HostClient: Ask
 * returns the immediate answer, while Do also asserts ACK and waits for the end line, keeping
 * events that arrive meanwhile in Seen. The constructor and Dispose switch the program online and
 * back offline around every test, and most tests start from InitializedHost. Map files under
 * ProgramFixture.Dir decide which slots an opened carrier reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using Automation.BDaq;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Xunit;

namespace briteDor.Tests
{
    /// <summary>上位机命令经程序自己的 EFEM 服务 (TCP, READY/COMM 握手之后) 对设备替身做事; 以及命令所依的策略与参数解析</summary>
    [Collection("Program")]
    public class HostCommandTests : IDisposable
    {
        /// <summary>
        /// Card name used by SetDi to fake digital inputs.
        /// </summary>
        const string Card = "PCIE-1756,BID#0";

        /// <summary>程序启动时离线; 上位机命令须先由操作员端切到在线 (操作 Online), 测试结束切回离线</summary>
        public HostCommandTests(ProgramFixture program)
        {
            // Waits up to 30 s for RouteManager1 to stop running, so online mode is not requested
            // while it is busy.
            ProgramFixture.WaitFor(() => !Singleton<RouteManager1>.Instance.IsRunning, 30000);
            Common.OP.OP.DoOperation("Online");
            // Commands need online mode; the MAINTENANCE refusal in
            // PoliciesRefuseWhatTheStateForbids shows what happens when it is off.
            ProgramFixture.WaitFor(() => EfemEntity.Instance.IsOnlineMode);
        }

        public void Dispose()
        {
            Common.OP.OP.DoOperation("Offline");
            ProgramFixture.WaitFor(() => !EfemEntity.Instance.IsOnlineMode);
        }

        /// <summary>上位机一侧的会话: 发命令, 读应答 (ACK/CAN/NAK) 与结束 (INF/ABS); 其间收到的事件记在 Seen</summary>
        sealed class Host : IDisposable
        {
            /// <summary>
            /// Each Host opens its own connection, and its constructor completes the handshake so
            /// commands can follow at once.
            /// </summary>
            readonly HostClient _client = new HostClient();
            /// <summary>
            /// Every line that Next skipped, in arrival order; tests look for events here after Do
            /// returns.
            /// </summary>
            public readonly List<string> Seen = new List<string>();

            public Host()
            {
                _client.Handshake();
            }

            /// <summary>
            /// Reads messages one by one and returns the first that match accepts, adding the rest
            /// to Seen. The remaining time is recomputed each round and floored at 1 ms. Once it is
            /// used up, HostClient.Read throws TimeoutException.
            /// </summary>
            public string Next(Func<string, bool> match, int timeoutMs = 30000)
            {
                var end = DateTime.Now.AddMilliseconds(timeoutMs);
                while (true)
                {
                    var line = _client.Read("", (int)Math.Max(1, (end - DateTime.Now).TotalMilliseconds));
                    if (match(line))
                        return line;
                    Seen.Add(line);
                }
            }

            public string Ask(string command)
            {
                _client.Send(command);
                // Strips the three-letter kind and the colon; for example, "MOV:OPEN/P1" gives
                // "OPEN/P1", and answers echo only this body.
                var body = command.Substring(4);
                // Any NAK matches, because a NAK may echo other text ("FOO:INIT/ALL" is answered
                // "NAK:INIT/ALL"). An ACK must echo the body exactly, and a CAN carries the body,
                // then "|" and the reason.
                return Next(l => l.StartsWith("NAK:") || l == "ACK:" + body || l.StartsWith("CAN:" + body + "|"));
            }

            /// <summary>命令被接受 (ACK) 并结束, 返回结束行 (INF:/ABS:)</summary>
            public string Do(string command)
            {
                var body = command.Substring(4);
                Assert.Equal("ACK:" + body, Ask(command));
                // Accepts INF with the bare body, INF with data after "/" (for example
                // "INF:MAPDT/P1/1100…" for "GET:MAPDT/P1"), or ABS with the body, "|" and a
                // reason.
                return Next(l => l == "INF:" + body || l.StartsWith("INF:" + body + "/") || l.StartsWith("ABS:" + body + "|"));
            }

            /// <summary>
            /// Sends without waiting; the answer and end line are later matched or put into Seen by
            /// Next. This lets a test issue a second command while the first is still running.
            /// </summary>
            public void Send(string command)
            {
                _client.Send(command);
            }

            public void Dispose()
            {
                _client.Dispose();
            }
        }

        static Host InitializedHost()
        {
            var host = new Host();
            // MOV:INIT/ALL must end with INF before the session is handed out, so every unit is
            // initialized.
            Assert.Equal("INF:INIT/ALL", host.Do("MOV:INIT/ALL"));
            return host;
        }

        /// <summary>换上新载具 (映射文件) 并打开: 先 CLOSE (已关时亦可), 再 OPEN</summary>
        static void Open(Host host, string port, string map)
        {
            // "P1" becomes "LP1.map", the file whose string the port reports as its map when
            // opened.
            File.WriteAllText(Path.Combine(ProgramFixture.Dir, port.Replace("P", "LP") + ".map"), map + "\n");
            host.Do("MOV:CLOSE/" + port);
            Assert.Equal("INF:OPEN/" + port, host.Do("MOV:OPEN/" + port));
        }

        static void SetDi(string name, bool value)
        {
            // IO.GetDi resolves the configured input name to its bit index on the card.
            DeviceImage.SetInput(Card, IO.GetDi(name).Index, value);
        }

        [Fact]
        public void InitAndOriginCommandsDriveTheUnitsAndReportSignals()
        {
            using (var host = new Host())
            {
                Assert.Equal("INF:INIT/ALL", host.Do("MOV:INIT/ALL"));
                // INIT/ALL produces signal status events for both ports and the system; Do
                // collected them in Seen while it waited.
                Assert.Contains(host.Seen, l => l.StartsWith("EVT:SIGSTAT/P1/"));
                Assert.Contains(host.Seen, l => l.StartsWith("EVT:SIGSTAT/P2/"));
                Assert.Contains(host.Seen, l => l.StartsWith("EVT:SIGSTAT/SYS/"));
                Assert.Equal("INF:INIT/P1", host.Do("MOV:INIT/P1"));
                Assert.True(DEVICE.GetDevice<LoadPortBaseDevice>("LP1").IsHomed);
                Assert.Equal("INF:INIT/ROB", host.Do("MOV:INIT/ROB"));
                Assert.Equal("INF:ORGSH/ROB", host.Do("MOV:ORGSH/ROB"));
                Assert.Equal("INF:HOME/P2", host.Do("MOV:HOME/P2"));
                Assert.True(DEVICE.GetDevice<RobotBaseDevice>("Robot").IsIdle);
            }
        }

        [Fact]
        public void CarrierCommandsClampDockOpenMapAndClose()
        {
            using (var host = InitializedHost())
            {
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>("LP1");
                File.WriteAllText(Path.Combine(ProgramFixture.Dir, "LP1.map"), "1100000000000000000000000\n");
                host.Do("MOV:CLOSE/P1");
                Assert.Equal("INF:UNLOCK/P1", host.Do("MOV:UNLOCK/P1"));
                Assert.Equal(FoupClampState.Open, lp.ClampState);
                Assert.Equal("INF:LOCK/P1", host.Do("MOV:LOCK/P1"));
                Assert.Equal(FoupClampState.Close, lp.ClampState);
                Assert.Equal("INF:DOCK/P1", host.Do("MOV:DOCK/P1"));
                Assert.Equal("INF:UNDOCK/P1", host.Do("MOV:UNDOCK/P1"));
                Assert.Equal("INF:UNLOCK/P1", host.Do("MOV:UNLOCK/P1"));
                Assert.Equal(FoupClampState.Open, lp.ClampState);

                Assert.Equal("INF:OPEN/P1", host.Do("MOV:OPEN/P1"));
                // Opening maps the carrier and sends EVT:MAPDT with the map file's string, and
                // GET:MAPDT returns the same data.
                Assert.Contains("EVT:MAPDT/P1/1100000000000000000000000", host.Seen);
                Assert.Equal("INF:MAPDT/P1/1100000000000000000000000", host.Do("GET:MAPDT/P1"));
                // Cleared so the next check sees only the map event produced by WAFSH.
                host.Seen.Clear();
                Assert.Equal("INF:WAFSH/P1", host.Do("MOV:WAFSH/P1"));
                Assert.Contains("EVT:MAPDT/P1/1100000000000000000000000", host.Seen);
                Assert.Equal("INF:CLOSE/P1", host.Do("MOV:CLOSE/P1"));
                Assert.Equal(FoupDockState.UnDock, lp.DockState);
                // After CLOSE there is no map to report, so GET:MAPDT is cancelled with reason
                // CLOSE.
                Assert.Equal("CAN:MAPDT/P1|CLOSE", host.Ask("GET:MAPDT/P1"));
            }
        }

        [Fact]
        public void WaferMoveCommandsMoveWafersWithTheRobot()
        {
            using (var host = InitializedHost())
            {
                Open(host, "P1", "1100000000000000000000000");
                Open(host, "P2", "0000000000000000000000000");
                // 已打开的载具再 LOCK (端口随后查询状态), 仍可取放片
                Assert.Equal("INF:LOCK/P1", host.Do("MOV:LOCK/P1"));
                // "P101" names port P1, slot 01. After ARM1 picks it up, STATE/TRACK reads 010000.
                Assert.Equal("INF:LOAD/P101/ARM1", host.Do("MOV:LOAD/P101/ARM1"));
                Assert.Equal("INF:STATE/TRACK/010000", host.Do("GET:STATE/TRACK"));
                Assert.Equal("INF:UNLOAD/P201/ARM1", host.Do("MOV:UNLOAD/P201/ARM1"));
                // TRANS picks slot 2 of P1 with ARM2 and places it into slot 3 of P2. P1 then
                // reads all zeros and P2 reads 101…: slot 1 from the UNLOAD and slot 3 from this
                // TRANS.
                Assert.Equal("INF:TRANS/P102/ARM2/ARM2/P203", host.Do("MOV:TRANS/P102/ARM2/ARM2/P203"));
                Assert.Equal("INF:MAPDT/P1/0000000000000000000000000", host.Do("GET:MAPDT/P1"));
                Assert.Equal("INF:MAPDT/P2/1010000000000000000000000", host.Do("GET:MAPDT/P2"));

                Assert.Equal("INF:LOAD/P201/ARM1", host.Do("MOV:LOAD/P201/ARM1"));
                // After CHANGE, slot 3 of P2 is still filled and the track reads 100000. The later
                // UNLOAD with ARM2 shows that ARM2 holds the wafer it picked, while ARM1's wafer
                // went into slot 3.
                Assert.Equal("INF:CHANGE/P203/ARM2/ARM1", host.Do("MOV:CHANGE/P203/ARM2/ARM1"));
                Assert.Equal("INF:STATE/TRACK/100000", host.Do("GET:STATE/TRACK"));
                Assert.Equal("INF:MAPDT/P2/0010000000000000000000000", host.Do("GET:MAPDT/P2"));
                // ARM2 上有片, 搬送用第二个参数的手 (ARM1)
                Assert.Equal("INF:TRANS/P203/ARM1/ARM2/P204", host.Do("MOV:TRANS/P203/ARM1/ARM2/P204"));
                Assert.Equal("INF:MAPDT/P2/0001000000000000000000000", host.Do("GET:MAPDT/P2"));
                // ARM2's wafer goes to slot 10 of P2, which leaves both arms empty (000000).
                Assert.Equal("INF:UNLOAD/P210/ARM2", host.Do("MOV:UNLOAD/P210/ARM2"));
                Assert.Equal("INF:STATE/TRACK/000000", host.Do("GET:STATE/TRACK"));
                // 载入口 1 号槽作终点
                Assert.Equal("INF:TRANS/P204/ARM1/ARM1/P101", host.Do("MOV:TRANS/P204/ARM1/ARM1/P101"));
                Assert.Equal("INF:MAPDT/P1/1000000000000000000000000", host.Do("GET:MAPDT/P1"));

                Assert.Equal("INF:GOTO/P205/ARM2", host.Do("MOV:GOTO/P205/ARM2"));
                // GOTO only moves the robot; its Blade2Target shows that ARM2 is aimed at LP2.
                Assert.Equal(ModuleName.LP2, DEVICE.GetDevice<RobotBaseDevice>("Robot").Blade2Target);
            }
        }

        [Fact]
        public void MpntCommandsPlaceIntoAndPickFromTheLoadLock()
        {
            using (var host = InitializedHost())
            {
                Open(host, "P1", "1100000000000000000000000");
                Assert.Equal("INF:LOAD/P101/ARM1", host.Do("MOV:LOAD/P101/ARM1"));
                // Steps P1, PB and P4 hand the wafer on ARM1 into the load lock; tracking then
                // shows it in LL1 slot 0 and no arm holds a wafer. Steps G1, GB and G4 take it
                // back onto ARM1.
                foreach (var step in new[] { "P1", "PB", "P4" })
                    Assert.Equal($"INF:MPNT/LLA01/{step}/ARM1", host.Do($"MOV:MPNT/LLA01/{step}/ARM1"));
                Assert.Equal("INF:STATE/TRACK/000000", host.Do("GET:STATE/TRACK"));
                Assert.True(WaferManager.Instance.CheckHasWafer(ModuleName.LL1, 0));
                foreach (var step in new[] { "G1", "GB", "G4" })
                    Assert.Equal($"INF:MPNT/LLA01/{step}/ARM1", host.Do($"MOV:MPNT/LLA01/{step}/ARM1"));
                Assert.Equal("INF:STATE/TRACK/010000", host.Do("GET:STATE/TRACK"));
                Assert.Equal("INF:UNLOAD/P101/ARM1", host.Do("MOV:UNLOAD/P101/ARM1"));
            }
        }

        [Fact]
        public void AlignCommandsSetTheCoolingBuffers()
        {
            using (var host = InitializedHost())
            {
                Assert.Equal("INF:INIT/ALIGN1", host.Do("MOV:INIT/ALIGN1"));
                Assert.Equal("INF:LIFT/ALIGN1/UP", host.Do("MOV:LIFT/ALIGN1/UP"));
                Assert.True(IO.GetDo("DO_CoolingBuffer1LiftUp").Value);
                // ALIGN with Wafer300 turns on buffer 1's LiftDown and Pos4Inch outputs and leaves
                // Pos3Inch off; ALIGN2 with W75 turns on buffer 2's Pos3Inch output and leaves
                // Pos4Inch off.
                Assert.Equal("INF:ALIGN/Wafer300", host.Do("MOV:ALIGN/Wafer300"));
                Assert.True(IO.GetDo("DO_CoolingBuffer1LiftDown").Value);
                Assert.True(IO.GetDo("DO_CoolingBuffer1Pos4Inch").Value);
                Assert.False(IO.GetDo("DO_CoolingBuffer1Pos3Inch").Value);
                Assert.Equal("INF:ALIGN2/W75", host.Do("MOV:ALIGN2/W75"));
                Assert.True(IO.GetDo("DO_CoolingBuffer2Pos3Inch").Value);
                Assert.False(IO.GetDo("DO_CoolingBuffer2Pos4Inch").Value);
            }
        }

        [Fact]
        public void HoldRestartAndEmergencyStop()
        {
            using (var host = InitializedHost())
            {
                Open(host, "P1", "1100000000000000000000000");
                try
                {
                    // With nothing moving, HOLD is cancelled NOTINMOTION. GOTO is then sent
                    // without waiting, so the next HOLD arrives while the robot is moving.
                    Assert.Equal("CAN:HOLD|NOTINMOTION", host.Ask("MOV:HOLD"));
                    host.Send("MOV:GOTO/P110/ARM1");
                    Assert.Equal("INF:HOLD", host.Do("MOV:HOLD"));
                    // While held, new motion is cancelled with HOLD and ABORT is refused because
                    // the robot is not busy.
                    Assert.Equal("CAN:GOTO/P111/ARM1|HOLD", host.Ask("MOV:GOTO/P111/ARM1"));
                    Assert.Equal("CAN:ABORT|CMPL:Robot not busy.", host.Ask("MOV:ABORT"));
                    // RESTR is only acknowledged, with no end line awaited; a second RESTR finds
                    // no hold.
                    Assert.Equal("ACK:RESTR", host.Ask("MOV:RESTR"));
                    Assert.Equal("CAN:RESTR|NOHOLD", host.Ask("MOV:RESTR"));
                    Assert.Equal("INF:GOTO/P111/ARM1", host.Do("MOV:GOTO/P111/ARM1"));

                    Assert.Equal("INF:EMS", host.Do("MOV:EMS"));
                    // After EMS, motion commands are cancelled with "EMS:Is Stop".
                    Assert.Equal("CAN:GOTO/P112/ARM1|EMS:Is Stop", host.Ask("MOV:GOTO/P112/ARM1"));
                }
                finally
                {
                    // The EMS flag and the hold are cleared directly on the singletons, since
                    // later tests need them cleared and no command sent here does so.
                    Singleton<RouteManager1>.Instance.IsEMSStop = false;
                    EfemEntity.Instance.SetSystemUnHold();
                }
            }
        }

        [Fact]
        public void ErrorsAreReportedAndCleared()
        {
            using (var host = InitializedHost())
            {
                // With no error present, GET:ERROR ends with a bare "INF:ERROR".
                Assert.Equal("INF:ERROR", host.Do("GET:ERROR"));
                Common.OP.OP.DoOperation("EFEM.ERROR");
                ProgramFixture.WaitFor(() => Singleton<RouteManager1>.Instance.IsError);
                // The route manager's error is reported as INTERNAL/UNDEFINITION. SET:ERROR/CLEAR
                // is only acknowledged, so the test polls for Idle before querying again.
                Assert.Equal("INF:ERROR/INTERNAL/UNDEFINITION", host.Do("GET:ERROR"));
                Assert.Equal("CAN:ERROR/ON|PARAM_NG", host.Ask("SET:ERROR/ON"));
                Assert.Equal("ACK:ERROR/CLEAR", host.Ask("SET:ERROR/CLEAR"));
                ProgramFixture.WaitFor(() => Singleton<RouteManager1>.Instance.IsIdle);
                Assert.Equal("INF:ERROR", host.Do("GET:ERROR"));

                // 载入口出错 (无载具时 LOCK) 后, 上位机以 INIT 恢复
                var map = Path.Combine(ProgramFixture.Dir, "LP2.map");
                File.Delete(map);
                try
                {
                    Assert.StartsWith("ABS:LOCK/P2|", host.Do("MOV:LOCK/P2"));
                    Assert.Equal("INF:INIT/P2", host.Do("MOV:INIT/P2"));
                }
                finally
                {
                    // Puts back an all-empty map so P2 has a carrier file again; the LOCK after it
                    // shows the port works following INIT.
                    File.WriteAllText(map, "0000000000000000000000000\n");
                }
                Assert.Equal("INF:LOCK/P2", host.Do("MOV:LOCK/P2"));
            }
        }

        [Fact]
        public void UnitFailureEndsTheCommandWithAbs()
        {
            using (var host = InitializedHost())
            {
                Open(host, "P1", "1100000000000000000000000");
                // A robot.fail file holding "GOTO" makes the motion fail, ending the command with
                // ABS and ERROR/UNDEFINITION; the file is deleted in finally and INIT/ROB then
                // brings the robot back.
                File.WriteAllText(Path.Combine(ProgramFixture.Dir, "robot.fail"), "GOTO\n");
                try
                {
                    Assert.Equal("ABS:GOTO/P110/ARM1|ERROR/UNDEFINITION/", host.Do("MOV:GOTO/P110/ARM1"));
                }
                finally
                {
                    File.Delete(Path.Combine(ProgramFixture.Dir, "robot.fail"));
                }
                Assert.Equal("INF:INIT/ROB", host.Do("MOV:INIT/ROB"));
            }
        }

        [Fact]
        public void QueriesAnswerWithTheirData()
        {
            using (var host = InitializedHost())
            {
                Assert.StartsWith("INF:STATE/VER/", host.Do("GET:STATE/VER"));
                Assert.Equal("INF:MODE/P1/AUTO", host.Do("GET:MODE/P1"));
                Assert.Equal("INF:TRANSREQ/P1/LOAD", host.Do("GET:TRANSREQ/P1"));
                var lp = DEVICE.GetDevice<LoadPortBaseDevice>("LP1");
                // Expected signal word: bit 0 when placed, bit 1 when presence is missing, or'ed
                // with 0xC0 and 0x200 and printed as 8 hex digits. For example, placed and present
                // gives 1|0|0xC0|0x200 = 0x2C1, "000002C1".
                Assert.StartsWith($"INF:SIGSTAT/P1/{(lp.IsPlacement ? 1 : 0) | (lp.IsPresent ? 0 : 2) | 0xC0 | 0x200:X8}/", host.Do("GET:SIGSTAT/P1"));
                Assert.StartsWith("INF:SIGSTAT/SYSTEM/", host.Do("GET:SIGSTAT/SYSTEM"));
                Assert.Equal("INF:EVENT/PORT/ON/ON", host.Do("GET:EVENT/PORT/ON"));
                // Only the prefix is checked, so any carrier ID after the port is accepted.
                Assert.StartsWith("INF:CSTID/P1", host.Do("GET:CSTID/P1"));
                Assert.Equal("CAN:CLAMP/ARM1|NOFUNC", host.Ask("GET:CLAMP/ARM1"));
            }
        }

        [Fact]
        public void SettingsReachTheDevicesAndConfiguration()
        {
            using (var host = InitializedHost())
            {
                var tower = DEVICE.GetDevice<IoSignalTower>("SignalTower");
                Assert.Equal("INF:SIGOUT/STOWER/BUZZER2/ON", host.Do("SET:SIGOUT/STOWER/BUZZER2/ON"));
                // BUZZER2 ON sets buzzer 2's set point to Blinking rather than On and leaves
                // buzzer 1 off, while RED ON sets red to On.
                Assert.Equal(TowerLightStatus.Blinking, tower.Buzzer2.StateSetPoint);
                Assert.Equal(TowerLightStatus.Off, tower.Buzzer1.StateSetPoint);
                Assert.Equal("INF:SIGOUT/STOWER/BUZZER2/OFF", host.Do("SET:SIGOUT/STOWER/BUZZER2/OFF"));
                Assert.Equal("INF:SIGOUT/STOWER/RED/ON", host.Do("SET:SIGOUT/STOWER/RED/ON"));
                Assert.Equal(TowerLightStatus.On, tower.Red.StateSetPoint);
                // Waits for a system event whose fourth '/' field, read as hex, has bit 0 set; for
                // "EVT:SIGSTAT/SYS/a/b", Split gives index 3 = "b". Earlier lines go into Seen.
                host.Next(l => l.StartsWith("EVT:SIGSTAT/SYS/") && (Convert.ToUInt32(l.Split('/')[3], 16) & 1) == 1);
                Assert.Equal("INF:SIGOUT/STOWER/RED/OFF", host.Do("SET:SIGOUT/STOWER/RED/OFF"));
                Assert.Equal("INF:SIGOUT/P1/LOAD/ON", host.Do("SET:SIGOUT/P1/LOAD/ON"));
                Assert.Equal(IndicatorState.On, DEVICE.GetDevice<LoadPortBaseDevice>("LP1").IndicatiorLoad);
                Assert.Equal("INF:SIGOUT/P1/LOAD/OFF", host.Do("SET:SIGOUT/P1/LOAD/OFF"));

                Assert.Equal("INF:UNLOCK/P1", host.Do("MOV:UNLOCK/P1"));
                // With the carrier unlocked, TRANSREQ TRUE sets DoHOAvbl on LP1's E84 unit and
                // FALSE clears it; the port is locked again afterwards.
                Assert.Equal("INF:TRANSREQ/P1/TRUE", host.Do("SET:TRANSREQ/P1/TRUE"));
                Assert.True(DEVICE.GetDevice<Aitex.Core.RT.Device.Unit.E84Passiver>("Loadport1E84").DoHOAvbl);
                Assert.Equal("INF:TRANSREQ/P1/FALSE", host.Do("SET:TRANSREQ/P1/FALSE"));
                Assert.False(DEVICE.GetDevice<Aitex.Core.RT.Device.Unit.E84Passiver>("Loadport1E84").DoHOAvbl);
                Assert.Equal("INF:LOCK/P1", host.Do("MOV:LOCK/P1"));
                Assert.Equal("INF:MODE/P1/AUTO", host.Do("SET:MODE/P1/AUTO"));

                // SET:THICKNESS is only acknowledged and GET reads the value back; the
                // configuration item is then set to "Normal" directly.
                Assert.Equal("ACK:THICKNESS/P1/Thick", host.Ask("SET:THICKNESS/P1/Thick"));
                Assert.Equal("INF:THICKNESS/P1/Thick", host.Do("GET:THICKNESS/P1"));
                SC.SetItemValueFromString("CarrierInfo.LP1ThicknessType", "Normal");
                Assert.Equal("INF:CSTID/P1/ABC123", host.Do("SET:CSTID/P1/ABC123"));
                Assert.Equal("CAN:CLAMP/ARM1/ON|NOFUNC", host.Ask("SET:CLAMP/ARM1/ON"));

                // SET:EVENT/PORT is only acknowledged. GET:EVENT/PORT/ON shows the current setting
                // as its last field, which is OFF here, and the last SET turns it back on.
                Assert.Equal("ACK:EVENT/PORT/OFF", host.Ask("SET:EVENT/PORT/OFF"));
                Assert.Equal("INF:EVENT/PORT/ON/OFF", host.Do("GET:EVENT/PORT/ON"));
                Assert.Equal("ACK:EVENT/PORT/ON", host.Ask("SET:EVENT/PORT/ON"));
            }
        }

        [Fact]
        public void SignalChangesOfInitialisedModulesAreSentAsEvents()
        {
            using (var host = InitializedHost())
            {
                try
                {
                    SetDi("DI_LP1Presence", false);
                    // LP1 placed but without presence gives 1|2|0xC0|0x200 = 0x2C3, "000002C3".
                    host.Next(l => l.StartsWith("EVT:SIGSTAT/P1/000002C3/"));
                    SetDi("DI_LP2Placement", false);
                    // LP2 present but not placed gives 0|0|0xC0|0x200 = 0x2C0, "000002C0".
                    host.Next(l => l.StartsWith("EVT:SIGSTAT/P2/000002C0/"));
                    SetDi("DI_VACPressureSW", false);
                    // Turning off DI_VACPressureSW clears bit 0 of the third field (index 2) of
                    // the system event.
                    host.Next(l => l.StartsWith("EVT:SIGSTAT/SYS/") && (Convert.ToUInt32(l.Split('/')[2], 16) & 1) == 0);
                }
                finally
                {
                    // Inputs are restored in finally so later tests start with presence, placement
                    // and the pressure switch on.
                    SetDi("DI_LP1Presence", true);
                    SetDi("DI_LP2Placement", true);
                    SetDi("DI_VACPressureSW", true);
                }
            }
        }

        [Fact]
        public void PoliciesRefuseWhatTheStateForbids()
        {
            using (var host = InitializedHost())
            {
                Open(host, "P1", "1100000000000000000000000");
                host.Do("MOV:CLOSE/P1");
                // After CLOSE, loading from P1 is cancelled CLOSE. With the vacuum switch off,
                // OPEN is cancelled VAC, and without presence, LOCK is cancelled NONPOD.
                Assert.Equal("CAN:LOAD/P101/ARM1|CLOSE", host.Ask("MOV:LOAD/P101/ARM1"));
                Assert.Equal("CAN:OPEN/P2|VAC", WithDi("DI_VACPressureSW", false, () => host.Ask("MOV:OPEN/P2")));
                Assert.Equal("CAN:LOCK/P2|NONPOD", WithDi("DI_LP2Presence", false, () => host.Ask("MOV:LOCK/P2")));

                Open(host, "P1", "1100000000000000000000000");
                Assert.Equal("INF:LOAD/P101/ARM1", host.Do("MOV:LOAD/P101/ARM1"));
                // ARM1 already holds a wafer, so LOAD and MPNT are cancelled WAFER. UNLOAD into
                // P102 is also cancelled WAFER, since slot 2 is still full.
                Assert.Equal("CAN:LOAD/P102/ARM1|WAFER", host.Ask("MOV:LOAD/P102/ARM1"));
                Assert.Equal("CAN:MPNT/LLA/GB/ARM1|WAFER", host.Ask("MOV:MPNT/LLA/GB/ARM1"));
                Assert.Equal("CAN:UNLOAD/P102/ARM1|WAFER", host.Ask("MOV:UNLOAD/P102/ARM1"));
                Assert.Equal("INF:UNLOAD/P101/ARM1", host.Do("MOV:UNLOAD/P101/ARM1"));
                // ARM2 holds nothing, so unloading from it is cancelled NONWAF.
                Assert.Equal("CAN:UNLOAD/P103/ARM2|NONWAF", host.Ask("MOV:UNLOAD/P103/ARM2"));

                // ORGSH sent without waiting keeps the robot busy, so INIT/ROB is cancelled BUSY;
                // waiting for ORGSH's end lets the robot finish before the next step.
                host.Send("MOV:ORGSH/ROB");
                Assert.Equal("CAN:INIT/ROB|BUSY", host.Ask("MOV:INIT/ROB"));
                host.Next(l => l == "INF:ORGSH/ROB");

                // While INIT/ALL is running, port commands are cancelled NOINITCMPL.
                host.Send("MOV:INIT/ALL");
                Assert.Equal("CAN:LOCK/P1|NOINITCMPL", host.Ask("MOV:LOCK/P1"));
                host.Next(l => l == "INF:INIT/ALL");

                // Offline mode is reported to the host as MAINTENANCE; going online again in
                // finally restores the state the constructor set up.
                Common.OP.OP.DoOperation("Offline");
                try
                {
                    Assert.Equal("CAN:LOCK/P1|MAINTENANCE", host.Ask("MOV:LOCK/P1"));
                }
                finally
                {
                    Common.OP.OP.DoOperation("Online");
                }
            }
        }

        /// <summary>
        /// Sets the input and waits 300 ms for the program to see it, then returns the action's
        /// reply. Finally writes the opposite value, which assumes the input held !value before.
        /// </summary>
        static string WithDi(string name, bool value, Func<string> action)
        {
            SetDi(name, value);
            try
            {
                System.Threading.Thread.Sleep(300);
                return action();
            }
            finally
            {
                SetDi(name, !value);
            }
        }

        [Fact]
        public void WrongUnitsAndMalformedLinesAreRefused()
        {
            using (var host = InitializedHost())
            {
                // Commands sent to a unit or with arguments they do not take are cancelled
                // PARAM_NG; missing arguments, bad slots, bad arms and bad steps also count.
                Assert.Equal("CAN:LOCK/ROB|PARAM_NG", host.Ask("MOV:LOCK/ROB"));
                Assert.Equal("CAN:LOCK/P9|PARAM_NG", host.Ask("MOV:LOCK/P9"));
                Assert.Equal("CAN:INIT/LLA|PARAM_NG", host.Ask("MOV:INIT/LLA"));
                Assert.Equal("CAN:LIFT/ROB/UP|PARAM_NG", host.Ask("MOV:LIFT/ROB/UP"));
                Assert.Equal("CAN:LIFT/ALIGN1|PARAM_NG", host.Ask("MOV:LIFT/ALIGN1"));
                Assert.Equal("CAN:ALIGN|PARAM_NG", host.Ask("MOV:ALIGN"));
                Assert.Equal("CAN:ALIGN2/FOO|PARAM_NG", host.Ask("MOV:ALIGN2/FOO"));
                Assert.Equal("CAN:GOTO/P110|PARAM_NG", host.Ask("MOV:GOTO/P110"));
                Assert.Equal("CAN:MAPDT/ROB|PARAM_NG", host.Ask("GET:MAPDT/ROB"));
                Assert.Equal("CAN:SIGSTAT/ROB|PARAM_NG", host.Ask("GET:SIGSTAT/ROB"));
                Assert.Equal("CAN:TRANSREQ/ROB/TRUE|PARAM_NG", host.Ask("SET:TRANSREQ/ROB/TRUE"));
                Assert.Equal("CAN:LOAD/P1X/ARM1|PARAM_NG", host.Ask("MOV:LOAD/P1X/ARM1"));
                Assert.Equal("CAN:LOAD/P101/ARM9|PARAM_NG", host.Ask("MOV:LOAD/P101/ARM9"));
                Assert.Equal("CAN:MPNT/P101/G1/ARM1|PARAM_NG", host.Ask("MOV:MPNT/P101/G1/ARM1"));
                Assert.Equal("CAN:MPNT/LLA/XX/ARM1|PARAM_NG", host.Ask("MOV:MPNT/LLA/XX/ARM1"));
                Assert.Equal("CAN:STATE/FOO|PARAM_NG", host.Ask("GET:STATE/FOO"));
                Assert.Equal("CAN:SIGOUT/STOWER/RED/BLINK999|PARAM_NG", host.Ask("SET:SIGOUT/STOWER/RED/BLINK999"));
                // An unknown command word or kind is answered NAK with the body echoed, and so is
                // GET:READY.
                Assert.Equal("NAK:FOO/P1", host.Ask("MOV:FOO/P1"));
                Assert.Equal("NAK:INIT/ALL", host.Ask("FOO:INIT/ALL"));
                Assert.Equal("NAK:READY", host.Ask("GET:READY"));
            }
        }

        [Fact]
        public void CommandThatNeverEndsIsAbortedAfterTheConfiguredTime()
        {
            using (var host = InitializedHost())
            {
                host.Do("MOV:CLOSE/P1");
                host.Do("MOV:UNLOCK/P1");
                // Lowers the command time limit to 2 so that SET:MODE/P1/AUTO, which gets no end
                // of its own here, is aborted with ERROR/TIMEOUT; finally sets the limit back to
                // 60.
                SC.SetItemValue("System.TimeLimitEfemComandDelay", 2);
                try
                {
                    Assert.Equal("ABS:MODE/P1/AUTO|ERROR/TIMEOUT/TIMEOUT", host.Do("SET:MODE/P1/AUTO"));
                }
                finally
                {
                    SC.SetItemValue("System.TimeLimitEfemComandDelay", 60);
                }
            }
        }
    }
}
