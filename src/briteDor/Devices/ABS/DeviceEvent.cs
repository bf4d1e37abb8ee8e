/*
 * Lists the device operation kinds as an enum whose seven members take values 0 through 6 in
 * declared order.
 */
namespace briteDor.Devices.ABS
{
    public enum DeviceEvent
    {
        Move,
        GetVersion,
        Home,
        Drive,
        Robot,
        MultipleDrive,
        RobotMove
    }
}
