/*
 * Checks whether the computer meets the till's platform needs. Run reads the live OS version, the
 * .NET Framework release number from the registry and the process's TLS 1.2 flag, then passes them
 * to Evaluate. Evaluate only compares values, so it can be called directly with chosen inputs.
 * Each unmet need adds one message, and the result is ready only when no message was added.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DraviDex.Core.Platform
{
    public sealed class PlatformDiagnosticResult
    {
        public PlatformDiagnosticResult(bool isReady, IReadOnlyList<string> issues)
        {
            IsReady = isReady;
            Issues = issues ?? new string[0];
        }

        public bool IsReady { get; }
        public IReadOnlyList<string> Issues { get; }
    }

    public static class PlatformDiagnostics
    {
        public const int Net48Release = 528040;

        public static PlatformDiagnosticResult Run()
        {
            var version = Environment.OSVersion.Version;
            // Example: 6.1.7600 gives false, while 6.1.7601 and 10.0 give true.
            var servicePackOne = version.Major > 6 ||
                                 (version.Major == 6 && version.Minor > 1) ||
                                 version.Build >= 7601;
            var release = ReadNetFrameworkRelease();
            var tls12 = (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) ==
                        SecurityProtocolType.Tls12;
            return Evaluate(version, servicePackOne, release, tls12);
        }

        public static PlatformDiagnosticResult Evaluate(
            Version version,
            bool servicePackOne,
            int netFrameworkRelease,
            bool tls12Enabled)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            var issues = new List<string>();
            if (!(version.Major > 6 || (version.Major == 6 && version.Minor >= 1)))
            {
                issues.Add("Windows 7 or later is required.");
            }

            // Only version 6.1 is checked for the service pack; for example, 6.1.7600 gets this
            // message, but 6.0 gets only the message above.
            if (version.Major == 6 && version.Minor == 1 && (!servicePackOne || version.Build < 7601))
            {
                issues.Add("Windows 7 SP1 is required.");
            }

            if (netFrameworkRelease < Net48Release)
            {
                issues.Add("Microsoft .NET Framework 4.8 is required.");
            }

            if (!tls12Enabled)
            {
                issues.Add("TLS 1.2 must be enabled.");
            }

            return new PlatformDiagnosticResult(issues.Count == 0, issues);
        }

        private static int ReadNetFrameworkRelease()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    var value = key?.GetValue("Release");
                    // A missing key or value, or any exception, yields 0, which is below
                    // Net48Release and so reports the .NET issue.
                    return value == null ? 0 : Convert.ToInt32(value);
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
