/*
 * Holds the settings used to open a serial or TCP scale connection. The defaults are 9600 baud, 8
 * data bits, one stop bit, TCP port 4001 and a 30-second read timeout. Validate throws on the
 * first invalid setting. It is called by the transport factory and by both transport constructors.
 */
using System;
using System.IO.Ports;

namespace DraviDex.Hardware.Scales
{
    /// <summary>
    /// Validated connection settings for USB-serial and built-in TCP/RJ45 bench scales.
    /// </summary>
    public sealed class ScaleConnectionOptions
    {
        public ScaleTransportKind Transport { get; set; }

        public string PortName { get; set; }

        public int BaudRate { get; set; } = 9600;

        public int DataBits { get; set; } = 8;

        public StopBits StopBits { get; set; } = StopBits.One;

        public Parity Parity { get; set; }

        public string Host { get; set; }

        public int TcpPort { get; set; } = 4001;

        public int ReadTimeoutMilliseconds { get; set; } = 30000;

        public string Protocol { get; set; } = "auto";

        public void Validate()
        {
            // Baud rate and data bits are checked whatever the transport kind.
            if (BaudRate <= 0 || DataBits <= 0)
                throw new ArgumentOutOfRangeException(nameof(BaudRate), "串口参数必须大于 0。");
            if (ReadTimeoutMilliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(ReadTimeoutMilliseconds));
            if (Transport == ScaleTransportKind.Serial && string.IsNullOrWhiteSpace(PortName))
                throw new ArgumentException("请选择电子秤串口。", nameof(PortName));
            // The port must be from 1 to 65535. The host is only checked for being non-blank; it
            // is not resolved.
            if (Transport == ScaleTransportKind.Tcp &&
                (string.IsNullOrWhiteSpace(Host) || TcpPort <= 0 || TcpPort > 65535))
                throw new ArgumentException("请输入有效的电子秤 IP 和端口。", nameof(Host));
        }
    }
}
