
/*
 * Aligner status enum with explicit values 0, 1 and 2, so stored integers map directly.
 */
namespace briteDor.Devices.IODevices
{
    public enum IOAlignerStatus
    {
        Idle = 0,
        Busy = 1,
        Expanded = 2,
    }
    
}
