// 替身: 外部框架 MECF.Framework.RT.EquipmentLibrary 设备基类 (机器人/LoadPort) 共用的动作投递辅助
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Log;

namespace MECF.Framework.RT.EquipmentLibrary
{
    /// <summary>
    /// 动作消息的同步投递: 公开动作投递消息后等到状态机线程执行完该消息, 返回 fStart* 的结果;
    /// 这样调用方紧接着读 IsBusy/IsReady() 时看到的已是动作开始后的状态. 在状态机自身线程上调用时不等待.
    /// </summary>
    internal class FsmActionGate
    {
        const int WaitLimitMs = 5000;
        readonly Dictionary<int, bool> _results = new Dictionary<int, bool>();
        volatile Thread _fsmThread;

        /// <summary>包装转换函数: 记下状态机线程与执行结果</summary>
        public FsmFunc Wrap(int msg, FsmFunc func)
        {
            return param =>
            {
                _fsmThread = Thread.CurrentThread;
                bool result = func(param);
                lock (_results)
                    _results[msg] = result;
                return result;
            };
        }

        /// <summary>标记当前线程为状态机线程 (用于不记结果的转换函数)</summary>
        public void Touch()
        {
            _fsmThread = Thread.CurrentThread;
        }

        public bool Post(string name, IStateMachine fsm, int msg, object[] args)
        {
            lock (_results)
                _results[msg] = false;
            fsm.PostMsg(msg, args);
            if (Thread.CurrentThread == _fsmThread)
                return true;
            var watch = Stopwatch.StartNew();
            while (!fsm.CheckExecuted(msg))
            {
                if (watch.ElapsedMilliseconds > WaitLimitMs)
                {
                    LOG.Write($"{name}: message {msg} still queued after {WaitLimitMs} ms");
                    return true;
                }
                Thread.Sleep(1);
            }
            lock (_results)
                return _results[msg];
        }
    }
}
