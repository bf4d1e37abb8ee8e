/*
 * Starts the device scripts under stubs/devices plus the program's main view model once, so every
 * test class in the "Program" collection runs against one live setup. The constructor prepares Dir
 * by removing leftover failure and map files and seeding the two load-port maps. It then launches
 * the robot, PLC and aligner scripts on TCP ports and each load-port script behind a socat
 * pseudo-terminal linked into Dir. It polls until all five endpoints exist, and only then builds
 * MainWindowViewModel and runs OnLoad. Dispose kills every process started here by its recorded
 * id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using briteDor;
using Xunit;

namespace briteDor.Tests
{
    /// <summary>
    /// 启动设备替身 (机械手, 两个载入口, PLC, 预对准器) 与程序本身 (MainWindowViewModel + OnLoad), 测试结束时按进程号结束替身
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Scratch directory shared with the device scripts, which read their .map and .fail files
        /// from here; tests write these files to steer the devices.
        /// </summary>
        public const string Dir = "/tmp/jetefem";
        /// <summary>
        /// Computed once when the type initialises; every Start call uses it as the working
        /// directory so the relative stubs/ paths resolve.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Ids of every process launched by Start, so Dispose can kill exactly those.
        /// </summary>
        readonly List<int> _pids = new List<int>();

        public MainWindowViewModel ViewModel { get; }

        public ProgramFixture()
        {
            Directory.CreateDirectory(Dir);
            // Clears .fail files so an injected failure from an earlier run does not make a device
            // fail at start-up, and clears .map files so stale slot maps are not read.
            foreach (var f in Directory.GetFiles(Dir, "*.fail").Concat(Directory.GetFiles(Dir, "*.map")))
                File.Delete(f);
            // 25 characters, one per slot: LP1 starts with slots 0 and 1 holding wafers, and LP2
            // starts empty.
            File.WriteAllText(Path.Combine(Dir, "LP1.map"), "1100000000000000000000000\n");
            File.WriteAllText(Path.Combine(Dir, "LP2.map"), "0000000000000000000000000\n");
            File.Copy(Path.Combine(Root, "stubs/devices/advantech_healthy.di"), Path.Combine(Dir, "advantech.di"), true);
            Start("python3", $"stubs/devices/robot.py --port 6740 --map-dir {Dir} --fail-file {Dir}/robot.fail --motion-time 0.05");
            Start("python3", "stubs/devices/plc.py --port 6731 --ctl-port 6732 --wiring stubs/devices/plc_wiring.json");
            Start("python3", $"stubs/devices/aligner.py --port 6750 --fail-file {Dir}/aligner.fail --motion-time 0.05");
            // socat creates a pty and a symlink Dir/LP1 or Dir/LP2 to it, running the load-port
            // script on the other end in raw mode without echo.
            foreach (var lp in new[] { "LP1", "LP2" })
                Start("socat", $"pty,link={Dir}/{lp},raw,echo=0 EXEC:\"python3 stubs/devices/loadport.py --map {Dir}/{lp}.map --fail-file {Dir}/{lp}.fail --step-time 0.05\",pty,raw,echo=0");
            // The view model is built only after both pty links exist and the robot, PLC and
            // aligner ports accept connections; otherwise OnLoad would run before the devices can
            // answer.
            WaitFor(() => File.Exists(Dir + "/LP1") && File.Exists(Dir + "/LP2") && CanConnect(6740) && CanConnect(6731) && CanConnect(6750));

            ViewModel = new MainWindowViewModel();
            ViewModel.OnLoad.Execute(null);
        }

        void Start(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = Root, UseShellExecute = false };
            // Only the direct child's id is recorded, so Dispose kills the socat process rather
            // than the load-port script it runs.
            _pids.Add(Process.Start(info).Id);
        }

        static bool CanConnect(int port)
        {
            // Opens and immediately disposes a TCP connection; a SocketException means nothing is
            // listening on the port yet.
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 20 ms and returns as soon as the condition holds, checking once before any
        /// sleep; with the default 10000 ms it throws TimeoutException after about 500 failed
        /// polls.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("condition not reached");
                Thread.Sleep(20);
            }
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' folder until it reaches the first ancestor that
            // contains stubs/devices.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "devices")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            foreach (var pid in _pids)
            {
                try
                {
                    // GetProcessById throws ArgumentException when the process has already exited;
                    // that case is ignored so the loop still reaches the remaining ids.
                    Process.GetProcessById(pid).Kill();
                }
                catch (ArgumentException)
                {
                }
            }
        }
    }

    /// <summary>
    /// xUnit builds one ProgramFixture for all classes tagged [Collection("Program")] and disposes
    /// it after the last of them; tests in that collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
