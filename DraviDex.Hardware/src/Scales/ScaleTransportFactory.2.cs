/*
 * Validates the connection options and returns the TCP transport for the Tcp kind and the serial
 * transport for any other kind.
 */
using System;

namespace DraviDex.Hardware.Scales
{
    public static class ScaleTransportFactory
    {
        public static IScaleTransport Create(ScaleConnectionOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            options.Validate();
            IScaleTransport transport = options.Transport == ScaleTransportKind.Tcp
                ? new TcpScaleTransport(options)
                : new SerialScaleTransport(options);
            return transport;
        }
    }
}
