/*
 * Shows one promo slide full size; a click closes it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DraviDex.Desktop
{
    public partial class PromoPreviewWindow : Window
    {
        public PromoPreviewWindow(string imagePath)
        {
            InitializeComponent();
            // The window's own title is kept, with the slide's file name appended.
            Title = Title + " - " + System.IO.Path.GetFileName(imagePath);
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open and can
            // still be deleted from the library.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Uri needs an absolute path, so a relative path is expanded first.
            image.UriSource = new Uri(System.IO.Path.GetFullPath(imagePath));
            image.EndInit();
            PreviewImage.Source = image;
        }

        private void OnClose(object sender, MouseButtonEventArgs e) => Close();
    }
}
