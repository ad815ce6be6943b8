/*
 * Builds a text-mode ESC/POS sales receipt encoded as GBK (code page 936). First it checks that
 * every printed string survives GBK encoding. It then writes the header, items, totals, customer
 * details and footer as encoded lines, with alignment and bold commands between them, and ends
 * with a feed and a cut. Layout is counted in character columns, 32 for 58 mm paper and 48
 * otherwise, with wide characters counted as two so that wrapping and right-aligned amounts line
 * up.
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
            // Code page 936 is GBK; every Line call encodes with it, and EnsureEncodable checks
            // strings against the same encoding.
            _encoding = Encoding.GetEncoding(936);
        }

        /// <summary>
        /// Throws NotSupportedException before writing anything if any text cannot be encoded.
        /// Otherwise it starts with ESC @ to reset printer modes, optionally pulses the cash
        /// drawer, then writes the sections in receipt order.
        /// </summary>
        public byte[] Build(ReceiptPrintData receipt, ReceiptPaperSize paperSize, bool openCashDrawer)
        {
            if (receipt == null) throw new ArgumentNullException("receipt");
            EnsureEncodable(receipt);
            int columns = paperSize == ReceiptPaperSize.Mm58 ? 32 : 48;

            using (var stream = new MemoryStream())
            {
                Write(stream, Esc, (byte)'@');
                if (openCashDrawer) Write(stream, Esc, (byte)'p', 0, 0x19, 0xFA);
                Centered(stream, receipt.CompanyName, columns, true);
                // Text returns an empty string for a blank phone number, which Centered then
                // skips, so no bare label is printed.
                Centered(stream, Text("电话: ", receipt.CompanyPhone), columns, false);
                Centered(stream, receipt.CompanyAddress, columns, false);
                Centered(stream, "销售小票", columns, true);
                Separator(stream, columns);

                Line(stream, "单号: " + Text(receipt.OrderNumber));
                Line(stream, "时间: " + Text(receipt.DateTimeText));
                Separator(stream, columns);

                foreach (var item in receipt.Items ?? new List<ReceiptPrintLine>())
                {
                    Wrap(stream, item.Name, columns);
                    // The second row of each item has quantity and unit price on the left and the
                    // subtotal right-aligned.
                    TwoColumn(stream, "  ×" + item.QuantityText + "  " + Money(item.UnitPrice), Money(item.Subtotal), columns, false);
                }

                Separator(stream, columns);
                TwoColumn(stream, "小计", Money(receipt.Subtotal), columns, false);
                if (receipt.Discount > 0)
                    TwoColumn(stream, "折扣", "-" + Money(receipt.Discount), columns, false);
                // A positive round-off is shown as an amount taken off, with '-', and a negative
                // one with '+'. Example: RoundOff 0.30 prints "-￥0.30".
                if (receipt.RoundOff != 0)
                {
                    string sign = receipt.RoundOff > 0 ? "-" : "+";
                    TwoColumn(stream, "抹零", sign + Money(Math.Abs(receipt.RoundOff)), columns, false);
                }
                Separator(stream, columns);
                TwoColumn(stream, "合计", Money(receipt.Total), columns, true);

                if (!string.IsNullOrWhiteSpace(receipt.CustomerName))
                    Line(stream, "客户: " + receipt.CustomerName.Trim());
                if (!string.IsNullOrWhiteSpace(receipt.CustomerPhone))
                    Line(stream, "电话: " + receipt.CustomerPhone.Trim());
                if (!string.IsNullOrWhiteSpace(receipt.PaymentMethod))
                    Line(stream, "支付: " + receipt.PaymentMethod.Trim());

                Centered(stream, "谢谢惠顾！", columns, true);
                Write(stream, Lf);
                Centered(stream, "本单由 示例软件 进销存 提供技术支持", columns, false);
                Centered(stream, "电话/微信: 400-000-0000 | pos-vendor.example", columns, false);
                // Three line feeds move the last text past the cutter before GS V 66 0 cuts.
                Write(stream, Lf, Lf, Lf);
                Write(stream, Gs, (byte)'V', 66, 0);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns the same ESC p pulse Build sends when openCashDrawer is true, for opening the
        /// drawer without printing.
        /// </summary>
        public byte[] CashDrawerPulse()
        {
            return new byte[] { Esc, (byte)'p', 0, 0x19, 0xFA };
        }

        /// <summary>
        /// Encodes each string to GBK and decodes it back; any character GBK cannot represent comes
        /// back changed, and the exception quotes the failing text. Null strings count as empty,
        /// and null items are skipped.
        /// </summary>
        private void EnsureEncodable(ReceiptPrintData receipt)
        {
            var values = new List<string>
            {
                receipt.CompanyName, receipt.CompanyPhone, receipt.CompanyAddress,
                receipt.OrderNumber, receipt.DateTimeText, receipt.CustomerName,
                receipt.CustomerPhone, receipt.PaymentMethod
            };
            foreach (var item in receipt.Items ?? new List<ReceiptPrintLine>())
            {
                if (item == null) continue;
                values.Add(item.Name);
                values.Add(item.QuantityText);
            }

            foreach (var value in values)
            {
                string text = value ?? string.Empty;
                string roundTrip = _encoding.GetString(_encoding.GetBytes(text));
                if (!string.Equals(text, roundTrip, StringComparison.Ordinal))
                    throw new NotSupportedException("当前 RAW 小票包含 GBK 无法表示的字符，请改用后续点阵打印通道：" + text);
            }
        }

        /// <summary>
        /// Switches to centre alignment and optional bold, wraps the trimmed text, then restores
        /// left alignment and normal weight so later lines are unaffected. Blank text writes
        /// nothing, not even the mode commands.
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
        /// Places right at the far end of the last left row. Example: with 32 columns and right
        /// "￥12.50" (the yuan sign is fullwidth, so its width is 7), left wraps in rows of 25
        /// columns and its last row is padded to 25 before the amount. If right alone fills the
        /// line, only right is printed, wrapped, and left is dropped.
        /// </summary>
        private void TwoColumn(Stream stream, string left, string right, int columns, bool bold)
        {
            string r = right ?? string.Empty;
            int rightWidth = DisplayWidth(r);
            if (rightWidth >= columns)
            {
                Wrap(stream, r, columns);
                return;
            }

            int leftWidth = Math.Max(1, columns - rightWidth);
            var rows = WrapRows(left ?? string.Empty, leftWidth);
            Bold(stream, bold);
            for (int i = 0; i < rows.Count - 1; i++) Line(stream, rows[i]);
            Line(stream, PadRight(rows[rows.Count - 1], leftWidth) + r);
            Bold(stream, false);
        }

        private void Separator(Stream stream, int columns)
        {
            Line(stream, new string('-', columns));
        }

        private void Wrap(Stream stream, string text, int columns)
        {
            foreach (string row in WrapRows(text, columns)) Line(stream, row);
        }

        private void Line(Stream stream, string text)
        {
            byte[] bytes = _encoding.GetBytes(text ?? string.Empty);
            stream.Write(bytes, 0, bytes.Length);
            Write(stream, Lf);
        }

        private void Bold(Stream stream, bool enabled)
        {
            Write(stream, Esc, (byte)'E', (byte)(enabled ? 1 : 0));
        }

        private static void Write(Stream stream, params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Greedy wrap by display width: a row breaks before any character that would overflow it.
        /// A character wider than the limit still gets a row to itself, because the break only
        /// happens when the current row is non-empty. Empty input gives one empty row, which Wrap
        /// prints as a blank line. Example: 20 CJK characters at 32 columns give rows of 16 and 4.
        /// </summary>
        private static List<string> WrapRows(string value, int columns)
        {
            var rows = new List<string>();
            var current = new StringBuilder();
            int width = 0;
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int charWidth = CharWidth(c);
                if (current.Length > 0 && width + charWidth > columns)
                {
                    rows.Add(current.ToString());
                    current.Clear();
                    width = 0;
                }
                current.Append(c);
                width += charWidth;
            }
            rows.Add(current.ToString());
            return rows;
        }

        private static int DisplayWidth(string value)
        {
            int width = 0;
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                width += CharWidth(c);
            }
            return width;
        }

        /// <summary>
        /// Hangul, CJK, compatibility and fullwidth ranges, and the multiplication sign (a
        /// double-byte GBK glyph), count as two columns. Everything else counts as one.
        /// </summary>
        private static int CharWidth(char character)
        {
            int code = character;
            if (code == 0x00d7
                || (code >= 0x1100 && code <= 0x115f)
                || (code >= 0x2e80 && code <= 0xa4cf)
                || (code >= 0xac00 && code <= 0xd7a3)
                || (code >= 0xf900 && code <= 0xfaff)
                || (code >= 0xfe30 && code <= 0xfe4f)
                || (code >= 0xff00 && code <= 0xff60)
                || (code >= 0xffe0 && code <= 0xffe6))
                return 2;
            return 1;
        }

        /// <summary>
        /// Pads by display width rather than character count, so double-width characters are
        /// accounted for when aligning the right column.
        /// </summary>
        private static string PadRight(string value, int columns)
        {
            int padding = Math.Max(0, columns - DisplayWidth(value));
            return (value ?? string.Empty) + new string(' ', padding);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the machine's locale; 3.5
        /// becomes "￥3.50".
        /// </summary>
        private static string Money(decimal value)
        {
            return "￥" + value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Text(string prefix, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : prefix + value.Trim();
        }

        private static string Text(string value)
        {
            return value ?? string.Empty;
        }
    }
}
