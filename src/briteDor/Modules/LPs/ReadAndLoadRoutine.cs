/*
 * Chains a FOUP load and a wafer ID read into one routine. Start resets both parts and starts the
 * load. Each later Monitor call polls the load and returns its status until it reports End, and
 * only then polls the reader routine.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using briteDor.FSM;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders;
using static briteDor.Modules.LPs.ReadWaferIDRoutine;

namespace briteDor.Modules.LPs
{
    public class ReadAndLoadRoutine : ModuleRoutineBase, IRoutine
    {
        public ModuleName Chamber { get; set; }

        SCConfigItem _scLoadTimeout = null;//装载超时时间
        int _timeoutload = 0;

        LoadFoupRoutine _loadfouproutine = null;

        ReadWaferIDRoutine _readwaferidroutine = null;

        LoadPortBaseDevice _device = null;

        public ReadAndLoadRoutine(ModuleName module) : base(module)
        {
            Chamber = module;
            _loadfouproutine = new LoadFoupRoutine(module);
            _readwaferidroutine = new ReadWaferIDRoutine(module);
            _timeoutload = SC.GetConfigItem("LoadPort.TimeLimitLoadportLoad").IntValue;
        }

        public RState Start(params object[] objs)
        {
            Reset();
            // The load routine is pointed at this routine's chamber on every start, because
            // Chamber has a public setter and may have changed since construction.
            _loadfouproutine._chamber = Chamber;
            _readwaferidroutine.Reset();

            _device = DEVICE.GetDevice<LoadPortBaseDevice>(Chamber.ToString());
            Runner.Start(Chamber, $"Start ReadAndLoad");
            return _loadfouproutine.Start(objs);
        }

        public RState Monitor()
        {
            var ret = _loadfouproutine.Monitor();
            if (ret != RState.End)
                return ret;
            ret = _readwaferidroutine.Monitor();
            // After Start's Reset, the reader reports Init on the first poll after the load ends.
            // That call starts the reader and returns the start result; later calls return the
            // reader's own status.
            return ret == RState.Init ? _readwaferidroutine.Start() : ret;
        }

        public void Abort()
        {
        }
    }
}
