/*
 * Stand-in for the outside library MaterialDesignThemes.Wpf, which the package registry does not
 * serve. It holds only what DraviDex's XAML and code use: PackIcon (an icon control with a Kind),
 * the PackIconKind names the program names, and HintAssist's Hint attached property. The icon is
 * drawn as the first letter of its kind's name inside a circle; no icon artwork is shipped.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        AccountGroup, AccountHeart, AlertCircle, AlertOutline, Barcode, BarcodeOff, CardGiftcard, CashRegister,
        ChartBar, CloudDownloadOutline, Cog, DeleteOutline, DeleteSweepOutline, Devices, FileChartOutline,
        GiftOpenOutline, Help, Information, Menu, PauseCircleOutline, PlaylistPlay, SaleOutline, Store,
        StorefrontOutline, Translate, VolumeHigh, VolumeOff, WeatherNight, WindowClose, WindowMaximize, WindowMinimize,
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            "Kind", typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
        }

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double size = System.Math.Min(ActualWidth, ActualHeight);
            if (size <= 0) return;
            Brush brush = Foreground ?? Brushes.Black;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            drawingContext.DrawEllipse(null, new Pen(brush, 1), center, size / 2 - 0.5, size / 2 - 0.5);
            var letter = new FormattedText(Kind.ToString().Substring(0, 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size * 0.6, brush, 1.0);
            drawingContext.DrawText(letter, new Point(center.X - letter.Width / 2, center.Y - letter.Height / 2));
        }
    }

    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
    }
}
