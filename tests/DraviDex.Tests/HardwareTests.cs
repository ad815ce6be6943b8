/*
 * Tests the hardware layer: ESC/POS receipt printing, the printer and scale preference stores,
 * scale protocol parsing and stability tracking, barcode classification, TCP and serial scale
 * clients, and the customer amount display. Every printing test goes through Spooled, which
 * snapshots the spool folder named by DRAVIDEX_SPOOL_DIR, runs one print and returns the single
 * new job file. That lets the tests assert on the exact ESC/POS bytes. Serial devices are played
 * through PtyPair, and the TCP scale through a loopback listener on a free port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Hardware.Displays;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scales;
using DraviDex.Hardware.Scanning;
using Xunit;

namespace DraviDex.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// Printer name the print tests expect the spooler to know; SellingTests reuses it for its
        /// checkout receipt.
        /// </summary>
        internal const string Printer = "DraviDex Receipt";
        /// <summary>
        /// GBK code page 936, used to turn spooled jobs back into text for Contains checks.
        /// </summary>
        private static readonly Encoding Gbk = Encoding.GetEncoding(936);

        /// <summary>Runs a print through the spooler stand-in and returns the bytes of the job it received.</summary>
        internal static byte[] Spooled(Func<RawPrinterResult> print) => Spooled(() => { var result = print(); Assert.True(result.Success, result.Error); return result.BytesWritten; });

        /// <summary>Runs an action that prints once and returns the bytes the spooler received (checked against the written count when known).</summary>
        internal static byte[] Spooled(Func<int> print)
        {
            // The environment variable must name an existing folder, or GetFiles throws before
            // anything prints.
            string dir = Environment.GetEnvironmentVariable("DRAVIDEX_SPOOL_DIR");
            // The list is taken before printing so that Except later yields only the job this
            // print created.
            var before = Directory.GetFiles(dir).ToList();
            int written = print();
            // Assert.Single fails if the print created no job or more than one, so each call must
            // print exactly once.
            string job = Assert.Single(Directory.GetFiles(dir).Except(before));
            byte[] bytes = File.ReadAllBytes(job);
            // A negative count means the caller cannot know the size, and the length check is
            // skipped; the checkout test passes -1 for this reason.
            if (written >= 0) Assert.Equal(written, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// The item line has quantity 2 at 5.00 for 10.00, and box details of 12 per box at 60.00.
        /// The totals give change of 20 − 9 = 11, which the text test looks for as "11.00".
        /// </summary>
        private static ReceiptPrintData Sale(string item = "矿泉水") => new ReceiptPrintData
        {
            CompanyName = "示例超市", CompanyPhone = "0991-1234567", CompanyAddress = "新华路 1 号",
            OrderNumber = "SO-0001", DateTimeText = "2026-12-15 10:00", CustomerName = "张三", PaymentMethod = "现金",
            Subtotal = 10m, Discount = 1m, Total = 9m, CashReceived = 20m, CashChange = 11m,
            Items = { new ReceiptPrintLine(item, "2", 5m, 10m, ReceiptPrintLine.BuildBoxDetails(60m, 12, "瓶")) }
        };

        [Fact]
        public void SaleReceiptPrintsTextThroughTheSpoolerHonouringToggles()
        {
            // Address and customer printing are turned off here, so the test can check that those
            // fields are left out.
            var prefs = new PrinterPreferences { ReceiptPrinterName = Printer, PaperSize = ReceiptPaperSize.Mm58, PrintCompanyAddress = false, PrintCustomer = false };
            byte[] bytes = Spooled(() => new EscPosPrintService().Print(prefs, Sale()));
            string text = Gbk.GetString(bytes);
            // ESC @ resets the printer at the start of the job, and GS V 0x42 0x00 cuts the paper
            // at the end.
            Assert.Equal(new byte[] { 0x1B, (byte)'@' }, bytes.Take(2));
            Assert.Equal(new byte[] { 0x1D, (byte)'V', 0x42, 0x00 }, bytes.Skip(bytes.Length - 4));
            Assert.Contains("示例超市", text);
            Assert.Contains("矿泉水", text);
            Assert.Contains("实收", text);
            Assert.Contains("找零", text);
            Assert.Contains("11.00", text);
            Assert.DoesNotContain("新华路", text);
            Assert.DoesNotContain("张三", text);
            // The 58 mm paper gives a separator rule of 32 dashes on its own line; the 80 mm run
            // below gives 48.
            Assert.Contains("\n" + new string('-', 32) + "\n", text);
            // The item line is the one with "×". TrimStart strips leading ESC, 'E' and NUL
            // characters, which removes the bold command bytes, and the rest must fill exactly 32
            // GBK bytes, the width of 58 mm paper.
            Assert.Equal(32, Gbk.GetByteCount(text.Split('\n').Single(line => line.Contains("×")).TrimStart('\x1B', 'E', '\0')));
            prefs.PaperSize = ReceiptPaperSize.Mm80;
            string text80 = Gbk.GetString(Spooled(() => new EscPosPrintService().Print(prefs, Sale())));
            Assert.Contains("\n" + new string('-', 48) + "\n", text80);
        }

        [Fact]
        public void TextGbkCannotEncodeFallsBackToRaster()
        {
            var prefs = new PrinterPreferences { ReceiptPrinterName = Printer, PaperSize = ReceiptPaperSize.Mm80, OpenCashDrawer = true };
            // The item name is in a script GBK cannot encode, so the whole receipt is expected to
            // come out as a raster image instead of text.
            byte[] bytes = Spooled(() => new EscPosPrintService().Print(prefs, Sale("سۇ")));
            AssertRaster(bytes, 72, drawer: true);
        }

        /// <summary>
        /// Checks that a job is one ESC/POS GS v 0 raster image, optionally preceded by a drawer
        /// kick and always followed by a cut. rowBytes is the image width in bytes: 72 on 80 mm
        /// paper and 48 on 58 mm, so 576 and 384 dots.
        /// </summary>
        internal static void AssertRaster(byte[] bytes, int rowBytes, bool drawer)
        {
            // The drawer kick is five bytes, so the raster header starts at offset 5 when it is
            // present.
            int start = drawer ? 5 : 0;
            if (drawer) Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250 }, bytes.Take(5));
            Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0, (byte)rowBytes, 0 }, bytes.Skip(start).Take(6));
            // Height is little-endian in the two bytes after the header's width fields.
            int height = bytes[start + 6] | bytes[start + 7] << 8;
            Assert.True(height >= 120);
            // The job length must be exactly the header, the image and the 4 cut bytes, so nothing
            // else may be written. With the drawer, an 80 mm width and a height of 120, that is 5
            // + 8 + 72 × 120 + 4 = 8657 bytes.
            Assert.Equal(start + 8 + rowBytes * height + 4, bytes.Length);
            Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0 }, bytes.Skip(bytes.Length - 4));
        }

        [Fact]
        public void ReturnAndShiftReceiptsReachThePrinter()
        {
            var prefs = new PrinterPreferences { ReceiptPrinterName = Printer, PaperSize = ReceiptPaperSize.Mm58 };
            var ret = new ReturnReceiptPrintData { CompanyName = "示例超市", ReturnNumber = "R1", OrderNumber = "SO-1", RefundTotal = 5, RefundCash = 5,
                Items = { new ReturnReceiptPrintLine { Name = "矿泉水", QuantityText = "1", Unit = "瓶", UnitPrice = 5, RefundAmount = 5 } } };
            // The return receipt is expected as a raster job at 58 mm width with no drawer kick,
            // while the shift receipt below is read back as GBK text.
            AssertRaster(Spooled(() => new EscPosReturnReceiptPrintService().Print(prefs, ret)), 48, drawer: false);

            var shift = new ShiftReceiptPrintData { CompanyName = "示例超市", EmployeeName = "Ann", ServerShiftId = "s1", StartedAt = DateTime.Today, ClosedAt = DateTime.Now,
                ServerOrderCount = 3, ServerTotalAmount = 30, CashTotal = 20, WeChatTotal = 10, ExpectedCash = 20, CountedCash = 19, CashVarianceText = "-1.00", VarianceReason = "找零误差" };
            string text = Gbk.GetString(Spooled(() => new EscPosShiftPrintService().Print(prefs, shift)));
            Assert.Contains("找零误差", text);
            Assert.Contains("30.00", text);
        }

        [Fact]
        public void DrawerKickUnknownPrinterAndDefaultPrinter()
        {
            var prefs = new PrinterPreferences { ReceiptPrinterName = Printer };
            // Opening the drawer on its own spools only the five-byte ESC p pulse.
            Assert.Equal(new byte[] { 0x1B, (byte)'p', 0x00, 0x19, 0xFA }, Spooled(() => new EscPosPrintService().OpenCashDrawer(prefs)));
            var unknown = new EscPosPrintService().Print(new PrinterPreferences { ReceiptPrinterName = "No Such Printer" }, Sale());
            Assert.False(unknown.Success);
            Assert.StartsWith("打开打印机失败", unknown.Error);
            Assert.False(new WindowsRawPrinter().Exists("No Such Printer"));
            Assert.True(new WindowsRawPrinter().Exists(Printer));
            Assert.Equal(Printer, new WindowsPrinterCatalog().DefaultPrinterName());
            // An empty printer name fails, even though the catalog reports a default printer.
            Assert.False(new EscPosPrintService().Print(new PrinterPreferences(), Sale()).Success);
        }

        [Fact]
        public void PreferenceStoresRoundTripAndFallBackOnACorruptFile()
        {
            string folder = TestSupport.NewFolder();
            var printers = new PrinterPreferencesStore(Path.Combine(folder, "printer.xml"));
            // A missing file loads defaults, and the default paper is 80 mm.
            Assert.Equal(ReceiptPaperSize.Mm80, printers.Load().PaperSize);
            printers.Save(new PrinterPreferences { ReceiptPrinterName = Printer, PaperSize = ReceiptPaperSize.Mm58, PrintItems = false });
            // Saving a second time replaces the first save; the load below sees the drawer flag
            // from the later call.
            printers.Save(new PrinterPreferences { ReceiptPrinterName = Printer, PaperSize = ReceiptPaperSize.Mm58, PrintItems = false, OpenCashDrawer = true });
            var loaded = printers.Load();
            Assert.Equal(ReceiptPaperSize.Mm58, loaded.PaperSize);
            Assert.False(loaded.PrintItems);
            Assert.True(loaded.OpenCashDrawer);
            File.WriteAllText(Path.Combine(folder, "printer.xml"), "<not xml");
            // A file that is not XML loads as defaults rather than throwing, so the printer name
            // comes back empty.
            Assert.Equal(string.Empty, printers.Load().ReceiptPrinterName);

            var scales = new ScalePreferencesStore(Path.Combine(folder, "scale.xml"));
            scales.Save(new ScalePreferences { Transport = ScaleTransportKind.Tcp, Host = "127.0.0.1", TcpPort = 4100, Protocol = "toledo" });
            Assert.Equal("toledo", scales.Load().Protocol);
            Assert.True(scales.Load().IsConfigured);
            File.WriteAllText(Path.Combine(folder, "scale.xml"), "garbage");
            // A corrupt scale file also falls back to defaults, where the protocol is "auto".
            Assert.Equal("auto", scales.Load().Protocol);
        }
    }

    public class ScaleTests
    {
        /// <summary>
        /// Each row gives a raw frame, the protocol name, the weight in kg and the expected
        /// stability flag; null means the frame carries no stability flag. Grams are converted, so
        /// "1250g" reads as 1.25 kg, and "auto" must recognise both a bare number and "NET 2.5 kg".
        /// </summary>
        [Theory]
        [InlineData("ST,GS,+001.250,kg", "dahua", 1.25, true)]
        [InlineData("W000080 /0", "tm", 0.08, null)]
        [InlineData("1.25kg", "dingjian", 1.25, null)]
        [InlineData("1250g", "cas", 1.25, null)]
        [InlineData("US,NT,+0.500kg", "top", 0.5, false)]
        [InlineData("+0012.345kg", "toledo", 12.345, null)]
        [InlineData("123.45", "toledo", 123.45, null)]
        [InlineData("=0.752", "yaohua", 0.752, null)]
        [InlineData("\u000212.5\u0003", "cashreg", 12.5, null)]
        [InlineData("123.45", "auto", 123.45, null)]
        [InlineData("NET 2.5 kg", "auto", 2.5, null)]
        public void ParserReadsEachProtocol(string line, string protocol, double kg, bool? stable)
        {
            var reading = ScaleProtocolParser.Parse(line, protocol);
            Assert.NotNull(reading);
            // The double from InlineData is cast to decimal, so the parsed value must match
            // exactly, e.g. 12.345 for the toledo frame.
            Assert.Equal((decimal)kg, reading.WeightKg);
            Assert.Equal(stable, reading.IsStable);
        }

        [Fact]
        public void ParserRejectsNoiseAndTrackerNeedsRepeatedSamples()
        {
            Assert.Null(ScaleProtocolParser.Parse("", "auto"));
            // Unparseable frames give null rather than throwing; "123456" without the STX/ETX
            // framing is rejected by cashreg.
            Assert.Null(ScaleProtocolParser.Parse("ERR", "toledo"));
            Assert.Null(ScaleProtocolParser.Parse("123456", "cashreg"));
            var tracker = new StableScaleTracker(3);
            // The tracker needs 3 matching samples and the first two readings are not yet stable.
            Assert.False(tracker.Update(new ScaleReading(1.000m, "kg", null)).IsStable);
            Assert.False(tracker.Update(new ScaleReading(1.001m, "kg", null)).IsStable);
            // The third reading, 1.002, restarts the run at one sample instead of completing it.
            Assert.Equal(1, tracker.Update(new ScaleReading(1.002m, "kg", null)).SampleCount);
            // A reading the device itself flags as stable is reported stable at once.
            Assert.True(tracker.Update(new ScaleReading(0.5m, "kg", true)).IsStable);
            // 500 g counts as the same weight as the previous 0.5 kg, so the run grows to two
            // samples.
            Assert.Equal(2, tracker.Update(new ScaleReading(500m, "g", null)).SampleCount);
        }

        [Fact]
        public void BarcodeClassifierSortsScaleLabels()
        {
            // Surrounding spaces are trimmed before classifying.
            Assert.Equal(ScanKind.ScaleWeight, BarcodeClassifier.Classify(" 4900012001253 ").Kind);
            Assert.Equal(ScanKind.Regular, BarcodeClassifier.Classify("6901234567892").Kind);
            // The same shape of label with a letter in it is treated as a regular code, not as a
            // scale label.
            Assert.Equal(ScanKind.Regular, BarcodeClassifier.Classify("49000120012A3").Kind);
            Assert.Equal(ScanKind.Invalid, BarcodeClassifier.Classify("  ").Kind);
        }

        [Fact]
        public async Task TcpScaleReadsStableWeightTaresZeroesAndRecoversFromTimeout()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var options = new ScaleConnectionOptions { Transport = ScaleTransportKind.Tcp, Host = "127.0.0.1", TcpPort = port, ReadTimeoutMilliseconds = 300, Protocol = "auto" };
            using (var client = new ScaleClient(ScaleTransportFactory.Create(options), options.Protocol))
            {
                // Accept is started before connecting, so the listener is waiting when the client
                // dials the loopback port.
                var accept = listener.AcceptTcpClientAsync();
                await client.ConnectAsync();
                using (var scale = await accept)
                {
                    var stream = scale.GetStream();
                    // Nothing has been sent yet, so a single read must give up after the 300 ms
                    // read timeout.
                    await Assert.ThrowsAsync<TimeoutException>(() => client.ReadSampleAsync(CancellationToken.None));
                    byte[] frames = Encoding.ASCII.GetBytes("1.250kg\r\n1.250kg\r\n1.250kg\r\n");
                    await stream.WriteAsync(frames, 0, frames.Length);
                    // Three identical frames satisfy a stability requirement of up to 5 reads at
                    // 1.250 kg.
                    var stable = await client.ReadStableAsync(5);
                    Assert.Equal(1.25m, stable.WeightKg);
                    await client.TareAsync();
                    await client.ZeroAsync();
                    var buffer = new byte[6];
                    int read = 0;
                    while (read < 6) read += await stream.ReadAsync(buffer, read, 6 - read);
                    // Tare and zero are sent as "T" and "Z" lines, in the order the calls were
                    // made.
                    Assert.Equal("T\r\nZ\r\n", Encoding.ASCII.GetString(buffer));
                    frames = Encoding.ASCII.GetBytes("1.1kg\r\n1.2kg\r\n1.3kg\r\n");
                    await stream.WriteAsync(frames, 0, frames.Length);
                    // Three different weights never settle, so the stable read times out instead
                    // of returning one of them.
                    await Assert.ThrowsAsync<TimeoutException>(() => client.ReadStableAsync(3));
                }
            }
            listener.Stop();
        }

        [Fact]
        public async Task SerialScaleReadsFromAPty()
        {
            using (var pty = new PtyPair())
            {
                var options = new ScaleConnectionOptions { Transport = ScaleTransportKind.Serial, PortName = pty.DevicePath, ReadTimeoutMilliseconds = 2000, Protocol = "dahua" };
                using (var client = new ScaleClient(ScaleTransportFactory.Create(options), options.Protocol))
                {
                    await client.ConnectAsync();
                    pty.Send("ST,GS,+000.750,kg\r\n");
                    // The single dahua frame carries the stable flag, so one frame is enough even
                    // though two reads are allowed.
                    Assert.Equal(0.75m, (await client.ReadStableAsync(2)).WeightKg);
                    await client.TareAsync();
                    Assert.Equal("T\r\n", Encoding.ASCII.GetString(pty.Receive(3)));
                }
            }
        }
    }

    public class AmountDisplayTests
    {
        [Fact]
        public void PayloadFollowsTheProtocol()
        {
            // With default settings, the payload is the amount with two decimals and nothing
            // around it.
            Assert.Equal("12.50", Encoding.ASCII.GetString(AmountDisplayPayloadBuilder.Build(new AmountDisplaySettings(), 12.5m)));
            // The escaped \r\n in the template becomes a real CR LF in the payload, and {amount}
            // is replaced by the amount.
            Assert.Equal("Total 12.50\r\n", Encoding.ASCII.GetString(AmountDisplayPayloadBuilder.Build(
                new AmountDisplaySettings { Protocol = AmountDisplayProtocol.Template, Template = "Total {amount}\\r\\n" }, 12.5m)));
            // The EscPos protocol prefixes ESC @ and ends with CR LF. A negative amount is shown
            // as 0.00.
            Assert.Equal(new byte[] { 0x1B, 0x40, (byte)'0', (byte)'.', (byte)'0', (byte)'0', 0x0D, 0x0A },
                AmountDisplayPayloadBuilder.Build(new AmountDisplaySettings { Protocol = AmountDisplayProtocol.EscPos }, -3m));
            // Eight-digit cents rounds 12.345 up to 1235 cents and zero-pads it to eight
            // characters.
            Assert.Equal("00001235", Encoding.ASCII.GetString(AmountDisplayPayloadBuilder.Build(
                new AmountDisplaySettings { Protocol = AmountDisplayProtocol.FixedEightDigitCents }, 12.345m)));
        }

        [Fact]
        public void ServiceSendsTheAmountToTheSerialDisplay()
        {
            using (var pty = new PtyPair())
            {
                var settings = new AmountDisplaySettings { Enabled = true, PortName = pty.DevicePath, Protocol = AmountDisplayProtocol.FixedEightDigitCents };
                using (var service = new SerialAmountDisplayService(() => settings))
                {
                    // The status text is passed as the failure message, so a failed test shows why
                    // the send failed.
                    Assert.True(service.SendTest(8.8m), service.StatusText);
                    Assert.Equal("00000880", Encoding.ASCII.GetString(pty.Receive(8)));
                    service.UpdateAmount(1m);
                    service.UpdateAmount(23.4m);
                    // The next eight bytes the peer reads are the 23.40 amount, so the 1.00 update
                    // sent just before it is never seen on the port.
                    Assert.Equal("00002340", Encoding.ASCII.GetString(pty.Receive(8)));
                }
                // A path that cannot be a device makes the next service fail to open the port.
                settings.PortName = "/dev/null/none";
                using (var service = new SerialAmountDisplayService(() => settings))
                {
                    Assert.False(service.SendTest(1m));
                    Assert.False(service.LastSendSucceeded);
                }
            }
        }
    }
}
