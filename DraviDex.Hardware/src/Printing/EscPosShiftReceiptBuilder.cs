/*
 * Renders a shift-close receipt as ESC/POS bytes, with text in GBK (code page 936), laid out for a
 * 32- or 48-column paper width. Build first checks that every free-text field round-trips through
 * GBK. It then writes the header, shift details, totals and footer into a memory stream, ending
 * with line feeds and a cut sequence. The layout helpers measure width in display columns,
 * counting CJK and fullwidth characters as two, so wrapped text and right-aligned amounts fit the
 * row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosShiftReceiptBuilder
    {
        private const byte Esc = 0x1B;
        private const byte Gs = 0x1D;
        private const byte Lf = 0x0A;
        /// <summary>
        /// One encoding serves both the encodability check and the writing of every line, so the
        /// two always agree.
        /// </summary>
        private readonly Encoding _encoding;

        public EscPosShiftReceiptBuilder()
        {
            _encoding = Encoding.GetEncoding(936);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null receipt, and NotSupportedException from
        /// EnsureEncodable before any byte is produced. Callers rely on the latter to switch to
        /// raster output.
        /// </summary>
        public byte[] Build(ShiftReceiptPrintData receipt, ReceiptPaperSize paperSize)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException("receipt");
            }

            EnsureEncodable(receipt);
            // Mm58 maps to 32 columns; every other paper size, Mm80 included, maps to 48.
            var columns = paperSize == ReceiptPaperSize.Mm58 ? 32 : 48;
            using (var stream = new MemoryStream())
            {
                // ESC @ resets the printer so that styles left over from an earlier job do not
                // carry into this one.
                Write(stream, new byte[] { Esc, 0x40 });
                Centered(stream, receipt.CompanyName, columns, true);
                // The prefixed Text overload returns empty for a blank phone, and Centered skips
                // empty text, so no bare label is printed.
                Centered(stream, Text("电话: ", receipt.CompanyPhone), columns, false);
                Centered(stream, receipt.CompanyAddress, columns, false);
                Centered(stream, "交班结账单", columns, true);
                Separator(stream, columns);

                Line(stream, "交班号: " + Text(receipt.ServerShiftId));
                Line(stream, "员工: " + Text(receipt.EmployeeName));
                Line(
                    stream,
                    "上班: " + receipt.StartedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                Line(
                    stream,
                    "下班: " + receipt.ClosedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                Separator(stream, columns);

                Line(stream, "本机销售: " + receipt.SalesCount + " 笔");
                Line(stream, "服务端订单: " + receipt.ServerOrderCount + " 笔");
                TwoColumn(
                    stream,
                    "服务端营业额: ",
                    Money(receipt.ServerTotalAmount),
                    columns,
                    false);
                TwoColumn(stream, "现金: ", Money(receipt.CashTotal), columns, false);
                TwoColumn(stream, "微信: ", Money(receipt.WeChatTotal), columns, false);
                TwoColumn(stream, "赊账: ", Money(receipt.CreditTotal), columns, false);
                TwoColumn(stream, "优惠: ", Money(receipt.DiscountTotal), columns, false);
                Separator(stream, columns);
                TwoColumn(stream, "期望现金: ", Money(receipt.ExpectedCash), columns, false);
                TwoColumn(stream, "实盘现金: ", Money(receipt.CountedCash), columns, false);
                Line(stream, "盘点结果: " + Text(receipt.CashVarianceText));
                // The reason row appears only when the reason has non-whitespace content.
                if (!string.IsNullOrWhiteSpace(receipt.VarianceReason))
                {
                    Line(stream, "原因: " + receipt.VarianceReason.Trim());
                }

                Separator(stream, columns);
                Centered(stream, "交班完成", columns, true);
                Write(stream, new byte[] { Lf });
                Centered(stream, "本单由 CYSATIX 进销存 提供技术支持", columns, false);
                Centered(stream, "电话/微信: 10000000000 | support.example", columns, false);
                // The feeds advance the paper after the footer, before the GS V cut sequence ends
                // the job.
                Write(stream, new byte[] { Lf, Lf, Lf });
                Write(stream, new byte[] { Gs, 0x56, 0x42, 0x00 });
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Encodes each of the seven free-text fields to GBK and decodes it back. Any character GBK
        /// cannot hold comes back changed, so the ordinal comparison fails and the exception
        /// carries the offending value. Null fields are treated as empty. Formatted numbers and
        /// dates are not checked here.
        /// </summary>
        private void EnsureEncodable(ShiftReceiptPrintData receipt)
        {
            var values = new List<string>();
            values.Add(receipt.CompanyName);
            values.Add(receipt.CompanyPhone);
            values.Add(receipt.CompanyAddress);
            values.Add(receipt.EmployeeName);
            values.Add(receipt.ServerShiftId);
            values.Add(receipt.CashVarianceText);
            values.Add(receipt.VarianceReason);
            foreach (var rawValue in values)
            {
                var value = rawValue ?? string.Empty;
                var roundTrip = _encoding.GetString(_encoding.GetBytes(value));
                if (!string.Equals(value, roundTrip, StringComparison.Ordinal))
                {
                    throw new NotSupportedException("当前 RAW 班结小票包含 GBK 无法表示的字符：" + value);
                }
            }
        }

        /// <summary>
        /// Blank text is skipped entirely, so no alignment or bold codes are emitted. Otherwise the
        /// text is trimmed and wrapped, then alignment returns to left and bold is turned off, so
        /// later lines are unaffected.
        /// </summary>
        private void Centered(Stream stream, string text, int columns, bool bold)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Write(stream, new byte[] { Esc, 0x61, 0x01 });
            Bold(stream, bold);
            Wrap(stream, text.Trim(), columns);
            Bold(stream, false);
            Write(stream, new byte[] { Esc, 0x61, 0x00 });
        }

        /// <summary>
        /// Places the left text at the start of the row and the right text flush with the right
        /// edge. If the right text alone fills a row, it is wrapped by itself and the left label is
        /// dropped. Otherwise the left side gets columns minus the right width. Earlier wrapped
        /// rows print alone, and the last row is padded to that width. Example: at 48 columns,
        /// ￥12.50 is 7 wide (the yen sign counts 2), so "现金: " (width 6) is padded to 41.
        /// </summary>
        private void TwoColumn(Stream stream, string left, string right, int columns, bool bold)
        {
            var rightText = right ?? string.Empty;
            var rightWidth = DisplayWidth(rightText);
            if (rightWidth >= columns)
            {
                Wrap(stream, rightText, columns);
                return;
            }

            var leftWidth = Math.Max(1, columns - rightWidth);
            var leftRows = WrapRows(left ?? string.Empty, leftWidth);
            Bold(stream, bold);
            for (var index = 0; index < leftRows.Count - 1; index++)
            {
                Line(stream, leftRows[index]);
            }

            Line(stream, PadRight(leftRows[leftRows.Count - 1], leftWidth) + rightText);
            Bold(stream, false);
        }

        private void Separator(Stream stream, int columns)
        {
            Line(stream, new string('-', columns));
        }

        private void Wrap(Stream stream, string text, int columns)
        {
            var rows = WrapRows(text, columns);
            foreach (var row in rows)
            {
                Line(stream, row);
            }
        }

        /// <summary>
        /// Encodes with GBK and ends with a single LF; null prints as an empty line. Characters
        /// outside GBK would not survive this encoding, which is why Build checks the fields up
        /// front.
        /// </summary>
        private void Line(Stream stream, string text)
        {
            var bytes = _encoding.GetBytes(text ?? string.Empty);
            stream.Write(bytes, 0, bytes.Length);
            Write(stream, new byte[] { Lf });
        }

        private void Bold(Stream stream, bool enabled)
        {
            Write(stream, new byte[] { Esc, 0x45, enabled ? (byte)1 : (byte)0 });
        }

        private static void Write(Stream stream, params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Wraps greedily by display width. A character that would push the row past columns starts
        /// a new row, except on an empty row, so a single character wider than columns is still
        /// placed. The result always has at least one row, and empty input yields one empty string.
        /// Example: five CJK characters at 4 columns give rows of 2, 2 and 1 characters.
        /// </summary>
        private static List<string> WrapRows(string value, int columns)
        {
            var rows = new List<string>();
            var current = new StringBuilder();
            var width = 0;
            var source = value ?? string.Empty;
            for (var index = 0; index < source.Length; index++)
            {
                var character = source[index];
                var charWidth = CharWidth(character);
                if (current.Length > 0 && width + charWidth > columns)
                {
                    rows.Add(current.ToString());
                    current.Clear();
                    width = 0;
                }

                current.Append(character);
                width += charWidth;
            }

            rows.Add(current.ToString());
            return rows;
        }

        private static int DisplayWidth(string value)
        {
            var width = 0;
            var source = value ?? string.Empty;
            for (var index = 0; index < source.Length; index++)
            {
                var character = source[index];
                width += CharWidth(character);
            }

            return width;
        }

        /// <summary>
        /// Returns 2 for Hangul Jamo, the CJK-through-Yi block range, Hangul syllables, CJK
        /// compatibility ideographs, CJK compatibility forms, fullwidth forms and fullwidth signs.
        /// Every other char counts as 1, including each half of a surrogate pair.
        /// </summary>
        private static int CharWidth(char character)
        {
            var code = (int)character;
            if (code >= 0x1100 && code <= 0x115F)
            {
                return 2;
            }

            if (code >= 0x2E80 && code <= 0xA4CF)
            {
                return 2;
            }

            if (code >= 0xAC00 && code <= 0xD7A3)
            {
                return 2;
            }

            if (code >= 0xF900 && code <= 0xFAFF)
            {
                return 2;
            }

            if (code >= 0xFE30 && code <= 0xFE4F)
            {
                return 2;
            }

            if (code >= 0xFF00 && code <= 0xFF60)
            {
                return 2;
            }

            if (code >= 0xFFE0 && code <= 0xFFE6)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Adds spaces up to the given display width. A value already that wide or wider is
        /// returned unchanged, and null becomes empty.
        /// </summary>
        private static string PadRight(string value, int columns)
        {
            var extra = Math.Max(0, columns - DisplayWidth(value));
            return (value ?? string.Empty) + new string(' ', extra);
        }

        /// <summary>
        /// Invariant culture keeps a dot separator and exactly two decimals on any machine locale;
        /// for example, 3.5 becomes ￥3.50.
        /// </summary>
        private static string Money(decimal value)
        {
            return "￥" + value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns empty for a blank value, so no label appears alone; otherwise returns the prefix
        /// plus the trimmed value.
        /// </summary>
        private static string Text(string prefix, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : prefix + value.Trim();
        }

        /// <summary>
        /// Converts null to empty only; unlike the two-argument overload, it does not trim.
        /// </summary>
        private static string Text(string value)
        {
            return value ?? string.Empty;
        }
    }
}
