/*
 * Hosts the points-mall view model in a window with a redeem tab and a grant tab. Button clicks
 * are forwarded to the view model's async operations, and data is loaded once the window has
 * loaded. An optional picker callback lets staff switch to another member, after which the data is
 * reloaded for that member.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public partial class PointsMallWindow : Window
    {
        private readonly PointsMallViewModel _viewModel;
        private readonly Func<Window, MemberCustomer> _pickMember;

        public PointsMallWindow(
            PointsMallViewModel viewModel,
            bool openGrantTab = false,
            Func<Window, MemberCustomer> pickMember = null)
        {
            InitializeComponent();
            _viewModel = viewModel
                ?? throw new ArgumentNullException(nameof(viewModel));
            _pickMember = pickMember;
            DataContext = _viewModel;
            // Index 1 is the grant tab and 0 is the redeem tab, in the order the markup declares
            // them.
            SectionTabs.SelectedIndex = openGrantTab ? 1 : 0;
        }

        /// <summary>
        /// The handler must be async void to fit the event signature; the view model catches
        /// service failures and reports them through StatusText.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.LoadAsync();
        }

        private async void OnRedeem(object sender, RoutedEventArgs e)
        {
            await _viewModel.RedeemAsync();
        }

        private async void OnGrant(object sender, RoutedEventArgs e)
        {
            await _viewModel.GrantAsync();
        }

        private void OnQuickPoints(object sender, RoutedEventArgs e)
        {
            // Quick-amount buttons carry their points value in Tag, and that value replaces,
            // rather than adds to, whatever was typed.
            Button button = sender as Button;
            _viewModel.GrantPointsText = button == null
                ? string.Empty
                : button.Tag as string;
        }

        private async void OnChangeMember(object sender, RoutedEventArgs e)
        {
            if (_pickMember == null)
                return;

            // The picker receives this window as its argument; a null result leaves the current
            // member and data unchanged.
            MemberCustomer member = _pickMember(this);
            if (member == null)
                return;

            _viewModel.SetMember(member);
            await _viewModel.LoadAsync();
        }
    }
}
