/*
 * Hides IRoutine's members with new; one public implementation satisfies both interfaces.
 */
using briteDor.FSM;

namespace briteDor.Modules.EFEMs
{
    public interface IEfemRoutine : IRoutine
    {
        new RState Start(params object[] objs);

        new RState Monitor();

        new void Abort();
    }
}
