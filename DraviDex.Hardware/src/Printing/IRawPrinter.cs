/*
 * Provides the supporting types for receipt printing on Windows: printer preferences and their XML
 * persistence, the data shapes handed to receipt builders, a plain-text sales receipt preview,
 * enumeration of installed printers, and a RAW spooler writer. Preferences are loaded from a file
 * and applied to ReceiptPrintData as Show flags; their printer name and paper size choose the
 * target printer and line width. WindowsRawPrinter sends a finished byte payload through the
 * winspool sequence of open, start document, start page, write, end page, end document and close.
 * It reports the outcome as a RawPrinterResult instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace DraviDex.Hardware.Printing
{
    /// <summary>
    /// Immutable name and default flag for one installed printer; a null name throws.
    /// </summary>
    public sealed class PrinterDescriptor
    {
        public PrinterDescriptor(string name, bool isDefault)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            IsDefault = isDefault;
        }

        public string Name { get; }

        public bool IsDefault { get; }
    }

    /// <summary>
    /// All properties are public and settable, with initializers supplying the defaults, which is
    /// the shape XmlSerializer needs. The defaults are no printer, 80 mm paper, no cash drawer
    /// opening, and every content section enabled.
    /// </summary>
    public sealed class PrinterPreferences
    {
        /// <summary>
        /// Empty means unconfigured; EscPosShiftPrintService refuses to print while this is blank.
        /// </summary>
        public string ReceiptPrinterName { get; set; } = string.Empty;

        /// <summary>
        /// Only Mm58 selects 32 columns in the builder and the preview; any other value gets 48.
        /// </summary>
        public ReceiptPaperSize PaperSize { get; set; } = ReceiptPaperSize.Mm80;

        public bool PrintAfterCashCheckout { get; set; } = true;

        public bool OpenCashDrawer { get; set; }

        public bool PrintReturnReceipt { get; set; } = true;

        public bool PrintCompanyName { get; set; } = true;

        public bool PrintCompanyPhone { get; set; } = true;

        public bool PrintCompanyAddress { get; set; } = true;

        public bool PrintOrderNumber { get; set; } = true;

        public bool PrintDateTime { get; set; } = true;

        public bool PrintCustomer { get; set; } = true;

        public bool PrintItems { get; set; } = true;

        public bool PrintTotals { get; set; } = true;

        public bool PrintPaymentMethod { get; set; } = true;
    }

    public sealed class PrinterPreferencesStore
    {
        private readonly string _path;

        /// <summary>
        /// The path is made absolute once, so a later change of working directory does not move the
        /// file.
        /// </summary>
        public PrinterPreferencesStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Preferences path is required.", nameof(path));
            }

            _path = Path.GetFullPath(path);
        }

        /// <summary>
        /// Never throws for file problems. A missing file, unreadable or malformed XML, or a null
        /// deserialization result all yield fresh defaults. Elements absent from the file keep
        /// their property initializer values.
        /// </summary>
        public PrinterPreferences Load()
        {
            if (!File.Exists(_path))
            {
                return new PrinterPreferences();
            }

            try
            {
                var serializer = new XmlSerializer(typeof(PrinterPreferences));
                using (var stream = File.OpenRead(_path))
                {
                    return serializer.Deserialize(stream) as PrinterPreferences ?? new PrinterPreferences();
                }
            }
            catch
            {
                return new PrinterPreferences();
            }
        }

        /// <summary>
        /// Serializes to a sibling .tmp file and flushes it to disk. It then swaps the file in with
        /// File.Replace, or File.Move on the first save, so an interrupted write leaves the
        /// previous file intact. The parent directory is created if needed. Serialization and IO
        /// exceptions propagate to the caller.
        /// </summary>
        public void Save(PrinterPreferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporary = _path + ".tmp";
            var serializer = new XmlSerializer(typeof(PrinterPreferences));
            // FileMode.Create overwrites any .tmp file left behind by an earlier interrupted save.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, preferences);
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(_path))
            {
                File.Replace(temporary, _path, null);
            }
            else
            {
                File.Move(temporary, _path);
            }
        }
    }

    /// <summary>
    /// One line of text with bold and centering flags; null text is stored as empty.
    /// </summary>
    internal sealed class RasterTextLine
    {
        public RasterTextLine(string text, bool bold, bool centered)
        {
            Text = text ?? string.Empty;
            Bold = bold;
            Centered = centered;
        }

        public string Text { get; private set; }

        public bool Bold { get; private set; }

        public bool Centered { get; private set; }
    }

    /// <summary>
    /// Outcome of a print attempt. Error is never null, because a null message is stored as empty.
    /// WindowsRawPrinter fills Win32Error only from a failed spooler call.
    /// </summary>
    public sealed class RawPrinterResult
    {
        public RawPrinterResult(bool success, int bytesWritten, int win32Error, string error)
        {
            Success = success;
            BytesWritten = bytesWritten;
            Win32Error = win32Error;
            Error = error ?? string.Empty;
        }

        public bool Success { get; }

        public int BytesWritten { get; }

        public int Win32Error { get; }

        public string Error { get; }
    }

    public static class ReceiptContentPolicy
    {
        /// <summary>
        /// Overwrites each Show flag on the receipt with the matching Print preference, whatever
        /// the receipt held before. Both arguments must be non-null. Printer name, paper size and
        /// cash drawer settings are not involved.
        /// </summary>
        public static void Apply(ReceiptPrintData receipt, PrinterPreferences preferences)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            receipt.ShowCompanyName = preferences.PrintCompanyName;
            receipt.ShowCompanyPhone = preferences.PrintCompanyPhone;
            receipt.ShowCompanyAddress = preferences.PrintCompanyAddress;
            receipt.ShowOrderNumber = preferences.PrintOrderNumber;
            receipt.ShowDateTime = preferences.PrintDateTime;
            receipt.ShowCustomer = preferences.PrintCustomer;
            receipt.ShowItems = preferences.PrintItems;
            receipt.ShowTotals = preferences.PrintTotals;
            receipt.ShowPaymentMethod = preferences.PrintPaymentMethod;
        }

        /// <summary>
        /// Builds a plain-text approximation of a sales receipt. A null receipt returns empty, but
        /// null preferences throws from Apply. As a side effect, the caller's receipt keeps the
        /// Show flags set from the preferences. Sections follow a fixed order: header, order number
        /// and time, items, totals, customer, payment, then the closing lines.
        /// </summary>
        public static string BuildPreview(ReceiptPrintData receipt, PrinterPreferences preferences)
        {
            if (receipt == null)
            {
                return string.Empty;
            }

            Apply(receipt, preferences);
            var text = new StringBuilder();
            // Uses the same width rule as the ESC/POS builder: 32 columns for Mm58, otherwise 48.
            var width = preferences.PaperSize == ReceiptPaperSize.Mm58 ? 32 : 48;
            AppendCenter(text, receipt.ShowCompanyName ? receipt.CompanyName : string.Empty, width);
            AppendCenter(
                text,
                receipt.ShowCompanyPhone && !string.IsNullOrWhiteSpace(receipt.CompanyPhone)
                    ? "电话: " + receipt.CompanyPhone
                    : string.Empty,
                width);
            AppendCenter(
                text,
                receipt.ShowCompanyAddress ? receipt.CompanyAddress : string.Empty,
                width);
            AppendCenter(text, "销售小票", width);
            text.AppendLine(new string('-', width));
            if (receipt.ShowOrderNumber)
            {
                text.AppendLine("单号: " + receipt.OrderNumber);
            }

            if (receipt.ShowDateTime)
            {
                text.AppendLine("时间: " + receipt.DateTimeText);
            }

            text.AppendLine(new string('-', width));
            if (receipt.ShowItems)
            {
                // A null Items list and null entries are skipped rather than failing. Each item
                // prints its name, optional indented details, then quantity and unit price; the
                // line subtotal is not shown.
                foreach (var item in receipt.Items ?? new System.Collections.Generic.List<ReceiptPrintLine>())
                {
                    if (item == null)
                    {
                        continue;
                    }

                    text.AppendLine(item.Name);
                    if (!string.IsNullOrWhiteSpace(item.Details))
                    {
                        text.AppendLine("  " + item.Details);
                    }

                    text.AppendLine("  ×" + item.QuantityText + "  ￥" + item.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture));
                }
            }

            if (receipt.ShowTotals)
            {
                text.AppendLine(new string('-', width));
                text.AppendLine("小计: " + Money(receipt.Subtotal));
                // The discount line appears only for a positive discount.
                if (receipt.Discount > 0m)
                {
                    text.AppendLine("折扣: -" + Money(receipt.Discount));
                }

                // A positive RoundOff is shown as a deduction and a negative one as an addition,
                // always as the absolute value. For example, 0.30 prints -￥0.30 and -0.20 prints
                // +￥0.20.
                if (receipt.RoundOff != 0m)
                {
                    text.AppendLine("抹零: " + (receipt.RoundOff > 0m ? "-" : "+") + Money(Math.Abs(receipt.RoundOff)));
                }

                text.AppendLine("合计: " + Money(receipt.Total));
            }

            if (receipt.ShowCustomer && !string.IsNullOrWhiteSpace(receipt.CustomerName))
            {
                text.AppendLine("客户: " + receipt.CustomerName);
            }

            if (receipt.ShowCustomer && !string.IsNullOrWhiteSpace(receipt.CustomerPhone))
            {
                text.AppendLine("电话: " + receipt.CustomerPhone);
            }

            if (receipt.ShowPaymentMethod && !string.IsNullOrWhiteSpace(receipt.PaymentMethod))
            {
                text.AppendLine("支付: " + receipt.PaymentMethod);
            }

            text.AppendLine();
            AppendCenter(text, "谢谢惠顾！", width);
            text.AppendLine("本单由 CYSATIX 进销存 提供技术支持");
            return text.ToString();
        }

        /// <summary>
        /// Left-pads by half the shortfall between width and the trimmed value's char count, then
        /// ends the line; blank values add nothing. Because counting is by char, a 10-character
        /// name at width 48 gets (48 - 10) / 2 = 19 spaces.
        /// </summary>
        private static void AppendCenter(StringBuilder text, string value, int width)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var line = value.Trim();
            var padding = Math.Max(0, (width - line.Length) / 2);
            text.Append(new string(' ', padding));
            text.AppendLine(line);
        }

        private static string Money(decimal value)
        {
            return "￥" + value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Mutable sales receipt data. String fields have no initializer and may be null. Show flags
    /// default to true until ReceiptContentPolicy.Apply copies preference values onto them.
    /// </summary>
    public sealed class ReceiptPrintData
    {
        public string CompanyName { get; set; }

        public string CompanyPhone { get; set; }

        public string CompanyAddress { get; set; }

        public string OrderNumber { get; set; }

        public string DateTimeText { get; set; }

        public string CustomerName { get; set; }

        public string CustomerPhone { get; set; }

        public string PaymentMethod { get; set; }

        public decimal Subtotal { get; set; }

        public decimal Discount { get; set; }

        public decimal RoundOff { get; set; }

        public decimal Total { get; set; }

        public decimal CashReceived { get; set; }

        public decimal CashChange { get; set; }

        public bool ShowCompanyName { get; set; } = true;

        public bool ShowCompanyPhone { get; set; } = true;

        public bool ShowCompanyAddress { get; set; } = true;

        public bool ShowOrderNumber { get; set; } = true;

        public bool ShowDateTime { get; set; } = true;

        public bool ShowCustomer { get; set; } = true;

        public bool ShowItems { get; set; } = true;

        public bool ShowTotals { get; set; } = true;

        public bool ShowPaymentMethod { get; set; } = true;

        public System.Collections.Generic.IList<ReceiptPrintLine> Items { get; set; } = new System.Collections.Generic.List<ReceiptPrintLine>();
    }

    /// <summary>
    /// Immutable item line; null strings become empty, and details default to empty.
    /// </summary>
    public sealed class ReceiptPrintLine
    {
        public ReceiptPrintLine(string name, string quantityText, decimal unitPrice, decimal subtotal, string details = "")
        {
            Name = name ?? string.Empty;
            QuantityText = quantityText ?? string.Empty;
            UnitPrice = unitPrice;
            Subtotal = subtotal;
            Details = details ?? string.Empty;
        }

        public string Name { get; }

        public string QuantityText { get; }

        public decimal UnitPrice { get; }

        public decimal Subtotal { get; }

        public string Details { get; }

        /// <summary>
        /// Returns a pack-size note with a per-piece price. It returns empty when the box price is
        /// not positive or the box holds one piece or fewer. A blank base unit, or one equal to 箱
        /// itself, becomes 件. Example: boxPrice 25, boxQty 3, unit 瓶 gives 8.333…, rounded away
        /// from zero to 8.33, producing 箱规: 3瓶/箱  单件价: ￥8.33/瓶.
        /// </summary>
        public static string BuildBoxDetails(decimal boxPrice, int boxQty, string baseUnit)
        {
            if (boxPrice <= 0m || boxQty <= 1)
            {
                return string.Empty;
            }

            var unit = string.IsNullOrWhiteSpace(baseUnit) || string.Equals(baseUnit.Trim(), "箱", StringComparison.Ordinal)
                ? "件"
                : baseUnit.Trim();
            var unitPrice = decimal.Round(boxPrice / boxQty, 2, MidpointRounding.AwayFromZero);
            return "箱规: " + boxQty + unit + "/箱  单件价: ￥" + unitPrice.ToString("0.00", CultureInfo.InvariantCulture) + "/" + unit;
        }
    }

    /// <summary>
    /// Every string defaults to empty and Items to an empty list, so a fresh instance has no null
    /// members.
    /// </summary>
    public sealed class ReturnReceiptPrintData
    {
        public string CompanyName { get; set; } = string.Empty;

        public string CompanyPhone { get; set; } = string.Empty;

        public string CompanyAddress { get; set; } = string.Empty;

        public string ReturnNumber { get; set; } = string.Empty;

        public string OrderNumber { get; set; } = string.Empty;

        public string DateTimeText { get; set; } = string.Empty;

        public string CustomerName { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;

        public string RefundStatus { get; set; } = string.Empty;

        public string SignatureReference { get; set; } = string.Empty;

        public decimal RefundTotal { get; set; }

        public decimal RefundCash { get; set; }

        public decimal RefundOnline { get; set; }

        public decimal RefundBalance { get; set; }

        public IList<ReturnReceiptPrintLine> Items { get; set; } = new List<ReturnReceiptPrintLine>();
    }

    /// <summary>
    /// Every string defaults to empty; amounts default to zero.
    /// </summary>
    public sealed class ReturnReceiptPrintLine
    {
        public string Name { get; set; } = string.Empty;

        public string QuantityText { get; set; } = string.Empty;

        public string Unit { get; set; } = string.Empty;

        public decimal UnitPrice { get; set; }

        public decimal RefundAmount { get; set; }
    }

    /// <summary>
    /// Input to both shift receipt builders. String fields start empty, but callers can still
    /// assign null, which the ESC/POS builder tolerates. CashVarianceText is printed as given; it
    /// is not computed from ExpectedCash and CountedCash.
    /// </summary>
    public sealed class ShiftReceiptPrintData
    {
        public string CompanyName { get; set; } = string.Empty;

        public string CompanyPhone { get; set; } = string.Empty;

        public string CompanyAddress { get; set; } = string.Empty;

        public string EmployeeName { get; set; } = string.Empty;

        public string ServerShiftId { get; set; } = string.Empty;

        public DateTime StartedAt { get; set; }

        public DateTime ClosedAt { get; set; }

        public int SalesCount { get; set; }

        public int ServerOrderCount { get; set; }

        public decimal ServerTotalAmount { get; set; }

        public decimal CashTotal { get; set; }

        public decimal WeChatTotal { get; set; }

        public decimal CreditTotal { get; set; }

        public decimal DiscountTotal { get; set; }

        public decimal ExpectedCash { get; set; }

        public decimal CountedCash { get; set; }

        public string CashVarianceText { get; set; } = string.Empty;

        public string VarianceReason { get; set; } = string.Empty;
    }

    public sealed class WindowsPrinterCatalog
    {
        /// <summary>
        /// Trims names and drops blanks. It then removes case-insensitive duplicates, keeping the
        /// first, and sorts the default printer first, then the rest by name in current-culture,
        /// case-insensitive order. The default flag comes from a case-insensitive match against
        /// DefaultPrinterName.
        /// </summary>
        public IReadOnlyList<PrinterDescriptor> List()
        {
            var defaultName = DefaultPrinterName();
            var descriptors = new List<PrinterDescriptor>();
            foreach (string item in PrinterSettings.InstalledPrinters)
            {
                var name = item == null ? string.Empty : item.Trim();
                if (name.Length > 0)
                {
                    descriptors.Add(new PrinterDescriptor(
                        name,
                        string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase)));
                }
            }

            return descriptors
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderByDescending(item => item.IsDefault)
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Uses the two-call pattern. The first call, with no buffer, only reports the needed
        /// length in characters including the terminator; a buffer of that size is then filled. A
        /// size of 0 or 1 means there is no usable default name. Any failure returns empty rather
        /// than throwing.
        /// </summary>
        public string DefaultPrinterName()
        {
            var size = 0;
            GetDefaultPrinter(null, ref size);
            if (size <= 1)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(size);
            return GetDefaultPrinter(builder, ref size) ? builder.ToString() : string.Empty;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder printerName, ref int bufferLength);
    }

    public sealed class WindowsRawPrinter : IRawPrinter
    {
        /// <summary>
        /// Managed mirror of the spooler's DOC_INFO_1 structure, so the field order must match the
        /// native layout. LPWStr marshaling matches the Unicode entry points. Leaving OutputFile
        /// null sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DocumentName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string OutputFile;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string DataType;
        }

        /// <summary>
        /// SetLastError on these declarations lets Failure read the error code of the spooler call
        /// that just failed.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr printer, int level, DocInfo document);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);

        /// <summary>
        /// Reports every failure as a result instead of throwing, including unexpected exceptions.
        /// The spooler steps run in order, and a failing step returns at once with its own message
        /// and last-error code. Success requires every byte to be written; a short write is
        /// reported with the actual count and no Win32 code.
        /// </summary>
        public RawPrinterResult Print(string printerName, byte[] payload)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return new RawPrinterResult(false, 0, 0, "未绑定打印机。");
            }

            if (payload == null || payload.Length == 0)
            {
                return new RawPrinterResult(false, 0, 0, "打印数据为空。");
            }

            var printer = IntPtr.Zero;
            var native = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(printerName, out printer, IntPtr.Zero))
                {
                    return Failure("打开打印机失败");
                }

                // The RAW data type has the spooler pass the bytes through unchanged, which the
                // ESC/POS command bytes need.
                var document = new DocInfo
                {
                    DocumentName = "DRAVIDEX Windows Lite 小票",
                    DataType = "RAW"
                };
                if (!StartDocPrinter(printer, 1, document))
                {
                    return Failure("创建打印任务失败");
                }

                // Stays true on every early return after StartDocPrinter, so the inner finally
                // ends the document. It is cleared only after EndDocPrinter succeeds, which avoids
                // a second end call.
                var documentOpen = true;
                try
                {
                    if (!StartPagePrinter(printer))
                    {
                        return Failure("开始打印页失败");
                    }

                    // WritePrinter takes a native pointer, so the payload is copied to unmanaged
                    // memory; the outer finally frees it on every path.
                    native = Marshal.AllocHGlobal(payload.Length);
                    Marshal.Copy(payload, 0, native, payload.Length);
                    int written;
                    if (!WritePrinter(printer, native, payload.Length, out written))
                    {
                        return Failure("写入打印机失败");
                    }

                    // Checked before the page is ended, so a partial write is never reported as
                    // success.
                    if (written != payload.Length)
                    {
                        return new RawPrinterResult(
                            false,
                            written,
                            0,
                            "打印数据未完整写入。预期 " + payload.Length + " 字节，实际 " + written + " 字节。");
                    }

                    if (!EndPagePrinter(printer))
                    {
                        return Failure("结束打印页失败");
                    }

                    if (!EndDocPrinter(printer))
                    {
                        return Failure("结束打印任务失败");
                    }

                    documentOpen = false;
                    return new RawPrinterResult(true, written, 0, string.Empty);
                }
                finally
                {
                    if (documentOpen)
                    {
                        EndDocPrinter(printer);
                    }
                }
            }
            catch (Exception ex)
            {
                return new RawPrinterResult(false, 0, 0, ex.Message);
            }
            finally
            {
                // Runs after the inner finally has ended any open document, so the buffer is freed
                // and the printer handle closed last.
                if (native != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(native);
                }

                if (printer != IntPtr.Zero)
                {
                    ClosePrinter(printer);
                }
            }
        }

        /// <summary>
        /// Reports whether the spooler can open a printer by that name, closing the handle
        /// immediately. A blank name returns false without calling the spooler.
        /// </summary>
        public bool Exists(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return false;
            }

            var printer = IntPtr.Zero;
            try
            {
                return OpenPrinter(printerName, out printer, IntPtr.Zero);
            }
            finally
            {
                if (printer != IntPtr.Zero)
                {
                    ClosePrinter(printer);
                }
            }
        }

        /// <summary>
        /// Must run directly after the failing spooler call, before anything else can overwrite the
        /// last error. A zero code leaves only the prefix; otherwise the system message and the
        /// error number are appended.
        /// </summary>
        private static RawPrinterResult Failure(string prefix)
        {
            var error = Marshal.GetLastWin32Error();
            var message = prefix;
            if (error != 0)
            {
                message += "：" + new Win32Exception(error).Message + "（Win32 错误 " + error + "）";
            }

            return new RawPrinterResult(false, 0, error, message);
        }
    }
}
