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

        LoadPortBaseDevice _device = null;

        public ReadAndLoadRoutine(ModuleName module) : base(module)
        {
            _loadfouproutine = new LoadFoupRoutine(module);
            _timeoutload = SC.GetConfigItem("LoadPort.TimeLimitLoadportLoad").IntValue;
        }

        public RState Start(params object[] objs)
        {
            Reset();
            _loadfouproutine._chamber = Chamber;

            _device = DEVICE.GetDevice<LoadPortBaseDevice>(Chamber.ToString());
            return Runner.Start(Chamber, $"Start ReadAndLoad");
        }

        public RState Monitor()
        {
            return _loadfouproutine.Monitor();
        }

        public void Abort()
        {
        }
    }
}
