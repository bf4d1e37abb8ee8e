/*
 * Defines the routine contract: Start launches the routine, Monitor is polled for an RState, and
 * Abort stops it.
 */
using Aitex.Core.RT.Log;


namespace briteDor.FSM
{
    public interface IRoutine
    {
        RState Start(params object[] objs);

        RState Monitor();

        void Abort();
    }

    //表示底下的状态机是否跑的成功
    public enum RState {
        Init,
        Running,
        End,
        Failed,
        Timeout
    }
}
