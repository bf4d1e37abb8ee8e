/*
 * Adds a settable source module, slot and blade to the routine contract, so a pick's target is
 * held on the routine itself.
 */
using briteDor.FSM;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace briteDor.Modules.EFEMs.Routine
{
    public interface IEfemPickRoutine : IRoutine
    {
        new RState Start(params object[] objs);
        new RState Monitor();
        new void Abort();
        ModuleName Source{ get; set; }
        int Slot { get; set; }
        Hand Blade { get; set; }
    }
}
