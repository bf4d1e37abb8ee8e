/*
 * Holds a module's initialized flag together with a rising-edge trigger fed from it.
 */
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace briteDor.Devices.EFEM
{
    public class EfemModuleStatus
    {
        private bool _isInitialized;

        public bool IsInitialized
        {
            get { return _isInitialized; }
            set
            {
                _isInitialized = value;
                // Feeding every write into the trigger lets callers detect the moment the flag
                // turns true.
                TrigInitialized.CLK = value;
            }
        }

        public R_TRIG TrigInitialized { get; set; }

        public ModuleName Module { get; set; }

        public EfemModuleStatus(ModuleName module)
        {
            Module = module;
            TrigInitialized = new R_TRIG();
        }
    }
}
