using System;
using System.IO;
using DraviDex.Data;

namespace DraviDex.Tests
{
    internal static class TestSupport
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dravidex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A fresh database file initialized as the program does at start.</summary>
        public static string NewDatabase()
        {
            string path = Path.Combine(NewFolder(), "dravidex.db");
            SqliteBootstrapper.Initialize(path);
            return path;
        }
    }
}

namespace DraviDex.Tests
{
    using System.Net;
    using System.Net.Sockets;
    using DraviDex.Api;
    using DraviDex.StandInServer;

    /// <summary>A fresh stand-in server on a free loopback port, and clients logged in to it.</summary>
    internal sealed class Backend : IDisposable
    {
        public const string Merchant = "M1001";
        public const string BossPhone = "13900000000", BossPassword = "boss123";
        public const string CashierPhone = "13800000001", CashierPassword = "cash123";

        public Backend(string seedPath = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = StandInServer.Start(port, seedPath);
        }

        public StandInServer Server { get; }

        public DraviDexHttpClient NewClient() => new DraviDexHttpClient(new ApiOptions(Server.BaseUri), null, "win-" + Guid.NewGuid().ToString("N"));

        /// <summary>A client logged in as the cashier (employee) or the owner.</summary>
        public DraviDexHttpClient LoggedIn(bool boss = false)
        {
            var client = NewClient();
            new AuthenticationService(client).LoginAsync(Merchant, boss ? BossPhone : CashierPhone, boss ? BossPassword : CashierPassword, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            return client;
        }

        /// <summary>The stand-in-only call a test makes to let a payment code pay.</summary>
        public void MarkPaid(string authCode)
        {
            using (var http = new System.Net.Http.HttpClient())
                http.PostAsync(Server.Root + "stand-in/wxpay/mark-paid/", new System.Net.Http.StringContent("{\"auth_code\":\"" + authCode + "\"}")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        public void Dispose() => Server.Dispose();
    }
}
