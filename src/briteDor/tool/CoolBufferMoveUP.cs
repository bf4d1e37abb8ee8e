/*
 * Routine that drives the cooling buffer to the pin-up state for a given wafer size in one timed
 * step. Start resets and starts the runner under the constructor's module, and Monitor is then
 * polled and returns the runner status.
 */
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.Common;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.Fsm;
using Aitex.Core.Util;
using static Aitex.Core.Common.Switch;
using briteDor.FSM;
using briteDor.tool;


namespace briteDor.tool
{
    public class CoolBufferMoveUP : ModuleRoutineBase, IRoutine
    {
        IoCoolingBuffer device;
        WaferSize size;
        ModuleName module;
        string header = "CoolBufferMoveUP";

        int timeout = 0;
        public enum CoolBufferMoveUPStep { CoolBufferMoveUP }

        public CoolBufferMoveUP(ModuleName _module, IoCoolingBuffer _device, WaferSize _size, int _timeout) : base(_module)
        {
            device = _device;
            size = _size;
            module = _module;
            timeout = _timeout;
        }

        public void Abort()
        {
        }

        /// <summary>
        /// 监控FSM
        /// </summary>
        public RState Monitor()
        {
            // The single step is registered with End, with fCoolBufferMoveUP as its action and the
            // constructor timeout as its limit.
            Runner.End(CoolBufferMoveUPStep.CoolBufferMoveUP, fCoolBufferMoveUP, timeout);
            return Runner.Status;
        }

        private bool fCoolBufferMoveUP()
        {
            // Short-circuit: if the pins already read up, Move is not called at all. The message
            // that Move returns is not used.
            if (device.CheckPinUp() || device.Move(size, true , out string msg))
            {
                LogObject.Info(header, "CoolBufferMoveUP成功");
                return true;
            }
            return false;
        }


        /// <summary>
        /// 开始FSM
        /// </summary>
        public RState Start(params object[] objs)
        {
            Reset();
            return Runner.Start(module, header);
        }

    }
}
