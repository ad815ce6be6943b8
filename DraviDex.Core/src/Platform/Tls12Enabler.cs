/*
 * Turns on TLS 1.2 for the whole process by adding it to ServicePointManager's protocol flags
 * while leaving the others set, and reports whether it is on.
 */
using System.Net;

namespace DraviDex.Core.Platform
{
    public static class Tls12Enabler
    {
        public static void Enable()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static bool IsEnabled()
        {
            return (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) ==
                   SecurityProtocolType.Tls12;
        }
    }
}
