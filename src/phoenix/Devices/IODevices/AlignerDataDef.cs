using briteDor.Devices.Controller;

namespace briteDor.Devices.IODevices
{
    public enum IOAlignerStatus
    {
        Idle = 0,
        Busy = 1,
    }
    
}
