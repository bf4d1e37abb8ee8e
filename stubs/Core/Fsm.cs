// 替身: 外部框架 Aitex.Core.RT.Fsm (Entity / StateMachine) 的替代实现
using System;
using System.Collections.Generic;
using System.Threading;

namespace Aitex.Core.RT.Fsm
{
    public delegate bool FsmFunc(object[] param);

    public enum FSM_MSG
    {
        TIMER = 0x0FFFFFF0,
        NONE = 0x0FFFFFF1,
        TIMEOUT = 0x0FFFFFF2,
        ALARM = 0x0FFFFFF3,
    }

    public enum FSM_STATE
    {
        SAME = 0x0FFFFFFF,
    }

    public interface IStateMachine
    {
        string Name { get; }
        int State { get; }
        int PrevState { get; }
        void Start();
        void Stop();
        void PostMsg(int msg, params object[] args);
        bool FindTransition(int state, int msg);
        bool CheckExecuted(int msg);
    }

    public interface IEntity
    {
        bool Initialize();
        void Terminate();
        void PostMsg<T>(T msg, params object[] args);
        bool Check(int msg, out string reason, params object[] args);
    }

    public interface IModuleEntity
    {
        bool IsInit { get; }
        bool IsBusy { get; }
        bool IsIdle { get; }
        bool IsError { get; }
        bool IsOnline { get; set; }
        int Invoke(string function, params object[] args);
        bool CheckAcked(int msg);
    }

    interface IFsmTable
    {
        void AddTransition(int state, int msg, FsmFunc func, int next);
        void AddAnyStateTransition(int msg, FsmFunc func, int next);
        void AddEnterExit(int state, FsmFunc enter, FsmFunc exit);
    }

    /// <summary>
    /// 状态机: 消息入队, 在自身线程上执行; 无消息时每个周期触发 FSM_MSG.TIMER
    /// </summary>
    public class StateMachine<T> : IStateMachine, IFsmTable
    {
        class Trans
        {
            public FsmFunc Func;
            public int Next;
        }

        readonly Dictionary<int, Dictionary<int, Trans>> _table = new Dictionary<int, Dictionary<int, Trans>>();
        readonly Dictionary<int, Trans> _anyState = new Dictionary<int, Trans>();
        readonly Dictionary<int, FsmFunc> _enter = new Dictionary<int, FsmFunc>();
        readonly Dictionary<int, FsmFunc> _exit = new Dictionary<int, FsmFunc>();
        readonly Queue<KeyValuePair<int, object[]>> _queue = new Queue<KeyValuePair<int, object[]>>();
        readonly AutoResetEvent _signal = new AutoResetEvent(false);
        readonly int _interval;
        Thread _thread;
        volatile bool _running;
        int _executing = -1;

        public string Name { get; }
        public int State { get; private set; }
        public int PrevState { get; private set; }

        public StateMachine(string name, int initState, int interval)
        {
            Name = name;
            State = initState;
            PrevState = initState;
            _interval = interval;
        }

        public void AddTransition(int state, int msg, FsmFunc func, int next)
        {
            if (!_table.ContainsKey(state))
                _table[state] = new Dictionary<int, Trans>();
            _table[state][msg] = new Trans { Func = func, Next = next };
        }

        public void AddAnyStateTransition(int msg, FsmFunc func, int next)
        {
            _anyState[msg] = new Trans { Func = func, Next = next };
        }

        public void AddEnterExit(int state, FsmFunc enter, FsmFunc exit)
        {
            if (enter != null) _enter[state] = enter;
            if (exit != null) _exit[state] = exit;
        }

        public void Start()
        {
            if (_running)
                return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "FSM." + Name };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _signal.Set();
        }

        public void PostMsg(int msg, params object[] args)
        {
            lock (_queue)
                _queue.Enqueue(new KeyValuePair<int, object[]>(msg, args ?? new object[0]));
            _signal.Set();
        }

        public bool FindTransition(int state, int msg)
        {
            return (_table.ContainsKey(state) && _table[state].ContainsKey(msg)) || _anyState.ContainsKey(msg);
        }

        public bool CheckExecuted(int msg)
        {
            lock (_queue)
            {
                if (_executing == msg)
                    return false;
                foreach (var item in _queue)
                    if (item.Key == msg)
                        return false;
            }
            return true;
        }

        void Loop()
        {
            // 进入初始状态
            if (_enter.TryGetValue(State, out var enterInit))
                enterInit(null);
            while (_running)
            {
                KeyValuePair<int, object[]> item;
                bool has;
                lock (_queue)
                {
                    has = _queue.Count > 0;
                    item = has ? _queue.Dequeue() : new KeyValuePair<int, object[]>((int)FSM_MSG.TIMER, new object[0]);
                    _executing = item.Key;
                }
                try
                {
                    Execute(item.Key, item.Value);
                }
                catch (Exception ex)
                {
                    Aitex.Core.RT.Log.LOG.Write(ex);
                }
                lock (_queue)
                    _executing = -1;
                if (!has)
                    _signal.WaitOne(_interval);
            }
        }

        void Execute(int msg, object[] args)
        {
            Trans trans = null;
            if (_table.TryGetValue(State, out var row))
                row.TryGetValue(msg, out trans);
            if (trans == null)
                _anyState.TryGetValue(msg, out trans);
            if (trans == null)
                return;
            bool result = trans.Func == null || trans.Func(args);
            if (!result || trans.Next == (int)FSM_STATE.SAME || trans.Next == State)
                return;
            if (_exit.TryGetValue(State, out var exit))
                exit(null);
            PrevState = State;
            State = trans.Next;
            if (_enter.TryGetValue(State, out var enter))
                enter(null);
        }
    }

    /// <summary>
    /// 实体: 持有状态机, Initialize 调用 Init 并启动状态机线程
    /// </summary>
    public class Entity
    {
        protected IStateMachine fsm;

        public bool Running { get; protected set; }

        public virtual bool Initialize()
        {
            if (!Init())
                return false;
            fsm?.Start();
            Running = true;
            return true;
        }

        public virtual void Terminate()
        {
            Term();
            fsm?.Stop();
            Running = false;
        }

        protected virtual bool Init()
        {
            return true;
        }

        protected virtual void Term()
        {
        }

        public void PostMsg<T>(T msg, params object[] args)
        {
            fsm.PostMsg(Convert.ToInt32(msg), args);
        }

        IFsmTable Machine => (IFsmTable)fsm;

        protected void Transition<TS, TM>(TS state, TM msg, FsmFunc func, TS next)
        {
            Machine.AddTransition(Convert.ToInt32(state), Convert.ToInt32(msg), func, Convert.ToInt32(next));
        }

        protected void AnyStateTransition<TS, TM>(TM msg, FsmFunc func, TS next)
        {
            Machine.AddAnyStateTransition(Convert.ToInt32(msg), func, Convert.ToInt32(next));
        }

        protected void EnterExitTransition<TS, TM>(TS state, FsmFunc enter, TM msg, FsmFunc exit)
        {
            Machine.AddEnterExit(Convert.ToInt32(state), enter, exit);
        }
    }
}
