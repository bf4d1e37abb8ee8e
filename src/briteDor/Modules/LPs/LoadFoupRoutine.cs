/*
 * Loads a FOUP on the load port named after the chamber. Start returns Failed when the port
 * already reports OnDock; otherwise it resets and starts the Runner. Monitor then issues Load and
 * waits, with a 30000 timeout, until the port is ready and out of Error, before a closing step
 * that does nothing.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Log;
using Aitex.Sorter.Common;
using briteDor.FSM;
using MECF.Framework.Common.Equipment;
using RState = briteDor.FSM.RState;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;



namespace briteDor.Modules.LPs
{
    /// <summary>
    /// 通过，Load foup,
    /// </summary>
    internal class LoadFoupRoutine : ModuleRoutineBase, IRoutine
    {
        public ModuleName _chamber { get; set; }
        private int _timeout = -1;

        private LoadPortBaseDevice _device = null;

        public LoadFoupRoutine(ModuleName chamber) : base(chamber)
        {
            _chamber = chamber;
            _timeout = 30000;
        }

        public void Abort()
        {

        }

        private enum LoadFoupStep
        {
            MapLoadFoup,WaitLoadportMotion, End
        }
        public RState Monitor()
        {
            Runner.Run(LoadFoupStep.MapLoadFoup, MapLoadFoup,WaitLoadportMotion, _timeout)                
                .End(LoadFoupStep.End, NullFun, 500);                
            return Runner.Status;

        }

        public RState Start(params object[] objs)
        {
            Reset();
            _device = DEVICE.GetDevice<LoadPortBaseDevice>(_chamber.ToString());
            // An OnDock port returns Failed before Runner.Start, so no Load command is sent.
            if (_device.DockState == FoupDockState.OnDock)
            {
                return RState.Failed;
            }
            return Runner.Start(Module,"Start LoadFoup");
        }

        protected bool MapLoadFoup()
        {
            
            string reason = string.Empty;
            // Returns whether the device accepted the Load command; the failure text in reason is
            // discarded.
            return _device.Load(out reason);            
        }

        protected bool CheckMapLoadFoup()
        {
            string reason = string.Empty;
            return _device.Load(out reason);
        }

        protected bool WaitLoadportMotion()
        {
            // Error is checked before readiness, so a port in Error is never treated as finished
            // even when IsReady is true.
            if (_device.CurrentState == LoadPortStateEnum.Error) { return false; }
            if (!_device.IsReady()) { return false; }
            else { return true; }
        }
    }
}
