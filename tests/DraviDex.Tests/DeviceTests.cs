/*
 * Tests of the device and display settings through their view models and the stores held by the
 * cashier session. They cover receipt printer settings and the printed receipt, a TCP scale driven
 * through a local listener, and the customer display with its window session. They also cover a
 * serial amount display over a pseudo-terminal and interface preferences that order the action
 * buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DraviDex.Desktop;
using DraviDex.Hardware.Displays;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scales;
using Xunit;

namespace DraviDex.Tests
{
    /// <summary>The device and display jobs through their view models and stores as the session holds them.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Till, which
        /// Dispose releases.
        /// </summary>
        private readonly Till _till = new Till();
        private CashierSession S => _till.Session;

        public void Dispose() => _till.Dispose();

        [Fact]
        public async Task PrinterSettingsPreviewTestPrintDrawerAndTheNextSale()
        {
            var settings = new PrinterSettingsViewModel(S.PrinterStore);
            // Mono lists installed printers through CUPS, which has none here: the spooler stand-in's default printer is picked.
            settings.SelectedPrinter = new PrinterDescriptor(new WindowsPrinterCatalog().DefaultPrinterName(), true);
            // Paper index 0 gives a 32-character dashed rule and is saved as Mm58.
            settings.PaperIndex = 0;
            settings.PrintCompanyAddress = false;
            Assert.DoesNotContain("地址", settings.PreviewText);
            Assert.Contains(new string('-', 32), settings.PreviewText);
            // Spooled runs the action and returns the bytes it sent to the spooler.
            PrintingTests.Spooled(() => { settings.TestPrint(); return -1; });
            // The drawer test must send exactly this byte sequence.
            Assert.Equal(new byte[] { 0x1B, (byte)'p', 0, 0x19, 0xFA }, PrintingTests.Spooled(() => { settings.OpenCashDrawerTest(); return -1; }));
            settings.Save();
            Assert.Equal(ReceiptPaperSize.Mm58, S.PrinterStore.Load().PaperSize);

            await _till.Cashier.SyncProductsAsync();
            _till.Cashier.AddCachedGoods(S.Goods.GetById(Backend.Merchant, "g2"));
            // The receipt of the next sale carries the 32-dash rule, so saved printer settings
            // apply to later sales.
            var receipt = Encoding.GetEncoding(936).GetString(PrintingTests.Spooled(() => { _till.Cashier.CheckoutCashAsync(5m, 1.5m).GetAwaiter().GetResult(); return -1; }));
            Assert.Contains("\n" + new string('-', 32) + "\n", receipt);

            settings.SelectedPrinter = new PrinterDescriptor("No Such Printer", false);
            // An unknown printer name is reported in the status text rather than thrown.
            settings.TestPrint();
            Assert.Contains("打开打印机失败", settings.StatusText);
        }

        [Fact]
        public async Task ScaleSettingsTestReadPreviewTareAndASettlelessScale()
        {
            // Port 0 lets the OS choose a free port, which is then handed to the scale settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var scale = new ScaleSettingsViewModel(S.ScaleStore)
            {
                TransportIndex = 1, Host = "127.0.0.1", TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port, Protocol = "dingjian"
            };
            // The accept is started before the connection test so the scale's connect is caught.
            var accept = listener.AcceptTcpClientAsync();
            var test = scale.TestConnectionAsync();
            using (var device = await accept)
            {
                // Three identical frames give a stable reading of 1.250 kg.
                var frames = Encoding.ASCII.GetBytes("W 1.250kg\r\nW 1.250kg\r\nW 1.250kg\r\n");
                await device.GetStream().WriteAsync(frames, 0, frames.Length);
                await test;
            }
            Assert.Equal("连接成功，稳定重量：1.250 kg", scale.StatusText);

            accept = listener.AcceptTcpClientAsync();
            test = scale.TestConnectionAsync();
            using (var device = await accept)
            {
                // Each of the 30 frames carries a different weight (1 + i/100), so no reading
                // settles and the status reports the weight as not yet stable.
                var frames = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 30).Select(i => "W " + (1 + i / 100m) + "kg\r\n")));
                await device.GetStream().WriteAsync(frames, 0, frames.Length);
                await test;
            }
            Assert.Contains("尚未稳定", scale.StatusText);

            accept = listener.AcceptTcpClientAsync();
            var preview = scale.StartPreviewAsync();
            using (var device = await accept)
            {
                // The preview only completes after the connection is accepted, so it is awaited
                // inside the using block.
                await preview;
                var frames = Encoding.ASCII.GetBytes("W 0.500kg\r\n");
                await device.GetStream().WriteAsync(frames, 0, frames.Length);
                // Polls for up to 50 × 50 ms until the preview shows the new weight.
                for (int i = 0; i < 50 && !scale.CurrentWeightText.Contains("0.500"); i++) await Task.Delay(50);
                Assert.Contains("0.500", scale.CurrentWeightText);
                await scale.TareAsync();
                var buffer = new byte[3];
                int read = 0;
                while (read < 3) read += await device.GetStream().ReadAsync(buffer, read, 3 - read);
                Assert.Equal("T\r\n", Encoding.ASCII.GetString(buffer));
                scale.StopPreview();
            }
            scale.Save();
            var saved = S.ScaleStore.Load();
            // Transport index 1 is saved as Tcp, along with the chosen protocol.
            Assert.Equal(ScaleTransportKind.Tcp, saved.Transport);
            Assert.Equal("dingjian", saved.Protocol);
            listener.Stop();
        }

        [Fact]
        public async Task CustomerDisplayShowsCartTotalsAndPromosAndTheSessionOpensAndCloses()
        {
            string image = Path.Combine(TestSupport.NewFolder(), "p.png");
            File.WriteAllBytes(image, new byte[] { 1 });
            S.PromoSlideLibrary.Add(image);
            var display = new CustomerDisplayViewModel(_till.Cashier, S.PromoSlideLibrary);
            // With one slide and an empty cart, the display shows promos.
            Assert.True(display.PromoVisible);
            await _till.Cashier.SyncProductsAsync();
            _till.Cashier.AddCachedGoods(S.Goods.GetById(Backend.Merchant, "g4"));
            _till.Cashier.Discount = 1m;
            Assert.True(display.CartVisible);
            // Once the cart has goods, the cart view replaces the promos, and a discount of 1 is
            // shown as a negative amount.
            Assert.False(display.PromoVisible);
            Assert.Equal("-￥1.00", display.DiscountText);
            display.Dispose();

            var windows = 0;
            FakeDisplay last = null;
            var session = new CustomerDisplaySession(() => { windows++; return last = new FakeDisplay(); });
            session.Open();
            // A second Open reuses the existing window and only activates it, so exactly one
            // window is created.
            session.Open();
            Assert.Equal(1, windows);
            Assert.Equal(1, last.Activations);
            // A user close marks the session closed, so the next Open creates a second window.
            last.CloseByUser();
            Assert.False(session.IsOpen);
            session.Open();
            Assert.Equal(2, windows);
            session.Dispose();
            // Disposing the session closes the window it holds.
            Assert.False(last.IsVisible);
        }

        /// <summary>
        /// Counts activations and raises Closed on every close, so the session can react to a user
        /// closing the window.
        /// </summary>
        private sealed class FakeDisplay : ICustomerDisplaySessionTarget
        {
            public bool IsVisible { get; private set; }
            public int Activations;
            public event EventHandler Closed;
            public bool Activate() { Activations++; return true; }
            public void Show() => IsVisible = true;
            public void Close() { IsVisible = false; Closed?.Invoke(this, EventArgs.Empty); }
            public void CloseByUser() => Close();
        }

        [Fact]
        public async Task TheCashierTotalReachesTheSerialAmountDisplay()
        {
            using (var pty = new PtyPair())
            {
                // The display port is the device end of the pseudo-terminal, and Receive reads
                // what was written to it.
                S.CustomerDisplayPreferences.Save(new CustomerDisplayPreferences
                {
                    AmountDisplayEnabled = true, AmountDisplayPortName = pty.DevicePath, AmountDisplayProtocol = AmountDisplayProtocol.FixedEightDigitCents
                });
                using (var amountDisplay = new SerialAmountDisplayService(() => S.CustomerDisplayPreferences.Load().ToAmountDisplaySettings()))
                {
                    await _till.Cashier.SyncProductsAsync();
                    _till.Cashier.AddCachedGoods(S.Goods.GetById(Backend.Merchant, "g2"));
                    amountDisplay.UpdateAmount(_till.Cashier.NetTotal);
                    // A net total of 3.50 is sent as 350 cents, zero-padded to eight digits.
                    Assert.Equal("00000350", Encoding.ASCII.GetString(pty.Receive(8)));
                }
            }
        }

        [Fact]
        public void InterfacePreferencesPersistAndOrderTheActionButtons()
        {
            var preferences = S.UiPreferencesStore.Load();
            var buttons = PosActionButtonCatalog.Build(preferences, _till.Cashier);
            var hold = buttons.Single(b => b.Key == "hold");
            // Hiding the built button writes through to the preferences, because the rebuilt
            // catalog still shows hold hidden.
            hold.IsVisible = false;
            preferences.ProductCardLevel = 7;
            preferences.ActionButtonScale = 150;
            preferences.ShowSecondaryCategories = false;
            preferences.ActionButtons.Single(b => b.Key == "clear").IsVisible = false;
            preferences.ActionButtons.Single(b => b.Key == "member").SortOrder = 1000;
            S.UiPreferencesStore.Save(preferences);

            var reloaded = S.UiPreferencesStore.Load();
            Assert.Equal(7, reloaded.ProductCardLevel);
            Assert.Equal(150, reloaded.ActionButtonScale);
            // The saved scale of 150 yields a button height of 74.
            Assert.Equal(74d, reloaded.ActionButtonHeight);
            Assert.False(reloaded.ShowSecondaryCategories);
            var rebuilt = PosActionButtonCatalog.Build(reloaded, _till.Cashier);
            Assert.False(rebuilt.Single(b => b.Key == "hold").IsVisible);
            // The clear button comes back visible even though preferences hid it, so hiding it
            // does not stick.
            Assert.True(rebuilt.Single(b => b.Key == "clear").IsVisible);
            // A sort order of 1000 places member last.
            Assert.Equal("member", rebuilt.Last().Key);
        }
    }
}
