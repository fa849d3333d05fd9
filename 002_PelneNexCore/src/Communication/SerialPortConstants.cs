using System.IO.Ports;

namespace PelneNex.Core.Communication
{
    /// <summary>
    /// Constants for serial port configuration
    /// </summary>
    public static class SerialPortConstants
    {
        /// <summary>
        /// Ascending list for user choice; Start does not check the requested rate against it.
        /// </summary>
        public static readonly int[] StandardBaudRates = new int[]
        {
            300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200
        };
    }
}
