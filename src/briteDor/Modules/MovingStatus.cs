/*
 * Defines move types and a moving status set that steps through waiting, active and done for the
 * align, flip, process and cool stages.
 */
namespace briteDor.Modules
{
    public enum EnumMoveType
    {
        Place,
        Pick,
        Move
    }
    public enum MovingStatus
    {
        Waiting,
        WaitAlign,
        Aligning,
        AlignDone,
        WaitFlip,
        Flipping,
        FlipDone,
        WaitProcess,
        Processing,
        ProcessDone,
        WaitCool,
        Cooling,
        CoolDone,
        Idle,
        None
    }
}
