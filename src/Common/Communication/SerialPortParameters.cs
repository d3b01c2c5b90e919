/*
 * Holds the six settings (port name, baud rate, parity, data bits, stop bits and handshake) that
 * SerialPortDataProvider passes to the SerialPort it creates; all are set once in the constructor
 * and are read-only afterwards.
 */
using System.IO.Ports;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    public class SerialPortParameters
    {

        /// <summary>
        /// No value is checked here, so invalid settings are reported only by SerialPort itself.
        /// </summary>
        public SerialPortParameters(string name, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake)
        {
            Name = name;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            Handshake = handshake;
        }

        public string Name
        {
            get;
            private set;
        }

        public int BaudRate
        {
            get;
            private set;
        }

        public Parity Parity
        {
            get;
            private set;
        }

        public int DataBits
        {
            get;
            private set;
        }

        public StopBits StopBits
        {
            get;
            private set;
        }

        public Handshake Handshake
        {
            get;
            private set;
        }
    }
}
