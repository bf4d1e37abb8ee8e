/*
 * Declares a single check on a named device that returns pass or fail along with a reason string.
 */
namespace briteDor.Devices.EFEM.ABS
{
    public interface IPolicy
    {
        bool Check(string device, out string reason);
    }
}
