/*
 * Persisted scale settings with public setters and a parameterless constructor, so the XML store
 * can round-trip them. The defaults match those of the connection options.
 */
using System.IO.Ports;

namespace DraviDex.Hardware.Scales
{
    public sealed class ScalePreferences
    {
        public ScaleTransportKind Transport{ get; set; }
        public string PortName{ get; set; }=string.Empty;
        public int BaudRate{ get; set; }=9600;
        public int DataBits{ get; set; }=8;
        public StopBits StopBits{ get; set; }=StopBits.One;
        public Parity Parity{ get; set; }
        public string Host{ get; set; }="192.168.1.150";
        public int TcpPort{ get; set; }=4001;
        public string Protocol{ get; set; }="auto";
        public int ReadTimeoutMilliseconds{ get; set; }=30000;

        /// <summary>
        /// TCP needs a host and a positive port, and serial needs a port name; the 65535 cap is
        /// left to Validate.
        /// </summary>
        public bool IsConfigured=>Transport==ScaleTransportKind.Tcp ? !string.IsNullOrWhiteSpace(Host) && TcpPort>0
            : !string.IsNullOrWhiteSpace(PortName);
    }
}
