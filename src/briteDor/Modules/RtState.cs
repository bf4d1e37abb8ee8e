// 补写: 项目缺失的 RouteManager1 状态枚举 RtState (按 RouteManager1.cs 用到的成员写成)
namespace briteDor.Modules
{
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
