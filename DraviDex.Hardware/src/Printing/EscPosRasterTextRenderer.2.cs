/*
 * Turns a list of receipt text lines into a single ESC/POS raster print job. Each line is trimmed
 * and classified. A line with right-to-left script may be split into a left-to-right label and a
 * right-to-left value. All lines are then measured and drawn onto a white bitmap as wide as the
 * paper's dot width. The bitmap is thresholded to one bit per pixel and wrapped in a GS v 0 raster
 * command, optionally preceded by a cash drawer pulse and always followed by a cut. Measuring and
 * drawing call CreateFont with the same arguments, and the right-to-left font is loaded once into
 * process-wide static state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraviDex.Hardware.Printing
{
    internal static class EscPosRasterTextRenderer
    {
        private const byte Esc = 0x1B;
        private const byte Gs = 0x1D;
        /// <summary>
        /// Applied on both sides, so on 576-dot paper the text area is 552 px wide and starts 12 px
        /// in.
        /// </summary>
        private const int Margin = 12;
        private const string FontResourceName = "DraviDex.Hardware.ALKATIP_Esliye.ttf";
        /// <summary>
        /// Loaded on the first right-to-left font request; if the loader throws, Lazy caches the
        /// exception, so every later Value rethrows and CreateFont falls back to Tahoma each time.
        /// </summary>
        private static readonly Lazy<FontFamily> EmbeddedRtlFamily = new Lazy<FontFamily>(LoadEmbeddedRtlFamily);
        /// <summary>
        /// These hold the font collection and the unmanaged buffer it reads from for the rest of
        /// the process; the buffer is released only when loading fails.
        /// </summary>
        private static PrivateFontCollection _embeddedRtlFonts;
        private static IntPtr _embeddedRtlFontMemory = IntPtr.Zero;

        /// <summary>
        /// Whitespace-only lines are dropped and the rest are trimmed, then the whole list becomes
        /// one bitmap and one byte array. 58 mm paper uses 384 dots; any other size uses 576.
        /// </summary>
        public static byte[] Build(IReadOnlyList<RasterTextLine> sourceLines, ReceiptPaperSize paperSize, bool openCashDrawer)
        {
            int width = paperSize == ReceiptPaperSize.Mm58 ? 384 : 576;
            var lines = new List<RasterLine>();
            foreach (var line in sourceLines)
            {
                if (string.IsNullOrWhiteSpace(line.Text)) continue;
                // Direction comes from the first letter-like character; SplitMixedLine may then
                // rewrite Text and RightToLeft.
                var rasterLine = new RasterLine
                {
                    Text = line.Text.Trim(),
                    Bold = line.Bold,
                    Centered = line.Centered,
                    RightToLeft = StartsWithRtl(line.Text)
                };
                SplitMixedLine(rasterLine);
                lines.Add(rasterLine);
            }

            // The bitmap is needed only until Encode has copied its pixels, so it is disposed
            // right after.
            using (var bitmap = Render(lines, width))
            {
                return Encode(bitmap, openCashDrawer);
            }
        }

        /// <summary>
        /// Works in two passes. The first pass measures every line to fix its Top and Height, which
        /// also gives the total bitmap height. The second pass draws each line into the rectangle
        /// stored for it.
        /// </summary>
        private static Bitmap Render(IReadOnlyList<RasterLine> lines, int width)
        {
            int innerWidth = width - Margin * 2;
            var measured = new List<MeasuredLine>();
	            // Each line adds its height plus a 4 px gap, and 20 px are added after the last
	            // line. Example: two 30 px lines give 8+34+34+20 = 96, which is raised to the 120
	            // px minimum.
	            int top = 8;
	            foreach (var line in lines)
	            {
	                // For a split line, the label is measured on one line in the left-to-right
	                // font, and the value wraps in the right-to-left font in the remaining width.
	                if (!string.IsNullOrWhiteSpace(line.Prefix) && !string.IsNullOrWhiteSpace(line.RtlValue))
	                {
	                    using (var prefixFont = CreateFont(line.Bold, false))
	                    using (var valueFont = CreateFont(line.Bold, true))
	                    {
                            var prefixSize = TextRenderer.MeasureText(
                                line.Prefix + " ",
                                prefixFont,
                                new Size(int.MaxValue, int.MaxValue),
                                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                            // Adds a 6 px gap between label and value, and the total is stored as
                            // PrefixWidth for the drawing pass to reuse.
                            int prefixWidth = prefixSize.Width + 6;
                            // The value column is never narrower than 40 px, however long the
                            // label is.
                            var valueSize = TextRenderer.MeasureText(
                                line.RtlValue,
                                valueFont,
                                new Size(Math.Max(40, innerWidth - prefixWidth), int.MaxValue),
                                Flags(false, true) | TextFormatFlags.WordBreak);
                            // Row height is the larger of the taller font's line height plus 4 and
                            // the measured text heights, so a wrapped value makes the whole row
                            // taller.
                            int height = Math.Max(
                                Math.Max(prefixFont.Height, valueFont.Height) + 4,
                                Math.Max(prefixSize.Height, valueSize.Height));
                            measured.Add(new MeasuredLine
                            {
                                Line = line,
                                FontName = valueFont.Name,
                                FontSize = valueFont.Size,
                                FontStyle = valueFont.Style,
                                Height = height,
                                Top = top,
                                PrefixWidth = prefixWidth
                            });
                            top += height + 4;
                            continue;
	                    }
	                }

	                // Plain lines wrap within innerWidth. Right-to-left lines without a label also
	                // come here and are drawn from Text with right alignment.
	                using (var font = CreateFont(line.Bold, line.RightToLeft))
	                {
	                    var size = TextRenderer.MeasureText(
	                        line.Text,
	                        font,
	                        new Size(innerWidth, int.MaxValue),
	                        Flags(line.Centered, line.RightToLeft) | TextFormatFlags.WordBreak);
	                    int height = Math.Max(font.Height + 4, size.Height);
	                    measured.Add(new MeasuredLine
	                    {
	                        Line = line,
	                        FontName = font.Name,
	                        FontSize = font.Size,
	                        FontStyle = font.Style,
                        Height = height,
                        Top = top
                    });
                    top += height + 4;
                }
            }
            top += 20;

            // 32-bit ARGB matches the pixel format that Encode locks the bits in.
            var bitmap = new Bitmap(width, Math.Max(top, 120), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // A white background means only drawn glyphs fall below Encode's darkness
                // threshold.
                graphics.Clear(Color.White);
                // Anti-aliased glyph edges become grey pixels, which Encode turns into dots or
                // blanks at its threshold of 160.
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
	                foreach (var item in measured)
	                {
	                    // Uses the same test as the measuring pass, so each item is drawn the way
	                    // it was measured.
	                    if (!string.IsNullOrWhiteSpace(item.Line.Prefix) && !string.IsNullOrWhiteSpace(item.Line.RtlValue))
	                    {
	                        using (var prefixFont = CreateFont(item.Line.Bold, false))
	                        using (var valueFont = CreateFont(item.Line.Bold, true))
	                        {
	                            // Recomputed with the measuring formula, because only PrefixWidth
	                            // was stored.
	                            int valueWidth = Math.Max(40, innerWidth - item.PrefixWidth);
	                            // The label is vertically centred in the row so that it lines up
	                            // with a value that wraps over several lines.
	                            TextRenderer.DrawText(
	                                graphics,
	                                item.Line.Prefix + " ",
	                                prefixFont,
	                                new Rectangle(Margin, item.Top, item.PrefixWidth, item.Height),
	                                Color.Black,
	                                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	                            TextRenderer.DrawText(
	                                graphics,
	                                item.Line.RtlValue,
	                                valueFont,
	                                new Rectangle(Margin + item.PrefixWidth, item.Top, valueWidth, item.Height),
	                                Color.Black,
	                                Flags(false, true) | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter);
	                            continue;
	                        }
	                    }

	                    // This creates the same font the measuring pass used, including any Tahoma
	                    // fallback, so the drawn text fits the stored height.
	                    using (var font = CreateFont(item.Line.Bold, item.Line.RightToLeft))
	                    {
	                        TextRenderer.DrawText(
	                            graphics,
	                            item.Line.Text,
	                            font,
	                            new Rectangle(Margin, item.Top, innerWidth, item.Height),
	                            Color.Black,
                            Flags(item.Line.Centered, item.Line.RightToLeft) | TextFormatFlags.WordBreak);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// All text is 12.5 pt. Right-to-left text uses the embedded family and other text uses
        /// Microsoft YaHei; if constructing either font throws, Tahoma in the same style is used.
        /// </summary>
        private static Font CreateFont(bool bold, bool rightToLeft)
        {
            if (rightToLeft)
            {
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

        /// <summary>
        /// Reads the whole resource into a managed array, copies it into unmanaged memory and
        /// registers it in a PrivateFontCollection. A missing resource or a short read returns the
        /// Tahoma family instead of throwing.
        /// </summary>
        private static FontFamily LoadEmbeddedRtlFamily()
        {
            using (var stream = typeof(EscPosRasterTextRenderer).Assembly.GetManifestResourceStream(FontResourceName))
            {
                if (stream == null) return new FontFamily("Tahoma");
                var data = new byte[stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than requested, so reading loops until the
                // array is full or the stream ends.
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset != data.Length) return new FontFamily("Tahoma");
                var fontMemory = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, fontMemory, data.Length);
                var collection = new PrivateFontCollection();
                try
                {
                    // AddMemoryFont reads from fontMemory, so on success the buffer is kept in a
                    // static field instead of being freed.
                    collection.AddMemoryFont(fontMemory, data.Length);
                    if (collection.Families.Length == 0)
                        throw new InvalidOperationException("Embedded Uyghur font contains no font families.");
                    _embeddedRtlFonts = collection;
                    _embeddedRtlFontMemory = fontMemory;
                    GC.KeepAlive(_embeddedRtlFonts);
                    GC.KeepAlive(_embeddedRtlFontMemory);
                    return collection.Families[0];
                }
                catch
                {
                    Marshal.FreeHGlobal(fontMemory);
                    collection.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// NoPrefix keeps '&amp;' from being treated as a mnemonic marker. Right-to-left text gets
        /// right alignment and right-to-left reading order.
        /// </summary>
        private static TextFormatFlags Flags(bool centered, bool rightToLeft)
        {
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            if (centered) flags |= TextFormatFlags.HorizontalCenter;
            if (rightToLeft) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
            return flags;
        }

        /// <summary>
        /// Skips whitespace, punctuation and digits, and the first other character decides.
        /// Example: "12: " followed by an Arabic letter returns true, "Total:" returns false at
        /// 'T', and text with no letters returns false.
        /// </summary>
        private static bool StartsWithRtl(string value)
        {
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (IsRtl(c)) return true;
                if (!char.IsWhiteSpace(c) && !char.IsPunctuation(c) && !char.IsDigit(c)) return false;
            }
            return false;
        }

        /// <summary>
        /// Splits at the first ASCII colon into a label, keeping the colon, and a value, but only
        /// when the value contains right-to-left characters; Text is then emptied so the line uses
        /// the split drawing path. Example: "原因: " followed by an Arabic-script reason gives Prefix
        /// "原因:" and the reason as RtlValue. With no colon, or a colon at the start or end, the
        /// line stays whole. A right-to-left line then gets its whole text as RtlValue, which
        /// without a Prefix does not trigger the split path.
        /// </summary>
        private static void SplitMixedLine(RasterLine line)
        {
            string text = line.Text ?? string.Empty;
            int index = text.IndexOf(':');
            if (index <= 0 || index >= text.Length - 1)
            {
                if (line.RightToLeft) line.RtlValue = text;
                return;
            }

            string prefix = text.Substring(0, index + 1).Trim();
            string value = text.Substring(index + 1).Trim();
            if (!ContainsRtl(value)) return;
            line.Prefix = prefix;
            line.RtlValue = value;
            line.Text = string.Empty;
            line.RightToLeft = true;
        }

        private static bool ContainsRtl(string value)
        {
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                if (IsRtl(text[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Covers the Arabic block, Arabic Supplement, Arabic Extended-A and Arabic Presentation
        /// Forms-A and -B; Hebrew is not included.
        /// </summary>
        private static bool IsRtl(char character)
        {
            int c = character;
            return (c >= 0x0600 && c <= 0x06FF)
                || (c >= 0x0750 && c <= 0x077F)
                || (c >= 0x08A0 && c <= 0x08FF)
                || (c >= 0xFB50 && c <= 0xFDFF)
                || (c >= 0xFE70 && c <= 0xFEFF);
        }

        /// <summary>
        /// Packs the bitmap into a 1-bit raster, eight pixels per byte with the leftmost pixel in
        /// the high bit, then wraps it in ESC/POS commands. Build only passes widths of 384 or 576,
        /// both multiples of 8, so bytesPerRow is 48 or 72 with no partial byte.
        /// </summary>
        private static byte[] Encode(Bitmap bitmap, bool openCashDrawer)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            int bytesPerRow = width / 8;
            var raster = new byte[bytesPerRow * height];
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Rows are addressed through Stride, the locked buffer's row length in bytes.
                var pixels = new byte[data.Stride * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                for (int y = 0; y < height; y++)
                {
                    int rowOffset = y * data.Stride;
                    int outputOffset = y * bytesPerRow;
                    for (int x = 0; x < width; x++)
                    {
                        int offset = rowOffset + x * 4;
                        // Format32bppArgb stores each pixel as blue, green, red, alpha, so
                        // offset+2 is red; the 299/587/114 weights give luma on a 0–255 scale.
                        int gray = (pixels[offset + 2] * 299 + pixels[offset + 1] * 587 + pixels[offset] * 114) / 1000;
                        // Anything darker than 160 prints as a dot. Example: x = 10 sets bit 0x80
                        // >> 2 = 0x20 in byte 1 of the row.
                        if (gray < 160) raster[outputOffset + (x / 8)] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }
            finally { bitmap.UnlockBits(data); }

            using (var stream = new MemoryStream())
            {
                // The ESC p drawer pulse is sent before the image, so the drawer opens before
                // printing starts.
                if (openCashDrawer) Write(stream, Esc, 0x70, 0, 0x19, 0xFA);
                // GS v 0 in mode 0, followed by the width in bytes and the height in dots, each as
                // low byte then high byte; a height of 300 becomes 0x2C 0x01.
                Write(stream, Gs, 0x76, 0x30, 0);
                Write(stream, (byte)(bytesPerRow & 0xFF), (byte)((bytesPerRow >> 8) & 0xFF), (byte)(height & 0xFF), (byte)((height >> 8) & 0xFF));
                stream.Write(raster, 0, raster.Length);
                // GS V 66 0 feeds to the cutter and cuts once the image has printed.
                Write(stream, Gs, 0x56, 0x42, 0);
                return stream.ToArray();
            }
        }

        private static void Write(Stream stream, params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Mutable so SplitMixedLine can rewrite Text, Prefix, RtlValue and RightToLeft after
        /// construction.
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
        /// Result of the measuring pass: Top and Height fix the row rectangle, and PrefixWidth is
        /// set only for split lines.
        /// </summary>
        private sealed class MeasuredLine
        {
            public RasterLine Line { get; set; }
            public string FontName { get; set; }
            public float FontSize { get; set; }
            public FontStyle FontStyle { get; set; }
            public int Height { get; set; }
            public int Top { get; set; }
            public int PrefixWidth { get; set; }
        }
    }
}
