/*
 * Enum of MPNT task parameter codes, with ParamNg last at value 6.
 */
namespace briteDor.Modules.EFEMs.Tasks
{
    public enum MpntTaskEnum
    {
        G1,
        GB,
        G4,
        P1,
        PB,
        P4,
        ParamNg
    }
}
