/*
 * Remembers the last started routine so later cycles can poll it; MonitorRoutine reports Init
 * until StartRoutine has been called.
 */
namespace briteDor.FSM
{
    /// <summary>
    /// 模块内的子程序执行器: 启动一个子程序并在之后的周期里监控它
    /// </summary>
    public class ModuleFsmDevice
    {
        private IRoutine _routine;

        public RState StartRoutine(IRoutine routine, params object[] objs)
        {
            _routine = routine;
            return _routine.Start(objs);
        }

        public RState MonitorRoutine()
        {
            return _routine == null ? RState.Init : _routine.Monitor();
        }
    }
}
