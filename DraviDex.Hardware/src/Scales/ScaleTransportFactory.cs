/*
 * Validates the options, then builds a TCP transport when Tcp is selected and a serial transport
 * for every other value.
 */
using System;

namespace DraviDex.Hardware.Scales
{
    public static class ScaleTransportFactory
    {
        public static IScaleTransport Create(ScaleConnectionOptions options)
        {
            if(options==null)throw new ArgumentNullException(nameof(options));
            options.Validate();
            if(options.Transport==ScaleTransportKind.Tcp)
                return new TcpScaleTransport(options);
            return new SerialScaleTransport(options);
        }
    }
}
