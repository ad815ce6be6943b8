/*
 * Drives a two-step sign-in: a merchant id is entered first, then staff phone and password, and
 * LoginAsync passes all three to the injected login delegate. On success the session goes to the
 * save callback and then to the success callback. On failure, ErrorText gets a message chosen by
 * exception type. IsBusy disables the login command while a call runs, and the step flags tell the
 * view which panel to show.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public sealed class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// The injected login call takes merchant id, phone, password and a token; the session it
        /// returns is what gets saved and passed on.
        /// </summary>
        private readonly Func<string, string, string, CancellationToken, Task<LoginSession>> _login;
        private readonly Action<LoginSession> _onSuccess;
        private bool _isBusy;
        /// <summary>
        /// False shows the merchant step and true the credentials step; only ContinueToCredentials
        /// and BackToMerchant change it, and both raise the two step properties.
        /// </summary>
        private bool _credentialsStep;
        private string _merchantId = string.Empty;
        private string _phone = string.Empty;
        private string _password = string.Empty;
        private string _errorText = string.Empty;

        public LoginViewModel(Func<string, string, string, CancellationToken, Task<LoginSession>> login, Action<LoginSession> onSuccess, Action<LoginSession> saveSession, UpdateViewModel update = null)
        {
            _login = login ?? throw new ArgumentNullException(nameof(login));
            _onSuccess = onSuccess ?? throw new ArgumentNullException(nameof(onSuccess));
            if (saveSession == null) throw new ArgumentNullException(nameof(saveSession));
            ContinueCommand = new RelayCommand(ContinueToCredentials);
            BackCommand = new RelayCommand(BackToMerchant);
            // LoginCommand is enabled only while no login is running; the IsBusy setter re-raises
            // its CanExecuteChanged.
            LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
            SaveSession = saveSession;
            Update = update;
        }

        public string MerchantId
        {
            get => _merchantId;
            set => SetProperty(ref _merchantId, value);
        }

        public string Phone
        {
            get => _phone;
            set => SetProperty(ref _phone, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public string ErrorText
        {
            get => _errorText;
            private set => SetProperty(ref _errorText, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsMerchantStep));
                    OnPropertyChanged(nameof(IsCredentialsStep));
                    ((AsyncRelayCommand)LoginCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsMerchantStep => !_credentialsStep;

        public bool IsCredentialsStep => _credentialsStep;

        public ICommand ContinueCommand { get; }

        public ICommand BackCommand { get; }

        public ICommand LoginCommand { get; }

        public Action<LoginSession> SaveSession { get; }

        public UpdateViewModel Update { get; }

        public string VersionText
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "Version unknown" : $"Version {version.Major}.{version.Minor}.{version.Build}";
            }
        }

        public void ContinueToCredentials()
        {
            // Whitespace-only merchant ids are refused here; the value is trimmed only later, when
            // it is sent to the login call.
            if (string.IsNullOrWhiteSpace(MerchantId))
            {
                ErrorText = "请输入商户号。";
                return;
            }
            ErrorText = string.Empty;
            _credentialsStep = true;
            OnPropertyChanged(nameof(IsMerchantStep));
            OnPropertyChanged(nameof(IsCredentialsStep));
        }

        public void BackToMerchant()
        {
            ErrorText = string.Empty;
            _credentialsStep = false;
            OnPropertyChanged(nameof(IsMerchantStep));
            OnPropertyChanged(nameof(IsCredentialsStep));
        }

        public async Task LoginAsync()
        {
            // Phone is checked for whitespace but the password only for emptiness, so a password
            // of spaces is sent as typed; the merchant id is not rechecked.
            if (string.IsNullOrWhiteSpace(Phone) || string.IsNullOrEmpty(Password))
            {
                ErrorText = "请输入员工手机号和密码。";
                return;
            }

            IsBusy = true;
            ErrorText = string.Empty;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the setters below raise
                // change events there; the password is passed untrimmed.
                LoginSession session = await _login(MerchantId.Trim(), Phone.Trim(), Password, CancellationToken.None).ConfigureAwait(true);
                // The session is saved before the password is cleared and before _onSuccess runs;
                // an exception from either callback falls to the generic catch.
                SaveSession(session);
                Password = string.Empty;
                _onSuccess(session);
            }
            catch (DraviDexApiException ex)
            {
                ErrorText = $"登录失败：{ex.Message}";
                Password = string.Empty;
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // Network and timeout failures leave the password in place, so a retry needs no
                // retyping; API errors and other exceptions clear it.
                ErrorText = "网络连接失败，请检查网络后重试。";
            }
            catch (TaskCanceledException)
            {
                ErrorText = "登录超时，请检查网络后重试。";
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
                Password = string.Empty;
            }
            finally
            {
                // Reached on every outcome of the call, so the command is re-enabled once IsBusy
                // was set above.
                IsBusy = false;
            }
        }
    }
}
