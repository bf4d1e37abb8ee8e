/*
 * Maps a module name to the scheduler that handles it; only EFEM is matched, and it gets the robot
 * scheduler held in this instance's field.
 */
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;

namespace briteDor.Modules
{
    public class TransferModule
    {
        protected SchedulerEfemRobot _efemRobot = new SchedulerEfemRobot();

        public TransferModule()
        {
        }

        /// <summary>
        ///  获得这种Module的Scheduler Module
        /// </summary>
        public SchedulerModule GetScheduler(ModuleName module)
        {
            switch (module)
            {
                case ModuleName.EFEM:
                    return _efemRobot;
            }

            // Every other module name gives null, so callers must check the result before using
            // it.
            return null;
        }
    }
}
