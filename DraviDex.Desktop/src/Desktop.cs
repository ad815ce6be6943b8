/*
 * Drives a member lookup dialog. Typing queues a debounced search that cancels any earlier pending
 * one, and a version counter lets only the newest search fill the results or status. The picker
 * window adds keyboard, numpad and button handling on top of that view model. It closes with the
 * chosen member, or with a newly created one that a nested quick-add dialog returns through the
 * same create delegate. Merchant profiles are stored as one JSON file per merchant, named by a
 * SHA-256 hash of the id and written through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    /// <summary>
    /// A plain settable bag describing one display choice; nothing here reads or checks its values.
    /// </summary>
    public sealed class DisplayMonitorOption
    {
        public string DeviceName { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string DisplayName { get; set; }
    }
    public sealed class MemberPickerViewModel : ObservableObject
    {
        /// <summary>
        /// The search delegate gets the trimmed keyword and a token. Live searches cancel that
        /// token when newer input arrives.
        /// </summary>
        private readonly Func<string, System.Threading.CancellationToken, Task<IReadOnlyList<MemberCustomer>>> _search;
        private bool _isSearching;
        /// <summary>
        /// How long a typed keyword waits before it is searched; zero skips the wait entirely.
        /// </summary>
        private readonly TimeSpan _liveSearchDelay;
        /// <summary>
        /// Trimmed keywords shorter than this clear the results instead of searching, so with the
        /// default of 2 a single typed character never reaches the delegate.
        /// </summary>
        private readonly int _minimumLiveSearchLength;
        /// <summary>
        /// The source for the live search that is waiting or running, or null when none is pending;
        /// only QueueLiveSearch assigns a new source here.
        /// </summary>
        private System.Threading.CancellationTokenSource _pendingSearchCancellation;
        /// <summary>
        /// Bumped each time a search starts. A search whose captured number no longer matches has
        /// been overtaken and must not touch the results, the status or IsSearching.
        /// </summary>
        private int _searchVersion;

        /// <summary>
        /// Defaults to a 180 ms debounce and a two-character minimum.
        /// </summary>
        public MemberPickerViewModel(Func<string, System.Threading.CancellationToken, Task<IReadOnlyList<MemberCustomer>>> search)
            : this(search, TimeSpan.FromMilliseconds(180), 2)
        {
        }

        public MemberPickerViewModel(Func<string, System.Threading.CancellationToken, Task<IReadOnlyList<MemberCustomer>>> search,
                                     TimeSpan liveSearchDelay, int minimumLiveSearchLength)
        {
            _search = search ?? throw new ArgumentNullException("search");
            if (liveSearchDelay < TimeSpan.Zero) { throw new ArgumentOutOfRangeException("liveSearchDelay"); }
            if (minimumLiveSearchLength < 1) { throw new ArgumentOutOfRangeException("minimumLiveSearchLength"); }
            _liveSearchDelay = liveSearchDelay;
            _minimumLiveSearchLength = minimumLiveSearchLength;
            Results = new ObservableCollection<MemberCustomer>();
            // Manual search is disabled while any search runs; the IsSearching setter raises
            // CanExecuteChanged so the command re-checks this.
            SearchCommand = new AsyncRelayCommand(SearchAsync, () => !IsSearching);
        }

        public ObservableCollection<MemberCustomer> Results { get; }
        public System.Windows.Input.ICommand SearchCommand { get; }
        private string _searchText = string.Empty;
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                string incoming = value ?? string.Empty;
                // SetProperty returns false for an unchanged value, so assigning the same text
                // again never restarts a search.
                if (!SetProperty(ref _searchText, incoming, "SearchText")) { return; }
                string keyword = incoming.Trim();
                // Empty or too-short input cancels any pending live search, so a late result
                // cannot refill the list after it was cleared.
                if (keyword.Length == 0)
                {
                    CancelPendingSearch(); Results.Clear(); StatusText = "输入姓名、电话或卡号查找会员。";
                }
                else if (keyword.Length < _minimumLiveSearchLength)
                {
                    CancelPendingSearch(); Results.Clear(); StatusText = "继续输入，匹配会员会自动显示。";
                }
                else { QueueLiveSearch(keyword); }
            }
        }

        private string _statusText = "输入姓名、电话或卡号查找会员。";
        public string StatusText
        {
            get { return _statusText; }
            internal set { SetProperty(ref _statusText, value, "StatusText"); }
        }

        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                if (SetProperty(ref _isSearching, value, "IsSearching")) { ((AsyncRelayCommand)SearchCommand).RaiseCanExecuteChanged(); }
            }
        }

        /// <summary>
        /// Starts as a completed task so WaitForPendingSearchAsync can be awaited even before any
        /// search has run.
        /// </summary>
        private Task _pendingSearchTask = Task.FromResult(0);
        /// <summary>
        /// Cancels a pending live search, then searches at once with no token, so this search is
        /// never cancelled itself; if the user types afterwards, the version check discards its
        /// result instead. Unlike live search there is no minimum length, so even an empty keyword
        /// goes to the delegate.
        /// </summary>
        public async Task SearchAsync()
        {
            CancelPendingSearch();
            _pendingSearchTask = SearchCoreAsync(SearchText.Trim(), System.Threading.CancellationToken.None);
            await _pendingSearchTask.ConfigureAwait(true);
        }

        /// <summary>
        /// Returns the only match just when the text looks like a phone number, e.g. "(021)
        /// 5555-1234" with one result. Names and card numbers always return null, so the user picks
        /// from the list even when only one member matches.
        /// </summary>
        public async Task<MemberCustomer> SearchAndSelectSingleAsync()
        {
            if (!LooksLikePhoneNumber(SearchText.Trim()))
            {
                await SearchAsync();
                return null;
            }
            await SearchAsync();
            return Results.Count == 1 ? Results[0] : null;
        }

        /// <summary>
        /// Returns the task of the most recently started search, live or explicit, so callers can
        /// wait for the results to settle.
        /// </summary>
        public Task WaitForPendingSearchAsync() { return _pendingSearchTask ?? Task.FromResult(0); }

        private void QueueLiveSearch(string keyword)
        {
            // Cancelling first keeps at most one live search pending. Each keystroke restarts the
            // debounce, so quickly typing "abc" searches only "abc".
            CancelPendingSearch();
            System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
            _pendingSearchCancellation = cancellation;
            _pendingSearchTask = DebounceAndSearchAsync(keyword, cancellation);
        }

        private async Task DebounceAndSearchAsync(string keyword, System.Threading.CancellationTokenSource cancellation)
        {
            try
            {
                // Task.Delay throws when a newer keystroke cancels the source, which ends this
                // attempt before the delegate is called.
                if (_liveSearchDelay > TimeSpan.Zero) { await Task.Delay(_liveSearchDelay, cancellation.Token).ConfigureAwait(true); }
                // Covers a zero delay, and a cancel that arrives just as the delay completes.
                cancellation.Token.ThrowIfCancellationRequested();
                await SearchCoreAsync(keyword, cancellation.Token).ConfigureAwait(true);
            }
            catch (System.OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            finally
            {
                // A newer QueueLiveSearch may already have replaced the field, so it is cleared
                // only if it still refers to this source. This source is then disposed, and no
                // later CancelPendingSearch can reach it.
                if (ReferenceEquals(_pendingSearchCancellation, cancellation)) { _pendingSearchCancellation = null; }
                cancellation.Dispose();
            }
        }

        private async Task SearchCoreAsync(string keyword, System.Threading.CancellationToken cancellationToken)
        {
            // Captures this search's number. For example, live search 4 still awaiting the
            // delegate when explicit search 5 starts sees 4 != 5 on return and discards its
            // results.
            int version = ++_searchVersion;
            IsSearching = true;
            StatusText = "正在查找会员...";
            // Cancellation is swallowed silently. Any other failure puts its message in the
            // status, but only if no newer search has started. Only the newest search clears
            // IsSearching, so an older one that finishes cannot re-enable the command while a
            // newer one runs.
            try
            {
                IReadOnlyList<MemberCustomer> result = await _search(keyword, cancellationToken).ConfigureAwait(true);
                // Drops overtaken or cancelled results so the list always reflects the newest
                // keyword.
                if (version != _searchVersion || cancellationToken.IsCancellationRequested) { return; }
                Results.Clear();
                foreach (MemberCustomer member in result) { Results.Add(member); }
                StatusText = Results.Count == 0 ? "暂无匹配会员，请更换手机号、姓名或卡号。" : "找到 " + Results.Count + " 个会员，请选择。";
            }
            catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception ex) { if (version == _searchVersion) { StatusText = "会员查询失败：" + ex.Message; } }
            finally { if (version == _searchVersion) { IsSearching = false; } }
        }

        /// <summary>
        /// Detaches the field before cancelling, so the cancelled task's finally block sees a
        /// different reference and leaves the field alone; that task disposes the source, not this
        /// method.
        /// </summary>
        private void CancelPendingSearch()
        {
            System.Threading.CancellationTokenSource previous = _pendingSearchCancellation;
            _pendingSearchCancellation = null;
            if (previous != null) { previous.Cancel(); }
        }

        /// <summary>
        /// Counts digits and allows space, plus, hyphen and parentheses as separators; any other
        /// character fails. "+1 (555) 010-0199" has 11 digits and passes, while "555-12" has only 5
        /// and fails.
        /// </summary>
        private static bool LooksLikePhoneNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { return false; }
            int digits = 0;
            foreach (char next in value)
            {
                if (char.IsDigit(next)) { digits++; continue; }
                if (next == ' ' || next == '+' || next == '-' || next == '(' || next == ')') { continue; }
                return false;
            }
            return digits >= 7;
        }
    }
    public partial class MemberPickerWindow : System.Windows.Window
    {
        private readonly MemberPickerViewModel _viewModel;
        /// <summary>
        /// Optional delegate taking a name and a phone; when it is null the quick-add button only
        /// shows a warning.
        /// </summary>
        private readonly Func<string, string, Task<MemberCustomer>> _createMember;
        public MemberPickerWindow(MemberPickerViewModel viewModel, Func<string, string, Task<MemberCustomer>> createMember = null)
        {
            _viewModel = viewModel;
            _createMember = createMember;
            InitializeComponent();
            // Set after InitializeComponent so the SearchText, StatusText and Results bindings
            // resolve against the view model.
            DataContext = viewModel;
        }

        /// <summary>
        /// Assigned only together with a true DialogResult, so it stays null when the dialog is
        /// cancelled.
        /// </summary>
        public MemberCustomer SelectedMember { get; private set; }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            SearchBox.Focus();
            // Puts the caret at the end so pre-filled text can be extended directly.
            SearchBox.CaretIndex = SearchBox.Text.Length;
        }

        private async void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return) { return; }
            // Marking the key handled stops the window-level Return handler from running a second
            // search.
            e.Handled = true;
            await ExecuteSearchAsync();
        }

        private async void OnQuickSearch(object sender, System.Windows.RoutedEventArgs e)
        {
            await ExecuteSearchAsync();
        }

        private async Task ExecuteSearchAsync()
        {
            // Disabled while awaiting so a second click cannot start an overlapping explicit
            // search; the finally block restores it even on failure.
            SearchButton.IsEnabled = false;
            bool focusResults = false;
            try
            {
                MemberCustomer single = await _viewModel.SearchAndSelectSingleAsync();
                // A single phone match closes the dialog at once; the finally block still runs
                // while the window closes.
                if (single != null) { CompleteSelection(single); return; }
                SelectButton.IsEnabled = _viewModel.Results.Count > 0;
                // Preselects the first result so Return or Select picks it without the mouse.
                if (_viewModel.Results.Count > 0) { MemberList.SelectedIndex = 0; focusResults = true; }
            }
            finally
            {
                SearchButton.IsEnabled = true;
                if (focusResults) { MemberList.Focus(); } else { SearchBox.Focus(); }
            }
        }

        private void OnNumpadDigit(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            // The digit comes from the button's Tag; a sender without a string Tag adds nothing.
            string text = button == null ? string.Empty : button.Tag as string;
            if (string.IsNullOrEmpty(text)) { return; }
            // Changing the TextBox text pushes through the SearchText binding, so numpad input
            // triggers the same live search as typing.
            SearchBox.Text += text;
            SearchBox.CaretIndex = SearchBox.Text.Length;
            SearchBox.Focus();
        }

        private void OnNumpadBackspace(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SearchBox.Text.Length > 0) { SearchBox.Text = SearchBox.Text.Substring(0, SearchBox.Text.Length - 1); SearchBox.CaretIndex = SearchBox.Text.Length; }
            SearchBox.Focus();
            e.Handled = true;
        }

        private void OnNumpadClear(object sender, System.Windows.RoutedEventArgs e)
        {
            SearchBox.Clear();
            SearchBox.Focus();
            e.Handled = true;
        }

        private void OnMemberSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Select stays enabled only while a member is highlighted; ExecuteSearchAsync also
            // sets it from the result count.
            SelectButton.IsEnabled = MemberList.SelectedItem is MemberCustomer;
        }

        private void OnMemberDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Select();
        }

        private void OnSelect(object sender, System.Windows.RoutedEventArgs e)
        {
            Select();
        }

        private void Select()
        {
            MemberCustomer member = MemberList.SelectedItem as MemberCustomer;
            // With nothing highlighted, a single result counts as the choice.
            if (member == null && _viewModel.Results.Count == 1) { member = _viewModel.Results[0]; }
            if (member == null)
            {
                LocalizedMessageBox.Show(this, "请先选择一个会员。", "选择会员", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            CompleteSelection(member);
        }

        private void CompleteSelection(MemberCustomer member)
        {
            SelectedMember = member;
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private async void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; DialogResult = false; return; }
            // Return inside a text box is left to that box; the search box has its own handler for
            // it.
            if (e.Key != System.Windows.Input.Key.Return || System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) { return; }
            e.Handled = true;
            // Elsewhere, Return selects the highlighted member, and with nothing highlighted it
            // searches.
            if (MemberList.SelectedItem is MemberCustomer) { Select(); }
            else { await ExecuteSearchAsync(); }
        }

        private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnQuickAdd(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_createMember == null)
            {
                LocalizedMessageBox.Show(this, "新建会员服务不可用。", "快速新建会员", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Opens an owned, nested dialog; a member it creates becomes this picker's selection
            // and closes the picker as well.
            MemberQuickAddWindow window = new MemberQuickAddWindow(_createMember) { Owner = this };
            if (window.ShowDialog() == true && window.CreatedMember != null) { CompleteSelection(window.CreatedMember); }
        }
    }

    public partial class MemberQuickAddWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the trimmed name and phone and returns the created member; a thrown error is shown
        /// in StatusText and the dialog stays open.
        /// </summary>
        private readonly Func<string, string, Task<MemberCustomer>> _create;
        private string _phoneText = string.Empty;
        private string _statusText = string.Empty;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public MemberQuickAddWindow(Func<string, string, Task<MemberCustomer>> create)
        {
            _create = create ?? throw new ArgumentNullException("create");
            InitializeComponent();
            // The window is its own binding source for PhoneText and StatusText.
            DataContext = this;
        }

        public string PhoneText
        {
            get { return _phoneText; }
            // Null becomes empty, and a notification is raised only on a real change.
            set { if (_phoneText != (value ?? string.Empty)) { _phoneText = value ?? string.Empty; OnPropertyChanged("PhoneText"); } }
        }
        public string StatusText
        {
            get { return _statusText; }
            private set { if (_statusText != (value ?? string.Empty)) { _statusText = value ?? string.Empty; OnPropertyChanged("StatusText"); } }
        }
        public MemberCustomer CreatedMember { get; private set; }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) { handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            NameBox.Focus();
        }

        private async void OnSave(object sender, System.Windows.RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            string phone = (PhoneText ?? string.Empty).Trim();
            // The phone check only looks at length: any seven or more characters after trimming
            // pass, e.g. "1234567". The name only has to be non-blank.
            if (string.IsNullOrWhiteSpace(name) || phone.Length < 7) { StatusText = "请填写会员姓名和正确的手机号。"; return; }
            // Disabled during the await so Enter or a second click cannot create the member twice.
            SaveButton.IsEnabled = false;
            StatusText = "正在创建会员...";
            // DialogResult is set only after a successful create, so an error keeps the window
            // open for a retry.
            try { CreatedMember = await _create(name, phone); DialogResult = true; }
            catch (Exception ex) { CreatedMember = null; StatusText = "创建会员失败：" + ex.Message; }
            finally { SaveButton.IsEnabled = true; }
        }

        private void OnCancel(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; }
    }

    public sealed class MerchantProfileStore
    {
        /// <summary>
        /// The absolute directory holding one JSON file per merchant.
        /// </summary>
        private readonly string _directory;

        public MerchantProfileStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) { throw new ArgumentException("Merchant profile directory is required.", "directory"); }
            // Resolved to a full path once so later file names do not depend on the current
            // directory; CreateDirectory does nothing if the folder already exists.
            _directory = System.IO.Path.GetFullPath(directory);
            System.IO.Directory.CreateDirectory(_directory);
        }

        /// <summary>
        /// Returns null for a missing file, a file that fails to read or parse, or one whose stored
        /// id differs by ordinal compare, so callers see every problem as "no profile".
        /// </summary>
        public MerchantProfile Load(string merchantId)
        {
            string path = PathFor(merchantId);
            try
            {
                if (!System.IO.File.Exists(path)) { return null; }
                ProfileDto dto = Newtonsoft.Json.JsonConvert.DeserializeObject<ProfileDto>(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (dto == null || !string.Equals(dto.MerchantId, merchantId, StringComparison.Ordinal)) { return null; }
                return dto.ToProfile();
            }
            catch { return null; }
        }

        public void Save(MerchantProfile profile)
        {
            if (profile == null) { throw new ArgumentNullException("profile"); }
            string path = PathFor(profile.MerchantId);
            // A unique temporary name beside the target, so the complete JSON is written before
            // the real file is replaced.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block deletes the temporary file when a step failed and ignores errors
            // while doing so; after a successful Move that file no longer exists.
            try
            {
                // Written as UTF-8 without a byte-order mark, which Load reads back as UTF-8.
                System.IO.File.WriteAllText(temporaryPath, Newtonsoft.Json.JsonConvert.SerializeObject(ProfileDto.From(profile)), new System.Text.UTF8Encoding(false));
                // File.Move needs the destination to be absent, so an existing file is replaced in
                // one step instead.
                if (System.IO.File.Exists(path)) { System.IO.File.Replace(temporaryPath, path, null); }
                else { System.IO.File.Move(temporaryPath, path); }
            }
            finally { try { if (System.IO.File.Exists(temporaryPath)) { System.IO.File.Delete(temporaryPath); } } catch { } }
        }

        /// <summary>
        /// Builds the SHA-256 of the UTF-8 id as 64 lowercase hex characters plus ".json", so any
        /// id gives a fixed-length name with no path characters. Null and empty ids share one file.
        /// </summary>
        private string PathFor(string merchantId)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(merchantId ?? string.Empty));
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte part in hash) { text.Append(part.ToString("x2")); }
                return System.IO.Path.Combine(_directory, text + ".json");
            }
        }

        /// <summary>
        /// The private JSON shape. Its property names are the field names in the file, so renaming
        /// one leaves that field unread in files already saved.
        /// </summary>
        private sealed class ProfileDto
        {
            public string MerchantId { get; set; }
            public string ShopName { get; set; }
            public string ShopNameUyghur { get; set; }
            public string OwnerName { get; set; }
            public string Phone { get; set; }
            public string CompanyPhone { get; set; }
            public string Address { get; set; }
            public static ProfileDto From(MerchantProfile profile)
            {
                return new ProfileDto { MerchantId = profile.MerchantId, ShopName = profile.ShopName, ShopNameUyghur = profile.ShopNameUyghur, OwnerName = profile.OwnerName, Phone = profile.Phone, CompanyPhone = profile.CompanyPhone, Address = profile.Address };
            }
            public MerchantProfile ToProfile() { return new MerchantProfile(MerchantId, ShopName, ShopNameUyghur, OwnerName, Phone, CompanyPhone, Address); }
        }
    }
}
