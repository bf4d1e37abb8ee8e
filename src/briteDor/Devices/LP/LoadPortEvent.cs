/*
 * Lists load port event kinds, mostly paired, such as open and close, clamp and unclamp, present
 * and remove, dock and undock, valued from zero.
 */
namespace briteDor.Devices.LP
{
    public enum FatorEvent
    {
        OnAccessOpen,
        OnAccessClose,
        OnPodClamp,
        OnPodUnclamp,
        OnPodPresent,
        OnPodRemove,
        OnLineModeChange,
        OnMapping,
        OnBusyOnOff,
        OnError,
        OnDock,
        OnUndock,
        OnInit,
    }
}
