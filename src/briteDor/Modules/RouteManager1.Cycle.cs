/*
 * fSetAutoMode ignores its argument and returns true, while fCycleStop calls _cycle.Abort and
 * returns true; both are partial members of RouteManager1.
 */
namespace briteDor.Modules
{
    public partial class RouteManager1
    {
        public enum RobotTokenPrefix
        {
            TOKEN_NONE = -1,
        }

        private bool fSetAutoMode(object[] param)
        {
            return true;
        }

        /// <summary>
        /// 停止循环: 循环结束后由 fCycle 回到 Idle
        /// </summary>
        private bool fCycleStop(object[] param)
        {
            _cycle.Abort();
            return true;
        }
    }
}
