/*
 * Shared fixtures for the tests: temporary folders and databases, a StandInServer on a free
 * loopback port with logged-in clients, and Till. Till composes the desktop program against that
 * server and logs in through the login view model. A test creates a Till, which makes a new
 * Backend or reuses one passed in. It then works through Session and Cashier. Disposing the Till
 * tears down the session, the composition and the server in that order.
 */
using System;
using System.IO;
using DraviDex.Data;

namespace DraviDex.Tests
{
    internal static class TestSupport
    {
        public static string NewFolder()
        {
            // A GUID subfolder under the system temp path gives each call a folder that no other
            // call shares.
            string folder = Path.Combine(Path.GetTempPath(), "dravidex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A fresh database file initialized as the program does at start.</summary>
        public static string NewDatabase()
        {
            // The database gets its own new folder, so two tests never open the same file.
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
            // Binding to port 0 lets the OS pick a free port. That port is read back and the probe
            // released before the server is started on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A null seedPath is passed straight through to the server.
            Server = StandInServer.Start(port, seedPath);
        }

        public StandInServer Server { get; }

        /// <summary>
        /// Each client is given its own fresh identifier string, so two clients on one server do
        /// not share one.
        /// </summary>
        public DraviDexHttpClient NewClient() => new DraviDexHttpClient(new ApiOptions(Server.BaseUri), null, "win-" + Guid.NewGuid().ToString("N"));

        /// <summary>A client logged in as the cashier (employee) or the owner.</summary>
        public DraviDexHttpClient LoggedIn(bool boss = false)
        {
            var client = NewClient();
            // The login is waited on synchronously. If the login fails and throws, GetResult
            // rethrows that exception to the test.
            new AuthenticationService(client).LoginAsync(Merchant, boss ? BossPhone : CashierPhone, boss ? BossPassword : CashierPassword, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            return client;
        }

        /// <summary>The stand-in-only call a test makes to let a payment code pay.</summary>
        public void MarkPaid(string authCode)
        {
            // EnsureSuccessStatusCode turns any non-success reply into an exception, so a code the
            // server rejects fails the test here.
            using (var http = new System.Net.Http.HttpClient())
                http.PostAsync(Server.Root + "stand-in/wxpay/mark-paid/", new System.Net.Http.StringContent("{\"auth_code\":\"" + authCode + "\"}")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        public void Dispose() => Server.Dispose();
    }
}

namespace DraviDex.Tests
{
    using System.Threading.Tasks;
    using DraviDex.Api;
    using DraviDex.Desktop;

    /// <summary>The program as App wires it (DesktopComposition) against a stand-in server, logged in.</summary>
    internal sealed class Till : IDisposable
    {
        /// <summary>
        /// Passing an existing Backend lets two tills talk to one server, as the test-mode test
        /// does. Passing dataDirectory lets a till reuse a data folder.
        /// </summary>
        public Till(bool boss = false, Backend backend = null, string dataDirectory = null)
        {
            Backend = backend ?? new Backend();
            DataDirectory = dataDirectory ?? TestSupport.NewFolder();
            // The update manifest is looked up under the server's HTTPS root, and the last
            // argument is a fresh folder for each till.
            Composition = new DesktopComposition(Backend.Server.BaseUri, new Uri(Backend.Server.HttpsRoot + "updates/manifest.json"),
                DataDirectory, TestSupport.NewFolder());
            Composition.Initialize();
            LoginSession login = null;
            // The login view model hands over its session only through this callback. The update
            // view model gets an empty action.
            var viewModel = Composition.CreateLoginViewModel(Composition.CreateUpdateViewModel(() => { }), s => login = s);
            LogIn(viewModel, boss ? Backend.BossPhone : Backend.CashierPhone, boss ? Backend.BossPassword : Backend.CashierPassword).GetAwaiter().GetResult();
            // A null login after LogIn means the callback never ran, so the view model's error
            // text is put in the exception message.
            if (login == null) throw new InvalidOperationException("login failed: " + viewModel.ErrorText);
            // The logout callback only sets LoggedOut, which lets tests check whether the session
            // ended itself.
            Session = Composition.StartSession(login, () => LoggedOut = true);
        }

        public Backend Backend { get; }
        public string DataDirectory { get; }
        public DesktopComposition Composition { get; }
        public CashierSession Session { get; }
        public CashierViewModel Cashier => Session.ViewModel;
        public bool LoggedOut { get; private set; }

        public static async Task LogIn(LoginViewModel viewModel, string phone, string password, string merchant = Backend.Merchant)
        {
            // The merchant step is filled in only when the view model is showing it. Otherwise
            // phone and password go straight in.
            if (viewModel.IsMerchantStep)
            {
                viewModel.MerchantId = merchant;
                viewModel.ContinueToCredentials();
            }
            viewModel.Phone = phone;
            viewModel.Password = password;
            await viewModel.LoginAsync();
        }

        public void Dispose()
        {
            // Disposal runs in reverse order of creation: session, then composition, then server.
            Session.Dispose();
            Composition.Dispose();
            Backend.Dispose();
        }
    }
}
