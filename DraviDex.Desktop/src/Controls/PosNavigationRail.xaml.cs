/*
 * Vertical page rail whose tagged buttons highlight the active page and report user clicks through
 * PageSelected, while the menu button toggles IsExpanded, which the label bindings use to show or
 * hide text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DraviDex.Desktop.Controls
{
    public partial class PosNavigationRail : UserControl
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(PosNavigationRail), new PropertyMetadata(false));

        /// <summary>
        /// Raised only for clicks, never for SelectPage calls.
        /// </summary>
        public event Action<string> PageSelected;

        public string CurrentPage { get; private set; } = "pos";

        public PosNavigationRail()
        {
            InitializeComponent();
            // Every Loaded resets the highlight to pos without raising PageSelected.
            Loaded += (_, __) => SelectPage("pos");
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// Any non-blank key is stored, and matching is ordinal and case-sensitive, so an unknown
        /// key leaves every button unhighlighted; Pos.NavActiveBrush must resolve, since
        /// FindResource throws otherwise.
        /// </summary>
        public void SelectPage(string page)
        {
            if (string.IsNullOrWhiteSpace(page))
            {
                return;
            }

            CurrentPage = page;
            foreach (var button in new[] { PosButton, StoreButton, MemberButton, ReportsButton, DeviceButton, SystemButton })
            {
                var active = string.Equals(button.Tag as string, page, StringComparison.Ordinal);
                button.Background = active ? (Brush)FindResource("Pos.NavActiveBrush") : Brushes.Transparent;
                button.Foreground = active
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(140, 140, 140));
            }
        }

        private void OnToggleExpanded(object sender, RoutedEventArgs e)
        {
            IsExpanded = !IsExpanded;
        }

        private void OnPageSelected(object sender, RoutedEventArgs e)
        {
            var tag = (sender as Button)?.Tag as string;
            if (string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            SelectPage(tag);
            // The highlight changes before subscribers run, so CurrentPage already holds tag.
            PageSelected?.Invoke(tag);
        }
    }
}
