/*
 * Runs a pre-aligner device over an optional line-based socket link and exposes its commands and
 * status to the rest of the system. Initialize registers each operation under two command names
 * and publishes readable data values. Commands go through execute, which holds at most one
 * foreground and one background handler at a time. Incoming text is split on carriage returns and
 * offered first to the foreground handler, then the background handler, then the event handler.
 * The derived class supplies the handler factory, and the shared lock guards both handler slots.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.Common.Communications;
using System.Text.RegularExpressions;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using MECF.Framework.Common.SubstrateTrackings;
using DeviceState = Aitex.Sorter.Common.DeviceState;
using Aitex.Core.RT.OperationCenter;
using Common.DataCenter;

namespace briteDor.Devices.PA
{
    public abstract class PreAligner : BaseDevice, IDevice, IConnection
    {
        #region Constants

        /// <summary>
        /// Frame terminator for the socket: outgoing commands are framed with it and incoming text
        /// is split on it in OnDataChanged.
        /// </summary>
        public const string delimiter = "\r";

        #endregion

        #region Enum

        public enum PAStatus
        {
            Init,
            Idle,
            Error,
            Home,
            Align,
            Reset,
        }

        #endregion

        #region Properties

        public string Address => _addr;

        /// <summary>
        /// Needs the socket, which is created only when an address is given.
        /// </summary>
        public virtual bool IsConnected => _socket.IsConnected;

        public int LastErrorCode { get; set; }

        public virtual PAStatus Status { get; set; }

        public int ErrorCode { get; set; }

        public int ElapseTime { get; set; }

        public int Notch { get; set; }

        public bool Initialized { get; set; }

        public bool Communication { get => !_commErr; }

        /// <summary>
        /// True while either handler slot holds a command; the slots are cleared by a reply, Stop
        /// or Reset.
        /// </summary>
        public virtual bool Busy
        {
            get { return _backgroundHandler != null || _foregroundHandler != null; }
        }

        /// <summary>
        /// Only a background command counts as motion; a foreground command alone makes Busy true
        /// but not Moving.
        /// </summary>
        public virtual bool Moving
        {
            get { return _backgroundHandler != null; }
        }

        /// <summary>
        /// An ErrorCode at or above the hex threshold counts as an error, and so does a
        /// communication fault.
        /// </summary>
        public virtual bool Error
        {
            get { return (ErrorCode >= Convert.ToInt32("2EB0", 16)) || _commErr; }
        }

        /// <summary>
        /// Fixed defaults that a derived class can override with real readings.
        /// </summary>
        public virtual int Feedback4Inch
        {
            get { return 1; }
        }

        public virtual int Feedback3Inch
        {
            get { return 1; }
        }

        public virtual int SetPoint4Inch
        {
            get { return 1; }
        }

        public virtual int SetPoint3Inch
        {
            get { return 1; }
        }

        public virtual bool SetPointLift
        {
            get { return false; }
        }

        /// <summary>
        /// Checks run in priority order. For example, with Initialized true, a communication fault
        /// and a command running, the result is Error rather than Busy. After OnErrorHandler the
        /// result is Offline, because Initialized is checked first.
        /// </summary>
        public DeviceState State
        {
            get
            {
                if (!Initialized)
                {
                    return DeviceState.Offline;
                }

                if (Error)
                {
                    return DeviceState.Error;
                }

                if (Busy)
                {
                    return DeviceState.Busy;
                }

                return DeviceState.Idle;
            }
        }

        public bool StateWaferHold { get; set; }

        #endregion

        #region Members

        /// <summary>
        /// Static, so one lock is shared by every PreAligner instance, not one per device.
        /// </summary>
        private static object _locker = new object();

        private string _addr;
        /// <summary>
        /// Receives messages that neither command handler claims.
        /// </summary>
        private IHandler _eventHandler = null;
        /// <summary>
        /// The slot for a background command; at most one can run at a time.
        /// </summary>
        private IHandler _backgroundHandler = null;
        /// <summary>
        /// The slot for a foreground command; while it is set, execute refuses every new command.
        /// </summary>
        private IHandler _foregroundHandler = null;
        /// <summary>
        /// Must be assigned by the derived class before Initialize runs, because Initialize calls
        /// Event() on it right away.
        /// </summary>
        protected IAlignerHandlerFactory _factory = null;
        private AsyncSocket _socket;
        private bool _commErr = false;
        private DeviceTimer _timerQuery = new DeviceTimer();
        private string AlarmAlignerMotionError = "AlignerMotionError";

        #endregion

        #region Abstracts/Virtual
        public virtual bool Disconnect() { return true; }

        public virtual bool Connect() { return true; }
        #endregion

        #region Overrides/IDevice
        /// <summary>
        /// The socket and its callbacks exist only when an address is given. With an empty address,
        /// methods that use _socket directly, such as IsConnected, Reset's reconnect and execute's
        /// send, have no socket to work with.
        /// </summary>
        public PreAligner(string module, string name, string display, string deviceId, string address) : base(module, name, display, deviceId)
        {
            _addr = address;
            if (!string.IsNullOrEmpty(_addr))
            {
                _socket = new AsyncSocket(address, delimiter);
                _socket.OnDataChanged += OnDataChanged;
                _socket.OnErrorHappened += OnErrorHandler;
            }

            Initialized = false;
            _commErr = false;

            // Registers the device name as a wafer location with the WaferManager.
            Singleton<WaferManager>.Instance.SubscribeLocation(name, 1);
        }

        /// <summary>
        /// The event handler is created before the socket connects, so unsolicited messages
        /// received after connecting have a handler to go to.
        /// </summary>
        public virtual bool Initialize()
        {
            _eventHandler = _factory.Event();

            Singleton<ConnectionManager>.Instance.Subscribe(Name, this);

            if (!string.IsNullOrEmpty(_addr))
            {
                _socket.Connect(_addr);
            }
            // Each operation is registered twice, as Name.X and Name.AlignerX, and both names go
            // to the same method.
            DEVICE.Register(string.Format("{0}.{1}", Name, "Init"), InvokeInit);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerInit"), InvokeAlignerInit);
            DEVICE.Register(string.Format("{0}.{1}", Name, "Home"), InvokeHome);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerHome"), InvokeAlignerHome);
            DEVICE.Register(string.Format("{0}.{1}", Name, "Reset"), InvokeReset);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerReset"), InvokeAlignerReset);
            DEVICE.Register(string.Format("{0}.{1}", Name, "Grip"), InvokeGrip);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerGrip"), InvokeAlignerGrip);
            DEVICE.Register(string.Format("{0}.{1}", Name, "Release"), InvokeRelease);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerRelease"), InvokeAlignerRelease);
            DEVICE.Register(string.Format("{0}.{1}", Name, "LiftUp"), InvokeLiftUp);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerLiftUp"), InvokeAlignerLiftUp);
            DEVICE.Register(string.Format("{0}.{1}", Name, "LiftDown"), InvokeLiftDown);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerLiftDown"), InvokeAlignerLiftDown);
            DEVICE.Register(string.Format("{0}.{1}", Name, "Stop"), InvokeStop);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerStop"), InvokeAlignerStop);
            DEVICE.Register(string.Format("{0}.{1}", Name, "Align"), InvokeAlign);
            DEVICE.Register(string.Format("{0}.{1}", Name, "AlignerAlign"), InvokeAlignerAlign);

            // The lambdas are evaluated each time the value is read, so subscribers see the
            // current state rather than a snapshot.
            DATA.Subscribe(Name + ".State", () => State);
            DATA.Subscribe(Name + ".AlignerState", () => State.ToString());
            DATA.Subscribe(Name + ".Busy", () => Busy);
            DATA.Subscribe(Name + ".ErrorCode", () => ErrorCode);
            DATA.Subscribe(Name + ".Error", () => Error);
            DATA.Subscribe(Name + ".ElapseTime", () => ElapseTime);
            DATA.Subscribe(Name + ".Notch", () => Notch);

            return true;
        }

        public virtual void Terminate()
        {
            if (_socket != null)
                _socket.Dispose();
        }

        public virtual void Monitor()
        {
        }

        /// <summary>
        /// Dropping the handlers discards any command still in progress, so a late reply for it
        /// goes to the event handler instead. The reconnect happens only after a communication
        /// fault, and Initialized is not set back to true here.
        /// </summary>
        public virtual void Reset()
        {
            lock (_locker)
            {
                _foregroundHandler = null;
                _backgroundHandler = null;
            }

            if (_commErr)
            {
                _commErr = false;
                _socket.Connect(_addr);
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// These base operations do nothing and report success with an empty reason; derived
        /// classes override them to send real commands.
        /// </summary>
        public virtual bool Init(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool Home(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool Clear(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool Grip(Hand hand, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool Release(Hand hand, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool LiftUp(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool LiftDown(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool MoveToReady(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool Align(double angle, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Goes through execute, so it is refused while a foreground command is pending.
        /// </summary>
        public virtual bool QueryState(out string reason)
        {
            reason = string.Empty;
            return execute(_factory.QueryState(), out reason);
        }

        /// <summary>
        /// Both slots are cleared before the stop is sent, so execute's busy checks cannot reject
        /// the stop itself.
        /// </summary>
        public virtual bool Stop(out string reason)
        {
            reason = string.Empty;
            lock (_locker)
            {
                _foregroundHandler = null;
                _backgroundHandler = null;
            }
            return execute(_factory.Stop(), out reason);
        }

        /// <summary>
        /// Admission rules: any pending foreground command blocks everything, and a pending
        /// background command blocks only another background command. A foreground command can
        /// therefore run alongside a background one. The send happens under the shared lock, and
        /// the handler takes a slot only after the send succeeds, so a failed send leaves both
        /// slots as they were.
        /// </summary>
        protected bool execute(IHandler handler, out string reason)
        {
            reason = string.Empty;
            lock (_locker)
            {
                if (_foregroundHandler != null)
                {
                    reason = "System busy, please wait or reset system.";
                    return false;
                }
                if (_backgroundHandler != null && handler.IsBackground)
                {
                    reason = "System busy，one background command is running, please wait or reset system.";
                    return false;
                }

                handler.Unit = 2;

                if (!handler.Execute<AsyncSocket>(ref _socket))
                {
                    reason = "Communication error,please check it.";
                    return false;
                }

                if (handler.IsBackground)
                {
                    _backgroundHandler = handler;
                }
                else
                {
                    _foregroundHandler = handler;
                }
            }
            return true;
        }

        /// <summary>
        /// Text is upper-cased before parsing, so handlers only ever see upper-case replies. Input
        /// such as "ok\r\rdone" splits into "OK", "" and "DONE", and the empty piece is skipped.
        /// Each piece goes to the first handler whose OnMessage accepts it.
        /// </summary>
        void OnDataChanged(string package)
        {
            try
            {
                package = package.ToUpper();
                var packages = Regex.Split(package, delimiter);
                foreach (string pkg in packages)
                {
                    if (pkg.Length <= 0)
                        continue;

                    bool complete = false;
                    string data = pkg;

                    // The same lock as execute, so a reply cannot be matched while a command is
                    // being sent or stored.
                    lock (_locker)
                    {
                        // The foreground slot is freed as soon as its handler accepts a message,
                        // whatever the complete flag says.
                        if (_foregroundHandler != null && _foregroundHandler.OnMessage(ref _socket, data, out complete))
                        {
                            _foregroundHandler = null;
                        }
                        else if (_backgroundHandler != null && _backgroundHandler.OnMessage(ref _socket, data, out complete))
                        {
                            // When the background command completes, a state query is sent through
                            // execute while the lock is still held; C# locks are reentrant, so the
                            // same thread can enter again. The background slot is still set at
                            // that point and is cleared only afterwards.
                            if (complete)
                            {
                                string reason = string.Empty;
                                QueryState(out reason);
                                _backgroundHandler = null;
                            }
                        }
                        else if (_eventHandler != null && _eventHandler.OnMessage(ref _socket, data, out complete))
                        {
                            if (complete)
                            {
                                // Formats ErrorCode in hexadecimal, the same base as the threshold
                                // in Error.
                                OnError(string.Format(" has error. {0:X}", ErrorCode));
                            }
                        }
                    }

                }
            }
            catch (ExcuteFailedException ex)
            {
                OnError("executed failed. " + ex.Message);
            }
            catch (InvalidPackageException ex)
            {
                OnError("receive invalid package. " + ex.Message);
            }
            catch (Exception) //上位机发送给PA数据时socket丢失连接导致抛出Exception，不应该进入InvalidPackageException，用catch(Exception)进入
            {
                // Any other exception only raises the communication flag, which makes Error true
                // and State report Error.
                _commErr = true;
            }
        }

        /// <summary>
        /// Clearing Initialized makes State report Offline until something sets it back; Reset
        /// alone does not.
        /// </summary>
        void OnErrorHandler(ErrorEventArgs args)
        {
            Initialized = false;
            _commErr = true;
            OnError("Communciation Error");
        }

        void OnError(string errortext)
        {
        }

        #endregion

        #region Action

        /// <summary>
        /// Every Invoke method follows one pattern. On success, reason is replaced by a "Name
        /// label" text; on failure, the reason from the operation is passed through. Only true or
        /// false is ever returned, never null.
        /// </summary>
        Nullable<bool> InvokeInit(out string reason, int time, object[] param)
        {
            if (Init(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Init");
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Same behavior as InvokeInit, registered under the AlignerInit name.
        /// </summary>
        Nullable<bool> InvokeAlignerInit(out string reason, int time, object[] param)
        {

            if (Init(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Init");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeHome(out string reason, int time, object[] param)
        {
            if (Home(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Home");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeAlignerHome(out string reason, int time, object[] param)
        {
            if (Home(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Home");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The Reset command maps to Clear, not to the Reset method, so it does not clear the
        /// handler slots or reconnect.
        /// </summary>
        Nullable<bool> InvokeReset(out string reason, int time, object[] param)
        {

            if (Clear(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Reset Error");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeAlignerReset(out string reason, int time, object[] param)
        {
            if (Clear(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Reset Error");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The hand is always Hand.RB1; time and param are not used.
        /// </summary>
        Nullable<bool> InvokeGrip(out string reason, int time, object[] param)
        {
            if (Grip(Hand.RB1, out reason))
            {
                reason = string.Format("{0} {1}", Name, "Hold Wafer");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same behavior as InvokeGrip, registered under the AlignerGrip name.
        /// </summary>
        Nullable<bool> InvokeAlignerGrip(out string reason, int time, object[] param)
        {
            if (Grip(Hand.RB1, out reason))
            {
                reason = string.Format("{0} {1}", Name, "Hold Wafer");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Like Grip, always passes Hand.RB1.
        /// </summary>
        Nullable<bool> InvokeRelease(out string reason, int time, object[] param)
        {
            if (Release(Hand.RB1, out reason))
            {
                reason = string.Format("{0} {1}", Name, "Release Wafer");
                return true;
            }
            else
                return false;

        }

        Nullable<bool> InvokeAlignerRelease(out string reason, int time, object[] param)
        {
            if (Release(Hand.RB1, out reason))
            {
                reason = string.Format("{0} {1}", Name, "Release Wafer");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeLiftUp(out string reason, int time, object[] param)
        {
            if (LiftUp(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Lifter Up");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeAlignerLiftUp(out string reason, int time, object[] param)
        {
            if (LiftUp(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Lifter Up");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeLiftDown(out string reason, int time, object[] param)
        {
            if (LiftDown(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Lifter Down");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeAlignerLiftDown(out string reason, int time, object[] param)
        {
            if (LiftDown(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Lifter Down");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Routes to Stop, which clears both handler slots before sending.
        /// </summary>
        Nullable<bool> InvokeStop(out string reason, int time, object[] param)
        {
            if (Stop(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Stop Align");
                return true;
            }
            else
                return false;
        }

        Nullable<bool> InvokeAlignerStop(out string reason, int time, object[] param)
        {
            if (Stop(out reason))
            {
                reason = string.Format("{0} {1}", Name, "Stop Align");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// param[0] must be a string holding a number. double.Parse uses the current culture, so
        /// "90.5" gives 90.5 under a culture that uses a dot for decimals. A non-string or a text
        /// that cannot be parsed throws before Align is called.
        /// </summary>
        private Nullable<bool> InvokeAlign(out string reason, int time, object[] param)
        {
            double angle = double.Parse((string)param[0]);
            if (Align(angle, out reason))
            {
                reason = string.Format("{0} {1}", Name, "PreAlign");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same parsing and behavior as InvokeAlign, registered under the AlignerAlign name.
        /// </summary>
        private Nullable<bool> InvokeAlignerAlign(out string reason, int time, object[] param)
        {
            double angle = double.Parse((string)param[0]);
            if (Align(angle, out reason))
            {
                reason = string.Format("{0} {1}", Name, "PreAlign");
                return true;
            }
            else
                return false;
        }
        #endregion
    }
}
