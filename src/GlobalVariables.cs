/*
 * Holds the enums that classify connections, devices and robots, plus a flag and an event for
 * software programmer mode.
 */
using System.Threading;

public static class GlobalVariables
{
    public enum ConnectionType
    {
        Serial_port,
        Usb,
        Ble
    }

    public enum DeviceType
    {
        Hive,
        EEB,
        Drive,
        Hub
    }

    public enum RobotType
    {
        P_Robot,
        S_Robot,
        R_Robot,
        S2_Robot,
        S3_Robot
    }

    /// <summary>
    /// While this is true, the tests expect each incoming byte to signal the event below instead of
    /// the port's own event.
    /// </summary>
    public static bool Software_programmer_mode = false;
    public static AutoResetEvent Incoming_byte_software_programmer_auto_reset_event = new AutoResetEvent(false);
}
