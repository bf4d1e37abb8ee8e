/*
 * Defines the robot operation mode and run status enums, each valued from zero.
 */
namespace briteDor.Modules.Robot
{
    public enum RROpModeEnum
    {
        Initializing,
        Remote,
        Maitanance,
        Recovery,
    }

    public enum RROpStatusEnum
    {
        Stop,
        Moving,
        TempStop
    }
}
