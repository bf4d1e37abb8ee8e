// 替身: 外部框架 Aitex.Core.Util (Singleton, DeviceTimer, R_TRIG/RD_TRIG, PeriodicJob 等) 的替代实现
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Aitex.Core.Util
{
    public class Singleton<T> where T : class, new()
    {
        static readonly Lazy<T> _instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance => _instance.Value;
    }

    public class DeviceTimer
    {
        readonly Stopwatch _watch = new Stopwatch();
        double _timeout;

        public void Start(double timeoutMs)
        {
            _timeout = timeoutMs;
            _watch.Restart();
        }

        public void Stop()
        {
            _watch.Stop();
        }

        public bool IsIdle() => !_watch.IsRunning;

        public bool IsTimeout() => _watch.IsRunning && _watch.Elapsed.TotalMilliseconds >= _timeout;

        public double GetElapseTime() => _watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>上升沿触发</summary>
    public class R_TRIG
    {
        bool _clk;

        public bool Q { get; private set; }
        public bool M { get; private set; }

        public bool CLK
        {
            get => _clk;
            set
            {
                Q = value && !M;
                M = value;
                _clk = value;
            }
        }

        public bool RST
        {
            set
            {
                if (value)
                {
                    Q = false;
                    M = false;
                    _clk = false;
                }
            }
        }
    }

    /// <summary>上升/下降沿触发</summary>
    public class RD_TRIG
    {
        bool _clk;

        public bool R { get; private set; }
        public bool T { get; private set; }
        public bool M { get; private set; }

        public bool CLK
        {
            get => _clk;
            set
            {
                R = value && !M;
                T = !value && M;
                M = value;
                _clk = value;
            }
        }

        public bool RST
        {
            set
            {
                if (value)
                {
                    R = T = M = _clk = false;
                }
            }
        }
    }

    /// <summary>在自身线程上周期回调</summary>
    public class PeriodicJob
    {
        readonly int _interval;
        readonly Func<bool> _callback;
        readonly Thread _thread;
        readonly ManualResetEvent _run = new ManualResetEvent(false);
        volatile bool _stop;

        public PeriodicJob(int interval, Func<bool> callback, string name, bool startNow, bool isBackground = true)
        {
            _interval = interval;
            _callback = callback;
            _thread = new Thread(Loop) { IsBackground = isBackground, Name = name };
            _thread.Start();
            if (startNow)
                Start();
        }

        public void Start() => _run.Set();

        public void Pause() => _run.Reset();

        public void Stop()
        {
            _stop = true;
            _run.Set();
        }

        void Loop()
        {
            while (!_stop)
            {
                _run.WaitOne();
                if (_stop)
                    break;
                try
                {
                    _callback();
                }
                catch (Exception ex)
                {
                    Aitex.Core.RT.Log.LOG.Write(ex);
                }
                Thread.Sleep(_interval);
            }
        }
    }

    public class SubscriptionAttribute : Attribute
    {
        [Flags]
        public enum FLAG
        {
            SaveDB = 0,
            IgnoreSaveDB = 1,
        }
    }

    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
