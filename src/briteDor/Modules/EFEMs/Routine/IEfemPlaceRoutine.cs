/*
 * Adds a settable station, slot and blade to the routine contract, so a place's target is held on
 * the routine itself.
 */
using briteDor.FSM;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace briteDor.Modules.EFEMs.Routine
{
    public interface IEfemPlaceRoutine : IRoutine
    {
        new RState Start(params object[] objs);
        new RState Monitor();
        new void Abort();
        ModuleName Station { get; set; }
        int Slot { get; set; }
        Hand Blade { get; set; }
    }
}
