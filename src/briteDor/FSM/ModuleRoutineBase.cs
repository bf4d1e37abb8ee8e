// briteDor.FSM.ModuleRoutineBase 与其链式步骤执行器 RoutineRunner
using System;
using System.Collections.Generic;
using System.Diagnostics;
using briteDor.tool;
using MECF.Framework.Common.Equipment;

namespace briteDor.FSM
{
    /// <summary>
    /// routine 基类: 模块名, 名称, 步骤执行器
    /// </summary>
    public class ModuleRoutineBase
    {
        protected int _delay_1s = 1000;

        public ModuleName Module { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Each routine owns one runner; its Monitor builds the same step chain on every call, and
        /// the runner decides which step actually runs.
        /// </summary>
        protected RoutineRunner Runner { get; } = new RoutineRunner();

        public ModuleRoutineBase(ModuleName module)
        {
            Module = module;
            // Name starts as the module name; subclasses may replace it, as WaferMappingRoutine
            // does.
            Name = module.ToString();
        }

        /// <summary>
        /// 清除已完成的步骤
        /// </summary>
        public void Reset()
        {
            // Also sets Runner.Status back to Init, so chained steps do nothing until Runner.Start
            // is called again.
            Runner.Reset();
        }

        /// <summary>
        /// Always-true placeholder, usable as an action or a check in a chain.
        /// </summary>
        protected bool NullFun()
        {
            return true;
        }
    }

    /// <summary>
    /// 每次 Monitor() 从头走一遍链: 已完成的步骤跳过, 第一个未完成的步骤执行或轮询, 其后的步骤跳过;
    /// Failed/Timeout/End 之后整条链跳过, Status 保持
    /// </summary>
    public class RoutineRunner
    {
        /// <summary>
        /// Step ids must be unique within a chain, since a second step with an already finished id
        /// is skipped as done. Enum equality also compares the enum type, so ids of different enum
        /// types with equal numbers stay distinct.
        /// </summary>
        private readonly HashSet<Enum> _done = new HashSet<Enum>();
        private readonly Stopwatch _watch = new Stopwatch();
        private Enum _current;
        /// <summary>
        /// Keeps the action from running again on later passes while its check or delay is still
        /// pending.
        /// </summary>
        private bool _actionDone;
        private string _module = "";
        private string _name = "";

        public RState Status { get; private set; } = RState.Init;

        public RState Start(ModuleName module, string name)
        {
            Reset();
            _module = module.ToString();
            _name = name;
            Status = RState.Running;
            LogObject.Info(_module, $"{_name} start");
            return Status;
        }

        public void Reset()
        {
            _done.Clear();
            _current = null;
            _actionDone = false;
            _watch.Reset();
            Status = RState.Init;
        }

        /// <summary>执行一次 action, 再轮询 check 直到为真, 超过 timeoutMs 则 Timeout</summary>
        public RoutineRunner Run(Enum id, Func<bool> action, Func<bool> check, int timeoutMs)
        {
            Step(id, action, check, timeoutMs, false, false);
            return this;
        }

        /// <summary>执行一次 action, 再等待 delayMs</summary>
        public RoutineRunner Run(Enum id, Func<bool> action, int delayMs)
        {
            Step(id, action, null, delayMs, true, false);
            return this;
        }

        public RoutineRunner Wait(Enum id, Func<bool> condition, int timeoutMs)
        {
            Step(id, null, condition, timeoutMs, false, false);
            return this;
        }

        public RoutineRunner Delay(Enum id, int delayMs)
        {
            Step(id, null, null, delayMs, true, false);
            return this;
        }

        public RoutineRunner End(Enum id, Func<bool> action, Func<bool> check, int timeoutMs)
        {
            Step(id, action, check, timeoutMs, false, true);
            return this;
        }

        public RoutineRunner End(Enum id, Func<bool> action, int delayMs)
        {
            Step(id, action, null, delayMs, true, true);
            return this;
        }

        private void Step(Enum id, Func<bool> action, Func<bool> check, int ms, bool isDelay, bool isEnd)
        {
            // Once Status leaves Running (End, Failed, Timeout, or Init after Reset), every step
            // returns here.
            if (Status != RState.Running || _done.Contains(id))
                return;
            // While one step is current, every other step in the chain returns without effect.
            if (_current != null && !_current.Equals(id))
                return;

            // Trace for Run(A).Delay(B, 500).End(C): on the pass where A's check first succeeds, A
            // is marked done, so B becomes current in that same pass and its 500 ms count starts
            // then; C waits behind B.
            if (_current == null)
            {
                _current = id;
                _actionDone = false;
                _watch.Restart();
            }

            if (!_actionDone)
            {
                if (action != null && !action())
                {
                    Finish(RState.Failed, $"{id} failed");
                    return;
                }
                _actionDone = true;
            }

            bool ok;
            if (isDelay)
            {
                // With ms 0, as in End(id, action, 0), the step completes in the same pass in
                // which its action succeeds.
                ok = _watch.ElapsedMilliseconds >= ms;
            }
            else
            {
                ok = check == null || check();
                // Timeout is tested only while the check is false, so a check that succeeds late
                // still passes.
                if (!ok && _watch.ElapsedMilliseconds >= ms)
                {
                    Finish(RState.Timeout, $"{id} timeout after {ms} ms");
                    return;
                }
            }

            if (!ok)
                return;

            _done.Add(id);
            _current = null;
            // Only an End step finishes the chain with RState.End; a chain without one stays
            // Running after its last step.
            if (isEnd)
                Finish(RState.End, "end");
        }

        private void Finish(RState state, string text)
        {
            Status = state;
            _current = null;
            _watch.Stop();
            if (state == RState.End)
                LogObject.Info(_module, $"{_name} {text}");
            else
                LogObject.Error(_module, $"{_name} {text}");
        }
    }
}
