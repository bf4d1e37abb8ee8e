// RouteManager1 的状态枚举 RtState
namespace briteDor.Modules
{
    /// <summary>
    /// Values run from 0 in declaration order, so default(RtState) is Init, and inserting a member
    /// shifts every later value.
    /// </summary>
    public enum RtState
    {
        Init,
        Idle,
        Initializing,
        Error,
        MaintenanceMode,
        SetSpeed,
        MapWafer,
        Transfer,
        Cycle,
        Pick,
        Place,
        Swap,
        MPNTPick,
        MPNTPlace,
        Align,
    }
}
