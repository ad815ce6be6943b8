/*
 * Serial and TCP connection settings. Validate rejects a non-positive baud rate, data bits or
 * timeout, a blank serial port name, and for TCP a blank host or a port outside 1–65535.
 */
using System;
using System.IO.Ports;

namespace DraviDex.Hardware.Scales
{
    public sealed class ScaleConnectionOptions
    {
        public ScaleTransportKind Transport{ get; set; }
        public string PortName{ get; set; }
        public int BaudRate{ get; set; }=9600;
        public int DataBits{ get; set; }=8;
        public StopBits StopBits{ get; set; }=StopBits.One;
        public Parity Parity{ get; set; }
        public string Host{ get; set; }
        public int TcpPort{ get; set; }=4001;
        /// <summary>
        /// Used as the serial read timeout and, for TCP, as both the connect limit and the per-line
        /// read limit, in milliseconds.
        /// </summary>
        public int ReadTimeoutMilliseconds{ get; set; }=30000;
        public string Protocol{ get; set; }="auto";

        public void Validate()
        {
            if(BaudRate<=0||DataBits<=0)throw new ArgumentOutOfRangeException(nameof(BaudRate),"串口参数必须大于 0。");
            if(ReadTimeoutMilliseconds<=0)throw new ArgumentOutOfRangeException(nameof(ReadTimeoutMilliseconds));
            // Only the fields of the selected transport are checked, so a TCP setup may leave
            // PortName empty.
            if(Transport==ScaleTransportKind.Serial&&string.IsNullOrWhiteSpace(PortName))
                throw new ArgumentException("请选择电子秤串口。",nameof(PortName));
            if(Transport==ScaleTransportKind.Tcp)
            {
                if(string.IsNullOrWhiteSpace(Host)||TcpPort<=0||TcpPort>65535)
                    throw new ArgumentException("请输入有效的电子秤 IP 和端口。",nameof(Host));
            }
        }
    }
}
