/*
 * Wraps an ITask implementation in a command with a reply protocol. Execute runs the inner check
 * and answers "CAN:" on refusal; on acceptance it stores the arguments, starts a timeout timer and
 * answers "ACK:". Monitor then polls the inner Monitor with the stored arguments. It turns a
 * success into an "INF:" reply and a failure into an "ABS:" reply, and it fails with TIMEOUT once
 * the timer expires while the answer is still pending.
 */
using System;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;

namespace briteDor.Devices.EFEM.Task
{
    public class TaskT<T> : ITaskT, ICloneable where T : ITask, new()
    {
        private T _imp = default(T);
        /// <summary>
        /// Read from config once per instance and multiplied by 1000 when the timer starts, so a
        /// value of 30 starts the timer with 30000.
        /// </summary>
        private double _delay = Convert.ToDouble(SC.GetValue<int>("System.TimeLimitEfemComandDelay"));
        private DeviceTimer _timer = new DeviceTimer();
        private string _cmd;
        private string[] _args;
        private EfemCommandType _commandType;
        private EfemCommand _commandName;

        /// <summary>
        /// The setter discards its value, so HasInfoMessage always reflects the inner task.
        /// </summary>
        public bool HasInfoMessage { get => _imp.HasInfoMessage; set { } }
        /// <summary>
        /// Acknowledgement is not awaited: IsAcked is always true, IsWaitAck is always false, and
        /// Ack ignores its input.
        /// </summary>
        public bool IsAcked { get => true; }
        public bool IsWaitAck { get => false; }
        public EfemCommandType CommandType { get => _commandType; }
        public EfemCommand CommandName { get => _commandName; }
        public string CommandData { get; set; }

        public TaskT(EfemCommandType type, EfemCommand cmd)
        {
            _commandType = type;
            _commandName = cmd;
            _imp = new T();
        }

        public bool Ack(EfemCommandType type, EfemCommand cmd, params string[] args) { return true; }

        public bool Execute(out string result, string cmd, params string[] args)
        {
            result = string.Empty;
            // The first four characters of cmd are dropped, so a cmd of "XXX:LOAD" yields "LOAD";
            // a cmd shorter than four characters throws.
            _cmd = cmd.Substring(4);
            if (!_imp.Execute(out result, args))
            {
                result = string.Format("CAN:{0}|{1}", _cmd, result);
                return false;
            }
            _args = new string[args.Length];
            args.CopyTo(_args, 0);
            _timer.Start(_delay * 1000);
            result = string.Format("ACK:{0}", _cmd);
            return true;
        }

        public bool? Monitor(out string result, params string[] args)
        {
            result = string.Empty;
            // The args passed to Monitor are ignored in favour of the copy saved by Execute, so
            // Execute must have succeeded first.
            var ret = _imp.Monitor(out result, _args);
            if (!ret.HasValue)
            {
                if (_timer.IsTimeout())
                {
                    _timer.Stop();
                    result = string.Format("ABS:{0}|ERROR/{1}/{2}", _cmd, "TIMEOUT", "TIMEOUT");
                    return false;
                }

                return null;
            }

            _timer.Stop();
            if (ret.Value)
            {
                // A non-empty inner result is appended after a slash, for example
                // "INF:LOAD/0000001A".
                result = !string.IsNullOrEmpty(result) ? string.Format("INF:{0}/{1}", _cmd, result) : string.Format("INF:{0}", _cmd);
                return true;
            }
            else
            {
                result = string.Format("ABS:{0}|ERROR/{1}/{2}", _cmd, result, "");

                return false;
            }
        }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, so a clone shares the same inner task, timer
            // and stored argument array with the original.
            return this.MemberwiseClone();
        }
    }
}
