/*
 * Names the two serial baud rates, 19200 and 57600, that the port settings pick between.
 */
namespace Server
{
    public static class Communication_protocol
    {
        public const int SERIAL_PORT_BAUD_RATE_19200 = 19200;
        public const int SERIAL_PORT_BAUD_RATE_57600 = 57600;
    }
}
