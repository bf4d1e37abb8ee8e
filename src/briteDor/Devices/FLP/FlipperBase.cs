/*
 * Supplies default flipper behaviour for subclasses to override. Initialize, Home, TurnOver and
 * Clamp return true at once without doing anything; Monitor, Reset, Terminate and ShowAction are
 * empty; and State reports Init.
 */
using Aitex.Core.RT.Device;

namespace briteDor.Devices.FLP
{
    public class FlipperBase : BaseDevice, IDevice
    {
        /// <summary>
        /// These get-only auto-properties have no setter, so in this class they always stay false
        /// unless a subclass overrides them.
        /// </summary>
        public virtual bool IsBusy { get;}
        public virtual bool IsError { get;}
        public virtual bool IsReadyForRobot { get; }
        public virtual bool IsClampOpen { get;}
        public virtual bool IsClampClose { get; }
        public virtual FlipperState State => FlipperState.Init;
        public virtual bool Initialize()
        {
            return true;
        }

        public virtual bool Home()
        {
            return true;
        }

        public virtual bool TurnOver()
        {
            return true;
        }

        public virtual bool Clamp(bool ClampOn)
        {
            return true;
        }

        public virtual void Monitor()
        {

        }

        public virtual void Reset()
        {
        }

        public virtual void Terminate()
        {
        }

        public virtual void ShowAction()
        {

        }
    }
}
