/*
 * Runs the wafer ID reader through a chain of steps: read, take offline, load a job, bring online,
 * then read again. Start fetches the device named WIDReader, multiplies the configured limit by
 * 1000 for the step timeout and starts the step runner. Monitor is then polled and returns the
 * runner status. Each action calls the reader and logs the reader's reason on failure, and each
 * step waits on ReaderBusy, which passes only once the reader is no longer busy.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders;
using MECF.Framework.Common.Equipment;
using briteDor.FSM;
using briteDor.tool;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Core.RT.Device;

namespace briteDor.Modules.LPs
{
    public class ReadWaferIDRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// The getter re-reads the setting on every access, so each Start picks up the current
        /// value.
        /// </summary>
        SCConfigItem _screaderTimeout { get => SC.GetConfigItem("OcrReader.TimeLimitForWID"); }

        /// <summary>
        /// LoadJob passes this value as it stands when that step runs.
        /// </summary>
        public string JobName { get; set; }
        public enum ReadWaferIDStep
        {
            ReadWaferID,
            LoadJob,
            Offline,
            Online,
            ReaderBusy,
        }

        int _timeoutReadID = 0;//超时时间

        OcrReader widreader = null;

        /// <summary>
        /// Holds the reader's message from the most recent action; each step overwrites it.
        /// </summary>
        public string _reason = string.Empty;

        public ReadWaferIDRoutine(ModuleName module) : base(module)
        {
        }

        public RState Start(params object[] objs)
        {
            _timeoutReadID = _screaderTimeout.IntValue * 1000;
            widreader = DEVICE.GetDevice<OcrReader>("WIDReader");
            Reset();
            return Runner.Start(Module, $"ReadWaferID");
        }

        public RState Monitor()
        {
            // Steps run in the order of this chain, not in the enum's order. The final End step,
            // keyed ReaderBusy, performs a second read.
            Runner.Run(ReadWaferIDStep.ReadWaferID, ReadWaferID, ReaderBusy, _timeoutReadID)
                .Run(ReadWaferIDStep.Offline, Offline, ReaderBusy, _timeoutReadID)
                .Run(ReadWaferIDStep.LoadJob, LoadJob, ReaderBusy, _timeoutReadID)
                .Run(ReadWaferIDStep.Online, Online, ReaderBusy, _timeoutReadID)
                .End(ReadWaferIDStep.ReaderBusy, ReadWaferID, ReaderBusy, _timeoutReadID);
            return Runner.Status;
        }

        public bool ReadWaferID()
        {
            if (widreader.Read(out _reason))
            {
                return true;
            }
            else
            {
                LogObject.Error("WIDReader", "无法执行Read reason:" + _reason);
                return false;
            }
        }

        /// <summary>
        /// Passes when the reader is not busy and logs each pass. While Busy is true it keeps
        /// returning false, until the step timeout.
        /// </summary>
        public bool ReaderBusy()
        {
            if (widreader.Busy == true)
            {
                return false;
            }
            else
            {
                LogObject.Info("WIDReader", "not busy");
                return true;
            }
        }

        public bool LoadJob()
        {
            if (widreader.LoadJob(JobName, out _reason))
            {
                return true;
            }
            else
            {
                LogObject.Error("WIDReader", "无法执行LoadJob reason:" + _reason);
                return false;
            }
        }

        public bool Offline()
        {
            if (widreader.Online(false, out _reason))
            {
                return true;
            }
            else
            {
                LogObject.Error("WIDReader", "无法执行Offline reason:" + _reason);
                return false;
            }
        }

        public bool Online()
        {
            if (widreader.Online(true, out _reason))
            {
                return true;
            }
            else
            {
                LogObject.Error("WIDReader", "无法执行Online reason:" + _reason);
                return false;
            }
        }

        public void Abort()
        {

        }
    }
}
