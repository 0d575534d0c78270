/*
 * Shared serial defaults: 115200 baud with 8N1 framing, one-second read and write timeouts, and
 * CRLF as the line terminator.
 */
using System.IO.Ports;

namespace LanmeLia.Helpers
{
    public static class AppConstants
    {
        public const int SERIAL_PORT_READ_TIMEOUT_MS = 1000;
        public const int SERIAL_PORT_WRITE_TIMEOUT_MS = 1000;
        public const int SERIAL_PORT_DEFAULT_BAUD_RATE = 115200;
        public const int SERIAL_PORT_DEFAULT_DATA_BITS = 8;
        public const Parity SERIAL_PORT_DEFAULT_PARITY = Parity.None;
        public const StopBits SERIAL_PORT_DEFAULT_STOP_BITS = StopBits.One;
        public const string SERIAL_PORT_DEFAULT_NEW_LINE = "\r\n";
    }
}
