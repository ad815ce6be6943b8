/*
 * Collects a customer signature on SignatureCanvas. Confirm closes with a true dialog result only
 * once at least one stroke exists, and Cancel closes with false. CapturePng renders the canvas to
 * PNG bytes.
 */
using System;
using System.IO;
using System.Windows;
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
            // Returns null when there are no strokes or the canvas has no laid-out size, since the
            // bitmap needs at least one pixel each way.
            if (SignatureCanvas.Strokes.Count == 0
                || SignatureCanvas.ActualWidth < 1
                || SignatureCanvas.ActualHeight < 1)
            {
                return null;
            }

            // At 96 DPI one device-independent unit is one pixel; sizes are rounded up, so 300.4
            // by 150 becomes 301 by 150.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(SignatureCanvas.ActualWidth),
                (int)Math.Ceiling(SignatureCanvas.ActualHeight),
                96,
                96,
                PixelFormats.Pbgra32);
            bitmap.Render(SignatureCanvas);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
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
                LocalizedMessageBox.Show(
                    this,
                    "请先让顾客签字。",
                    "退货签字",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
