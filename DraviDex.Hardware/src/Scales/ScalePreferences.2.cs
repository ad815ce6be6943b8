/*
 * Holds the stored scale settings that ScalePreferencesStore writes as XML. The defaults match
 * ScaleConnectionOptions, except that PortName starts empty rather than null and Host starts with
 * a preset LAN address.
 */
using System.IO.Ports;

namespace DraviDex.Hardware.Scales
{
    public sealed class ScalePreferences
    {
        public ScaleTransportKind Transport { get; set; }

        public string PortName { get; set; } = string.Empty;

        public int BaudRate { get; set; } = 9600;

        public int DataBits { get; set; } = 8;

        public StopBits StopBits { get; set; } = StopBits.One;

        public Parity Parity { get; set; }

        public string Host { get; set; } = "192.168.1.150";

        public int TcpPort { get; set; } = 4001;

        public string Protocol { get; set; } = "auto";

        public int ReadTimeoutMilliseconds { get; set; } = 30000;
    }
}
