/*
 * Drives one load port through a state machine. Operator commands and internal messages arrive as
 * MSG values, and the transition table built in the constructor decides which handler runs in
 * which state. Each long action is split in two: an fStart handler launches a routine, and a TIMER
 * handler polls that routine until it ends or fails. Init builds the routines, subscribes the
 * operator commands and publishes the loaded flag. The Running flag is cleared when an action
 * starts and is set again by the load, unload and read-and-load monitors on success. ERROR,
 * TIMEOUT, ABORT and RESET are registered for every state.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.FSM;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using System;
using System.Diagnostics;
using static MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase.LoadPortBaseDevice;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using briteDor;
using static briteDor.Modules.LPs.LoadPortEntity;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Device.Unit;
using Aitex.Sorter.Common;

namespace briteDor.Modules.LPs
{
    public class LoadPortEntity : Entity
    {
        public enum MSG
        {
            HOME = 0, ReadRFID, WriteRFID, Load, Unload, ReadAndLoad, RESET, ABORT, ERROR
        }

        public enum STATE
        {
            INIT = 0, IDLE, HOME, LOAD, UNLOAD, READ, WRITE, ReadAndLoad, ERROR, Reset
        }

        public string Name { get; set; }

        ModuleName _chamber;
        LoadPortBaseDevice _lp;

        public bool IsIdle => fsm.State == (int)LoadPortEntity.STATE.IDLE;

        /// <summary>
        /// Counts every state except INIT, IDLE and ERROR as running, so HOME, LOAD, UNLOAD, READ,
        /// WRITE, ReadAndLoad and Reset all report true.
        /// </summary>
        public bool IsRunning => fsm.State != (int)LoadPortEntity.STATE.INIT && fsm.State != (int)LoadPortEntity.STATE.IDLE && fsm.State != (int)LoadPortEntity.STATE.ERROR;

        public int FsmState => fsm.State;

        /// <summary>
        /// Constant false whatever the device reports, as is IsWarning below.
        /// </summary>
        public bool IsAlarm => false;

        public bool IsWarning => false;

        public bool IsLoaded => _lp.IsLoaded;

        public bool IsDoorOpen => _lp.DoorState == FoupDoorState.Open;
        public bool IsPresent => _lp.IsPresent;
        public bool IsReady => _lp.IsReady();

        public RobotBaseDevice _robot { get; set; }

        /// <summary>
        /// These stay null until Init runs, so the start and monitor handlers depend on Init having
        /// been called first.
        /// </summary>
        HomeRoutine homeRoutine = null;        
        LoadFoupRoutine loadRoutine = null;
        UnloadFoupRoutine unloadRoutine = null;
        ReadAndLoadRoutine readAndLoadRoutine = null;
        /// <summary>
        /// Only the home routine is started and polled through this device; the load, unload and
        /// read-and-load routines are started and monitored directly.
        /// </summary>
        ModuleFsmDevice MFD = new ModuleFsmDevice();

        public LoadPortEntity(string name, RobotBaseDevice robot)
        {
            Name = name;
            _lp = DEVICE.GetDevice<LoadPortBaseDevice>(name);
            // Name must spell a ModuleName member exactly, or Enum.Parse throws ArgumentException;
            // the same name is also used for the device lookup above.
            _chamber = (ModuleName)Enum.Parse(typeof(ModuleName), Name);            
            fsm = new StateMachine<LoadPortEntity>(Name, (int)LoadPortEntity.STATE.INIT, 50);

            
            // These any-state entries let ERROR and TIMEOUT reach ERROR, and let ABORT and RESET
            // return to IDLE, whatever the current state; fAbort and fInit only return true.
            AnyStateTransition<STATE, MSG>(MSG.ERROR, new FsmFunc(fError), LoadPortEntity.STATE.ERROR);
            AnyStateTransition(MSG.ABORT, new FsmFunc(fAbort), LoadPortEntity.STATE.IDLE);
            AnyStateTransition(FSM_MSG.TIMEOUT, new FsmFunc(fError), LoadPortEntity.STATE.ERROR);
            AnyStateTransition(MSG.RESET, new FsmFunc(fInit), LoadPortEntity.STATE.IDLE);
            // fInit returns true, so the first timer tick in INIT moves the port to IDLE.
            Transition(STATE.INIT, FSM_MSG.TIMER, new FsmFunc(fInit), STATE.IDLE);
            Transition<STATE, MSG>(STATE.INIT, MSG.ERROR, new FsmFunc(fError), STATE.ERROR);

            // Besides the any-state RESET and ABORT, HOME is the only entry that leads out of
            // ERROR.
            Transition<STATE, MSG>(STATE.ERROR, MSG.HOME, new FsmFunc(fStartHome), STATE.HOME);
            Transition<STATE, MSG>(STATE.IDLE, MSG.HOME, new FsmFunc(fStartHome), STATE.HOME);
            Transition<STATE, MSG>(STATE.INIT, MSG.HOME, new FsmFunc(fStartHome), STATE.HOME);
            Transition(STATE.HOME, FSM_MSG.TIMER, new FsmFunc(fHome), STATE.IDLE);

            // Load, Unload and ReadAndLoad are accepted only in IDLE; each action's TIMER handler
            // returns true once its routine has ended, and the port then goes back to IDLE.
            Transition<STATE, MSG>(STATE.IDLE, MSG.Load, new FsmFunc(fStartLoad), STATE.LOAD);
            Transition(STATE.LOAD, FSM_MSG.TIMER, new FsmFunc(fLoad), STATE.IDLE);

            Transition<STATE, MSG>(STATE.IDLE, MSG.Unload, new FsmFunc(fStartUnload), STATE.UNLOAD);
            Transition(STATE.UNLOAD, FSM_MSG.TIMER, new FsmFunc(fUnload), STATE.IDLE);

            Transition<STATE, MSG>(STATE.IDLE, MSG.ReadAndLoad, new FsmFunc(fStartReadAndLoad), STATE.ReadAndLoad);
            Transition(STATE.ReadAndLoad, FSM_MSG.TIMER, new FsmFunc(fReadAndLoad), STATE.IDLE);

            // RFID read and write run synchronously within the handler and leave the port in IDLE.
            Transition<STATE, MSG>(STATE.IDLE, MSG.ReadRFID, new FsmFunc(fReadRFID), STATE.IDLE);
            Transition<STATE, MSG>(STATE.IDLE, MSG.WriteRFID, new FsmFunc(fWriteRFID), STATE.IDLE);

            Running = true;
            _robot = robot;
        }

        /// <summary>
        /// Rejects only Load outside IDLE; every other message passes. Example: Load while in HOME
        /// gives a reason with empty state text, because State2String has no entry for HOME.
        /// </summary>
        public bool Check(int msg, out string reason, object[] objs)
        {
            bool ret = true;
            reason = "";
            if (msg == (int)MSG.Load && fsm.State != (int)STATE.IDLE)
            {
                reason = string.Format("{0} is busy {1}，can't excute {2}", Name, State2String(fsm.State), Msg2String(msg));
                return ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Only RESET, ABORT and Load have text; every other message maps to an empty string.
        /// </summary>
        string Msg2String(int msg)
        {
            string ret = "";
            switch (msg)
            {
                case (int)MSG.RESET: ret = "复位"; break;
                case (int)MSG.ABORT: ret = "终止"; break;
                case (int)MSG.Load: ret = "装载"; break;
                default: break;
            }
            return ret;
        }

        /// <summary>
        /// INIT and Reset share one label; states without a case return an empty string.
        /// </summary>
        string State2String(int state)
        {
            string ret = "";
            switch (state)
            {
                case (int)STATE.INIT: ret = "初始化"; break;
                case (int)STATE.IDLE: ret = "就绪"; break;
                case (int)STATE.ERROR: ret = "错误"; break;
                case (int)STATE.Reset: ret = "初始化"; break;
                default: break;
            }
            return ret;
        }

        /// <summary>
        /// The routines are built here rather than in the constructor, using the robot the
        /// constructor stored. The five operator commands go through CheckToPostMsg, so a command
        /// that the current state cannot take is logged and dropped instead of posted.
        /// </summary>
        protected override bool Init()
        {
            loadRoutine = new LoadFoupRoutine(_chamber);
            unloadRoutine = new UnloadFoupRoutine( _chamber,_robot );
            homeRoutine = new HomeRoutine(_chamber, _robot);
            readAndLoadRoutine = new ReadAndLoadRoutine(_chamber);
            Common.OP.OP.Subscribe($"{_chamber}.LPReset", (string cmd, object[] args) => CheckToPostMsg(MSG.RESET));
            Common.OP.OP.Subscribe($"{_chamber}.Load", (string cmd, object[] args) => CheckToPostMsg(MSG.Load));
            Common.OP.OP.Subscribe($"{_chamber}.UnLoad", (string cmd, object[] args) => CheckToPostMsg(MSG.Unload));
            Common.OP.OP.Subscribe($"{_chamber}.Home", (string cmd, object[] args) => CheckToPostMsg(MSG.HOME));
            Common.OP.OP.Subscribe($"{_chamber}.Abort", (string cmd, object[] args) => CheckToPostMsg(MSG.ABORT));
            // A getter is registered, so each read queries the device's IsLoaded at that moment.
            Common.DataCenter.DATA.Subscribe($"{_chamber}.IsLoaded", () => IsLoaded);
            return true;
        }

        protected override void Term()
        {

        }

        /// <summary>
        /// Returns true only when the routine reports Running. A routine that ends or fails at once
        /// returns false.
        /// </summary>
        private bool fStartHome(object[] objs)
        {
            Running = false;

            RState ret = MFD.StartRoutine(homeRoutine);
            if (ret == RState.Failed || ret == RState.End)
                return false;

            return ret == RState.Running ? true : false;
        }

        /// <summary>
        /// Failed posts ERROR, and the any-state transition then moves the port to ERROR. End
        /// returns true. Any other status returns false, so polling continues in HOME.
        /// </summary>
        private bool fHome(object[] objs)
        {
            RState ret = MFD.MonitorRoutine();
            Trace.WriteLine("执行情况" + ret.ToString());
            if (ret == RState.Failed)
            {
                PostMsg(MSG.ERROR);
                return false;
            }
            else if (ret == RState.End)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only End and Failed from Start are refused; any other status, such as Running, lets the
        /// port enter LOAD.
        /// </summary>
        private bool fStartLoad(object[] objs)
        {
            Running = false;
            switch (loadRoutine.Start(objs))
            {
                case RState.End:
                    return false;
                case RState.Failed:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// On Failed or Timeout it posts ERROR and still returns true. The queued ERROR then moves
        /// the port from IDLE to ERROR through the any-state entry.
        /// </summary>
        private bool fLoad(object[] objs)
        {
            switch (loadRoutine.Monitor())
            {
                case RState.End:
                    Running = true;
                    return true;
                case RState.Failed:
                case RState.Timeout:
                    PostMsg(LoadPortEntity.MSG.ERROR);
                    return true;
            }
            return false;
        }

        private bool fStartUnload(object[] objs)
        {
            Running = false;
            switch (unloadRoutine.Start(objs))
            {
                case RState.End:
                    return false;
                case RState.Failed:
                    return false;
            }
            return true;
        }

        private bool fUnload(object[] objs)
        {
            switch (unloadRoutine.Monitor())
            {
                case RState.End:
                    Running = true;
                    return true;
                case RState.Failed:
                case RState.Timeout:
                    PostMsg(LoadPortEntity.MSG.ERROR);
                    return true;
            }
            return false;
        }

        private bool fStartReadAndLoad(object[] objs)
        {
            Running = false;
            switch (readAndLoadRoutine.Start(objs))
            {
                case RState.End:
                    return false;
                case RState.Failed:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the load and unload monitors, a failure here returns false. The port stays in
        /// ReadAndLoad until the posted ERROR is processed.
        /// </summary>
        private bool fReadAndLoad(object[] objs)
        {
            switch (readAndLoadRoutine.Monitor())
            {
                case RState.End:
                    Running = true;
                    return true;
                case RState.Failed:
                case RState.Timeout:
                    PostMsg(MSG.ERROR);
                    return false;
            }
            return false;
        }

        private bool fReadRFID(object[] objs)
        {
            return _lp.ReadCarrierID(0, 16);
        }

        private bool fWriteRFID(object[] objs)
        {
            // objs[0] must be a string. An empty or null array throws before the device is called,
            // and a non-string value throws InvalidCastException.
            return _lp.WriteCarrierID((string)objs[0], 0, 16);
        }

        private bool fInit(object[] objs)
        {
            Trace.WriteLine("finit开始");
            return true;
        }

        /// <summary>
        /// The ERROR is forwarded through the route manager's own CheckToPostMsg, so that manager
        /// may refuse it in its current state.
        /// </summary>
        private bool fError(object[] objs)
        {
            Trace.WriteLine("fError开始");
            Aitex.Core.Util.Singleton<RouteManager1>.Instance.CheckToPostMsg(RouteManager1.MSG.ERROR);
            return true;
        }

       
        private bool fAbort(object[] objs)
        {
            return true;
        }
        /// <summary>
        /// 检查设备状态，当前是否可以接受Load Port模块状态机
        /// </summary>
        /// <param name="msg">状态转换</param>
        /// <returns></returns>
        public bool CheckToPostMsg(MSG msg)
        {
            // Checks the transition table for the current state before posting. Example: Unload
            // while in HOME has no entry from HOME, so it is logged as an error and false is
            // returned; Load in IDLE is posted.
            Trace.WriteLine("当前状态机状态：" + fsm.State.ToString());
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                Trace.WriteLine("当前状态不能接受消息：" + msg.ToString());
                LogObject.Error(_chamber.ToString(), string.Format("当前状态{0}不能接受消息：{1}", fsm.State, msg));
                return false;

            }
            LogObject.Info(_chamber.ToString(), "当前状态能接受消息：" + msg.ToString());
            PostMsg(msg);
            return true;
        }
    }
}
