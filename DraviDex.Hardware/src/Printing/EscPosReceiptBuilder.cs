/*
 * Builds a sales receipt as ESC/POS text commands encoded in code page 936. Build first checks
 * that every text field survives the encoding. It then writes an initialize command, an optional
 * drawer pulse, the header, order info, item rows, totals, payment lines and footer, and ends with
 * line feeds and a cut. Layout works in character columns: CharWidth counts CJK and full-width
 * characters as two, and WrapRows, TwoColumn and PadRight all measure with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosReceiptBuilder
    {
        private const byte Esc = 0x1B;
        private const byte Gs = 0x1D;
        private const byte Lf = 0x0A;

        private readonly Encoding _encoding;

        public EscPosReceiptBuilder()
        {
            // Code page 936 is the GBK encoding for simplified Chinese, and every Line call
            // encodes with it.
            _encoding = System.Text.Encoding.GetEncoding(936);
        }

        public byte[] Build(ReceiptPrintData receipt, ReceiptPaperSize paperSize, bool openCashDrawer)
        {
            if (receipt == null) throw new ArgumentNullException("receipt");
            // Validation runs before any byte is written, so a failing receipt throws instead of
            // producing partial output.
            EnsureEncodable(receipt);
            // Characters per row: 32 on 58 mm paper and 48 otherwise. These are double-width-aware
            // columns, so a Chinese character takes two.
            int columns = paperSize == ReceiptPaperSize.Mm58 ? 32 : 48;
            using (MemoryStream stream = new MemoryStream())
            {
                Write(stream, Esc, (byte)'@');
                // Same drawer-kick bytes as CashDrawerPulse, sent right after initialization.
                if (openCashDrawer) Write(stream, Esc, (byte)'p', 0x00, 0x19, 0xFA);

                if (receipt.ShowCompanyName) Centered(stream, receipt.CompanyName, columns, true);
                if (receipt.ShowCompanyPhone) Centered(stream, Text("电话: ", receipt.CompanyPhone), columns, false);
                if (receipt.ShowCompanyAddress) Centered(stream, receipt.CompanyAddress, columns, false);
                Centered(stream, "销售小票", columns, true);
                Separator(stream, columns);

                if (receipt.ShowOrderNumber) Line(stream, "单号: " + Text(receipt.OrderNumber));
                if (receipt.ShowDateTime) Line(stream, "时间: " + Text(receipt.DateTimeText));
                Separator(stream, columns);

                if (receipt.ShowItems)
                {
                    foreach (ReceiptPrintLine item in receipt.Items ?? new List<ReceiptPrintLine>())
                    {
                        Wrap(stream, item.Name, columns);
                        if (!string.IsNullOrWhiteSpace(item.Details)) Wrap(stream, "  " + item.Details.Trim(), columns);
                        // Quantity and unit price on the left, with the subtotal right-aligned on
                        // the same row.
                        TwoColumn(stream, "  ×" + item.QuantityText + "  " + Money(item.UnitPrice), Money(item.Subtotal), columns, false);
                    }
                }

                if (receipt.ShowTotals)
                {
                    Separator(stream, columns);
                    TwoColumn(stream, "小计", Money(receipt.Subtotal), columns, false);
                    if (receipt.Discount > 0) TwoColumn(stream, "折扣", "-" + Money(receipt.Discount), columns, false);
                    // A positive round-off reduces the total and prints with a minus; a negative
                    // one prints with a plus. So 0.30 prints "-￥0.30" and -0.20 prints "+￥0.20".
                    if (receipt.RoundOff != 0)
                    {
                        string prefix = receipt.RoundOff > 0 ? "-" : "+";
                        TwoColumn(stream, "抹零", prefix + Money(Math.Abs(receipt.RoundOff)), columns, false);
                    }
                    Separator(stream, columns);
                    TwoColumn(stream, "合计", Money(receipt.Total), columns, true);
                }

                if (receipt.ShowCustomer && !string.IsNullOrWhiteSpace(receipt.CustomerName)) Line(stream, "客户: " + receipt.CustomerName.Trim());
                if (receipt.ShowCustomer && !string.IsNullOrWhiteSpace(receipt.CustomerPhone)) Line(stream, "电话: " + receipt.CustomerPhone.Trim());
                if (receipt.ShowPaymentMethod && !string.IsNullOrWhiteSpace(receipt.PaymentMethod)) Line(stream, "支付: " + receipt.PaymentMethod.Trim());
                // Cash tendered and change print whenever positive, regardless of the Show flags.
                if (receipt.CashReceived > 0) TwoColumn(stream, "实收", Money(receipt.CashReceived), columns, false);
                if (receipt.CashChange > 0) TwoColumn(stream, "找零", Money(receipt.CashChange), columns, false);

                Centered(stream, "谢谢惠顾！", columns, true);
                Write(stream, Lf);
                Centered(stream, "本单由 Lumen 进销存 提供技术支持", columns, false);
                Centered(stream, "电话/微信: 13800000000 | support.example", columns, false);
                Write(stream, Lf, Lf, Lf);
                Write(stream, Gs, (byte)'V', 0x42, 0x00);
                return stream.ToArray();
            }
        }

        public byte[] CashDrawerPulse() { return new byte[] { Esc, (byte)'p', 0x00, 0x19, 0xFA }; }

        /// <summary>
        /// Round-trips every text through the encoding. A character GBK cannot hold comes back
        /// changed, so the inequality throws NotSupportedException with the offending text. Null
        /// values are checked as empty, and null item entries are skipped here.
        /// </summary>
        private void EnsureEncodable(ReceiptPrintData receipt)
        {
            List<string> values = new List<string> { receipt.CompanyName, receipt.CompanyPhone, receipt.CompanyAddress, receipt.OrderNumber, receipt.DateTimeText, receipt.CustomerName, receipt.CustomerPhone, receipt.PaymentMethod };
            foreach (ReceiptPrintLine item in receipt.Items ?? new List<ReceiptPrintLine>())
            {
                if (item == null) continue;
                values.Add(item.Name); values.Add(item.Details); values.Add(item.QuantityText);
            }
            foreach (string value in values)
            {
                string text = value ?? string.Empty;
                string converted = _encoding.GetString(_encoding.GetBytes(text));
                if (!string.Equals(text, converted, StringComparison.Ordinal))
                    throw new NotSupportedException("当前 RAW 小票包含 GBK 无法表示的字符，请改用后续点阵打印通道：" + text);
            }
        }
        /// <summary>
        /// Switches to centre alignment and wraps, then turns bold off and restores left alignment
        /// so later lines are unaffected.
        /// </summary>
        private void Centered(Stream stream, string text, int columns, bool bold)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Write(stream, Esc, (byte)'a', 1);
            Bold(stream, bold);
            Wrap(stream, text.Trim(), columns);
            Bold(stream, false);
            Write(stream, Esc, (byte)'a', 0);
        }

        /// <summary>
        /// Places the right text flush against the row end by padding the last left row. With 32
        /// columns and right text "￥12.50" (width 7, since ￥ counts as two), the left side gets 25
        /// columns. Longer left text wraps, and only its last row carries the amount.
        /// </summary>
        private void TwoColumn(Stream stream, string left, string right, int columns, bool bold)
        {
            string rightText = right ?? string.Empty;
            int rightWidth = DisplayWidth(rightText);
            // When the right text fills the whole row, it is wrapped on its own and the left text
            // is dropped.
            if (rightWidth >= columns) { Wrap(stream, rightText, columns); return; }
            int leftWidth = Math.Max(1, columns - rightWidth);
            List<string> leftRows = WrapRows(left ?? string.Empty, leftWidth);
            Bold(stream, bold);
            for (int index = 0; index < leftRows.Count - 1; index++) Line(stream, leftRows[index]);
            Line(stream, PadRight(leftRows[leftRows.Count - 1], leftWidth) + rightText);
            Bold(stream, false);
        }

        private void Separator(Stream stream, int columns) { Line(stream, new string('-', columns)); }
        private void Wrap(Stream stream, string text, int columns) { foreach (string row in WrapRows(text, columns)) Line(stream, row); }
        private void Line(Stream stream, string text) { byte[] bytes = _encoding.GetBytes(text ?? string.Empty); stream.Write(bytes, 0, bytes.Length); Write(stream, Lf); }
        private void Bold(Stream stream, bool enabled) { Write(stream, Esc, (byte)'E', enabled ? (byte)1 : (byte)0); }
        private static void Write(Stream stream, params byte[] bytes) { stream.Write(bytes, 0, bytes.Length); }
        /// <summary>
        /// Breaks at any character once the next one would overflow, without looking for spaces.
        /// Always returns at least one row, which is empty for empty input.
        /// </summary>
        private static List<string> WrapRows(string value, int columns)
        {
            List<string> rows = new List<string>();
            StringBuilder current = new StringBuilder();
            int width = 0;
            string text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index]; int charWidth = CharWidth(character);
                // The Length check lets a row start with a character wider than the limit instead
                // of producing empty rows.
                if (current.Length > 0 && width + charWidth > columns) { rows.Add(current.ToString()); current.Clear(); width = 0; }
                current.Append(character); width += charWidth;
            }
            rows.Add(current.ToString());
            return rows;
        }
        private static int DisplayWidth(string value) { int width = 0; string text = value ?? string.Empty; for (int index = 0; index < text.Length; index++) { char character = text[index]; width += CharWidth(character); } return width; }
        /// <summary>
        /// Double-width ranges: Hangul Jamo, CJK radicals through Yi, Hangul syllables, CJK
        /// compatibility ideographs, CJK compatibility forms, full-width forms, full-width
        /// signs such as ￥, and the multiplication sign ×, a double-byte GBK glyph.
        /// </summary>
        private static int CharWidth(char character)
        {
            int code = character;
            if (code == 0x00D7 || (code >= 0x1100 && code <= 0x115F) || (code >= 0x2E80 && code <= 0xA4CF) || (code >= 0xAC00 && code <= 0xD7A3) ||
                (code >= 0xF900 && code <= 0xFAFF) || (code >= 0xFE30 && code <= 0xFE4F) ||
                (code >= 0xFF00 && code <= 0xFF60) || (code >= 0xFFE0 && code <= 0xFFE6)) return 2;
            return 1;
        }
        /// <summary>
        /// Pads by display width rather than string length, so the right column lines up after CJK
        /// text.
        /// </summary>
        private static string PadRight(string value, int columns) { int padding = Math.Max(0, columns - DisplayWidth(value)); return (value ?? string.Empty) + new string(' ', padding); }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot regardless of the machine's regional
        /// settings.
        /// </summary>
        private static string Money(decimal value) { return "￥" + value.ToString("0.00", CultureInfo.InvariantCulture); }
        private static string Text(string prefix, string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : prefix + value.Trim(); }
        private static string Text(string value) { return value ?? string.Empty; }
    }
}
