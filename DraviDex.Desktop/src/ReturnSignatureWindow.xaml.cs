/*
 * Modal pad where the customer signs for a return. OnConfirm closes with true only once at least
 * one stroke exists, and OnClear wipes the strokes. The caller can read the drawing as PNG bytes
 * through CapturePng.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraviDex.Desktop
{
    public partial class ReturnSignatureWindow : Window
    {
        public ReturnSignatureWindow()
        {
            InitializeComponent();
        }

        public byte[] CapturePng()
        {
            // Returns null when there is nothing to encode: no strokes, or a canvas not yet laid
            // out to at least 1×1.
            if (SignatureCanvas.Strokes.Count == 0 || SignatureCanvas.ActualWidth < 1 || SignatureCanvas.ActualHeight < 1)
            {
                return null;
            }
            // The size rounds up at 96 DPI so that one device-independent unit maps to one pixel;
            // for example, a width of 300.4 gives 301 pixels.
            var render = new RenderTargetBitmap((int)Math.Ceiling(SignatureCanvas.ActualWidth), (int)Math.Ceiling(SignatureCanvas.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            render.Render(SignatureCanvas);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            using (var memory = new MemoryStream())
            {
                encoder.Save(memory);
                return memory.ToArray();
            }
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            SignatureCanvas.Strokes.Clear();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            if (SignatureCanvas.Strokes.Count == 0)
            {
                LocalizedMessageBox.Show(this, "请先让顾客签字。", "退货签字", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DialogResult = true;
        }
    }
}
