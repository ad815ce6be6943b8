/*
 * Turns styled text lines into a one-bit raster image wrapped in ESC/POS commands. Build
 * normalises each line, decides its direction and splits label-plus-RTL-value lines. Render
 * measures every line first to learn the image height, then draws them top to bottom on a white
 * bitmap. Encode thresholds the pixels into packed bits and emits the raster command followed by a
 * cut. The embedded right-to-left font is loaded once through a lazy field, and its memory stays
 * referenced from static fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraviDex.Hardware.Printing
{
    internal static class EscPosRasterTextRenderer
    {
        private const byte Esc = 0x1B;
        private const byte Gs = 0x1D;
        /// <summary>
        /// Working copy of a source line. After SplitMixedLine, either Text is drawn alone, or
        /// Prefix and RtlValue are drawn side by side.
        /// </summary>
        private sealed class RasterLine
        {
            public string Text { get; set; }
            public bool Bold { get; set; }
            public bool Centered { get; set; }
            public bool RightToLeft { get; set; }
            public string Prefix { get; set; }
            public string RtlValue { get; set; }
        }
        /// <summary>
        /// Output of the measuring pass: the line's vertical slot, so the drawing pass, with the
        /// same fonts from CreateFont, reproduces the same layout.
        /// </summary>
        private sealed class MeasuredLine
        {
            public RasterLine Line { get; set; }
            public int Height { get; set; }
            public int Top { get; set; }
            public int PrefixWidth { get; set; }
        }
        private const int Margin = 12;
        private const string FontResourceName = "DraviDex.Hardware.ALKATIP_Esliye.ttf";
        private static PrivateFontCollection _embeddedRtlFonts;
        public static byte[] Build(IReadOnlyList<RasterTextLine> sourceLines, ReceiptPaperSize paperSize, bool openCashDrawer)
        {
            // Pixel width of the print head: 384 for 58 mm paper and 576 for any other size. Both
            // are multiples of 8, which Encode relies on when packing bits.
            int width = paperSize == ReceiptPaperSize.Mm58 ? 384 : 576;
            List<RasterLine> lines = new List<RasterLine>();
            foreach (RasterTextLine source in sourceLines)
            {
                if (!string.IsNullOrWhiteSpace(source.Text))
                {
                    RasterLine line = new RasterLine { Text = source.Text.Trim(), Bold = source.Bold, Centered = source.Centered, RightToLeft = StartsWithRtl(source.Text) };
                    SplitMixedLine(line);
                    lines.Add(line);
                }
            }
            using (Bitmap bitmap = Render(lines, width))
            {
                return Encode(bitmap, openCashDrawer);
            }
        }
        /// <summary>
        /// Lazy defers reading the font resource until the first RTL font is needed. If the factory
        /// throws, Lazy rethrows that same exception on every later read, and CreateFont falls back
        /// each time.
        /// </summary>
        private static readonly Lazy<FontFamily> EmbeddedRtlFamily = new Lazy<FontFamily>(LoadEmbeddedRtlFamily);
        private static IntPtr _embeddedRtlFontMemory = IntPtr.Zero;

        private static Bitmap Render(IReadOnlyList<RasterLine> lines, int width)
        {
            // Usable width after the 12-pixel margin on both sides, e.g. 576 − 24 = 552.
            int textWidth = width - 24;
            List<MeasuredLine> measuredLines = new List<MeasuredLine>();
            int y = 8;
            foreach (RasterLine line in lines)
            {
                // Split lines are measured as two boxes: the label in the normal font and the
                // value in the RTL font beside it.
                if (!string.IsNullOrWhiteSpace(line.Prefix) && !string.IsNullOrWhiteSpace(line.RtlValue))
                {
                    using (Font labelFont = CreateFont(line.Bold, false))
                    using (Font rtlFont = CreateFont(line.Bold, true))
                    {
                        Size prefixSize = TextRenderer.MeasureText(line.Prefix + " ", labelFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                        int prefixWidth = prefixSize.Width + 6;
                        // The value box keeps at least 40 pixels even when a long label takes most
                        // of the width, so wrapping still has room.
                        Size valueSize = TextRenderer.MeasureText(line.RtlValue, rtlFont, new Size(Math.Max(40, textWidth - prefixWidth), int.MaxValue), Flags(false, true) | TextFormatFlags.WordBreak);
                        // Row height is the larger of the taller font height plus 4 and the
                        // measured wrapped sizes, so a value that wraps to two lines gets two
                        // lines of height.
                        int height = Math.Max(Math.Max(labelFont.Height, rtlFont.Height) + 4, Math.Max(prefixSize.Height, valueSize.Height));
                        measuredLines.Add(new MeasuredLine { Line = line, Height = height, Top = y, PrefixWidth = prefixWidth });
                        y += height + 4;
                    }
                    continue;
                }
                using (Font font = CreateFont(line.Bold, line.RightToLeft))
                {
                    Size measuredSize = TextRenderer.MeasureText(line.Text, font, new Size(textWidth, int.MaxValue), Flags(line.Centered, line.RightToLeft) | TextFormatFlags.WordBreak);
                    int height = Math.Max(font.Height + 4, measuredSize.Height);
                    measuredLines.Add(new MeasuredLine { Line = line, Height = height, Top = y });
                    y += height + 4;
                }
            }
            // Bottom padding. The bitmap is also never shorter than 120 pixels.
            y += 20;
            Bitmap bitmap = new Bitmap(width, Math.Max(y, 120), PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                foreach (MeasuredLine measured in measuredLines)
                {
                    // Split lines are drawn with freshly created fonts and the stored PrefixWidth.
                    // The label sits at the left margin and the value is right-aligned in the
                    // remaining box.
                    if (!string.IsNullOrWhiteSpace(measured.Line.Prefix) && !string.IsNullOrWhiteSpace(measured.Line.RtlValue))
                    {
                        using (Font labelFont = CreateFont(measured.Line.Bold, false))
                        using (Font rtlFont = CreateFont(measured.Line.Bold, true))
                        {
                            int valueWidth = Math.Max(40, textWidth - measured.PrefixWidth);
                            TextRenderer.DrawText(graphics, measured.Line.Prefix + " ", labelFont, new Rectangle(Margin, measured.Top, measured.PrefixWidth, measured.Height), Color.Black, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                            TextRenderer.DrawText(graphics, measured.Line.RtlValue, rtlFont, new Rectangle(Margin + measured.PrefixWidth, measured.Top, valueWidth, measured.Height), Color.Black, Flags(false, true) | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter);
                        }
                        continue;
                    }
                    using (Font font = CreateFont(measured.Line.Bold, measured.Line.RightToLeft))
                    {
                        TextRenderer.DrawText(graphics, measured.Line.Text, font, new Rectangle(Margin, measured.Top, textWidth, measured.Height), Color.Black, Flags(measured.Line.Centered, measured.Line.RightToLeft) | TextFormatFlags.WordBreak);
                    }
                }
            }
            return bitmap;
        }

        private static Font CreateFont(bool bold, bool rightToLeft)
        {
            if (rightToLeft)
            {
                // Any failure to build the embedded-font Font, including a load exception rethrown
                // by the Lazy, yields Tahoma instead of an error.
                try { return new Font(EmbeddedRtlFamily.Value, 12.5f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point); }
                catch { return CreateTahomaFont(bold); }
            }
            try { return new Font("Microsoft YaHei", 12.5f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point); }
            catch { return CreateTahomaFont(bold); }
        }

        private static Font CreateTahomaFont(bool bold)
        {
            return new Font("Tahoma", 12.5f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        private static FontFamily LoadEmbeddedRtlFamily()
        {
            using (Stream stream = typeof(EscPosRasterTextRenderer).Assembly.GetManifestResourceStream(FontResourceName))
            {
                // A missing resource, or a stream that ends early, returns a Tahoma family instead
                // of throwing.
                if (stream == null) return new FontFamily("Tahoma");
                byte[] data = new byte[stream.Length];
                int offset = 0;
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset != data.Length) return new FontFamily("Tahoma");
                // The font bytes are copied to unmanaged memory for AddMemoryFont. On success, the
                // block is stored in a static field and never freed, so it outlives every Font
                // made from the family.
                IntPtr memory = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, memory, data.Length);
                PrivateFontCollection collection = new PrivateFontCollection();
                try
                {
                    collection.AddMemoryFont(memory, data.Length);
                    if (collection.Families.Length == 0) throw new InvalidOperationException("Embedded Uyghur font contains no font families.");
                    _embeddedRtlFonts = collection;
                    _embeddedRtlFontMemory = memory;
                    GC.KeepAlive(_embeddedRtlFonts);
                    GC.KeepAlive(_embeddedRtlFontMemory);
                    return collection.Families[0];
                }
                catch
                {
                    // On failure, the memory and collection are released and the exception
                    // propagates to the Lazy, and from there to CreateFont.
                    Marshal.FreeHGlobal(memory);
                    collection.Dispose();
                    throw;
                }
            }
        }
        /// <summary>
        /// The base flags disable ampersand mnemonics and padding. RTL adds right alignment and
        /// right-to-left reading order.
        /// </summary>
        private static TextFormatFlags Flags(bool centered, bool rightToLeft)
        {
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            if (centered) flags |= TextFormatFlags.HorizontalCenter;
            if (rightToLeft) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
            return flags;
        }
        private static bool ContainsRtl(string value)
        {
            string text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
                if (IsRtl(text[index])) return true;
            return false;
        }
        /// <summary>
        /// Decides direction from the first meaningful character. Whitespace, punctuation and
        /// digits are skipped; an RTL letter returns true; any other letter, such as a Chinese one,
        /// returns false. So "12. " followed by Arabic-script text gives true, while "电话: "
        /// followed by Arabic-script text gives false.
        /// </summary>
        private static bool StartsWithRtl(string value)
        {
            string text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                if (IsRtl(current)) return true;
                if (!char.IsWhiteSpace(current) && !char.IsPunctuation(current) && !char.IsDigit(current)) return false;
            }
            return false;
        }

        /// <summary>
        /// Splits "label: value" at the first ASCII colon when the value holds any RTL character.
        /// For example, "客户:" followed by an Arabic-script name becomes Prefix "客户:" and RtlValue
        /// holding the name, with Text cleared. A value without RTL leaves the line untouched. A
        /// full-width colon is not matched.
        /// </summary>
        private static void SplitMixedLine(RasterLine line)
        {
            string text = line.Text ?? string.Empty;
            int colon = text.IndexOf(':');
            // A missing colon, or one at the very start or end, means no split. Only RtlValue is
            // set, and with no Prefix, Render still takes the single-text path using Text and the
            // RTL flags.
            if (colon <= 0 || colon >= text.Length - 1)
            {
                if (line.RightToLeft) line.RtlValue = text;
                return;
            }
            string value = text.Substring(colon + 1).Trim();
            if (!ContainsRtl(value)) return;
            string label = text.Substring(0, colon + 1).Trim();
            line.Prefix = label;
            line.RtlValue = value;
            line.Text = string.Empty;
            line.RightToLeft = true;
        }
        /// <summary>
        /// Covers the Arabic, Arabic Supplement and Arabic Extended-A blocks plus both Arabic
        /// presentation-form ranges.
        /// </summary>
        private static bool IsRtl(char character)
        {
            int code = character;
            return (code >= 0x0600 && code <= 0x06FF) || (code >= 0x0750 && code <= 0x077F) ||
                   (code >= 0x08A0 && code <= 0x08FF) || (code >= 0xFB50 && code <= 0xFDFF) ||
                   (code >= 0xFE70 && code <= 0xFEFF);
        }
        private static byte[] Encode(Bitmap bitmap, bool openCashDrawer)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            int rowBytes = width / 8;
            byte[] raster = new byte[rowBytes * height];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // LockBits rows may be padded, so each row is addressed by Stride rather than
                // width × 4.
                byte[] pixels = new byte[data.Stride * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                for (int y = 0; y < height; y++)
                {
                    int rowStart = y * data.Stride;
                    int rowOffset = y * rowBytes;
                    for (int x = 0; x < width; x++)
                    {
                        int pixel = rowStart + x * 4;
                        // Weighted luminance from the B, G, R bytes at offsets 0, 1 and 2. Pixels
                        // below 160 print: black gives 0 and prints, mid-grey 128 prints, and
                        // light grey 170 stays blank.
                        int luminance = (pixels[pixel + 2] * 299 + pixels[pixel + 1] * 587 + pixels[pixel] * 114) / 1000;
                        // Most significant bit is the leftmost pixel. For x = 10, this sets bit
                        // 0x20 of byte 1 in the row.
                        if (luminance < 160) raster[rowOffset + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }
            finally { bitmap.UnlockBits(data); }
            using (MemoryStream stream = new MemoryStream())
            {
                if (openCashDrawer) { stream.WriteByte(Esc); stream.WriteByte(0x70); stream.WriteByte(0); stream.WriteByte(25); stream.WriteByte(250); }
                // Raster image command in normal mode, followed by width in bytes and height in
                // dots as little-endian 16-bit values. For example, 576 pixels gives 72 bytes,
                // written as 0x48 0x00.
                stream.WriteByte(Gs); stream.WriteByte(0x76); stream.WriteByte(0x30); stream.WriteByte(0);
                stream.WriteByte((byte)(rowBytes & 0xFF)); stream.WriteByte((byte)((rowBytes >> 8) & 0xFF));
                stream.WriteByte((byte)(height & 0xFF)); stream.WriteByte((byte)((height >> 8) & 0xFF));
                stream.Write(raster, 0, raster.Length);
                stream.WriteByte(Gs); stream.WriteByte(0x56); stream.WriteByte(0x42); stream.WriteByte(0);
                return stream.ToArray();
            }
        }
    }
}
