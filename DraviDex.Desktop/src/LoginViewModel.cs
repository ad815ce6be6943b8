/*
 * Drives a two-step sign-in. A merchant code is confirmed locally, then the phone and password are
 * passed with it to the injected login delegate. ContinueToCredentials, BackToMerchant and
 * RestoreSavedIdentity all change the single _credentialsStep flag and raise both step properties,
 * so the two step panels never show together. LoginAsync holds IsBusy for the whole call, which
 * disables LoginCommand. On success it hands the session to SaveSession, then to the optional
 * identity saver, then to onSuccess, in that order. Exceptions from that sequence are caught and
 * turned into ErrorText, and the current step is left unchanged.
 */
using DraviDex.Api;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DraviDex.Desktop
{
    /// <summary>
    /// Login flow matching the cashier UI: first asks for the store code, then the
    /// employee phone and password in the same window, before entering the POS shell.
    /// </summary>
    public sealed class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Called with the trimmed merchant code, the trimmed phone, the untrimmed password and a
        /// token that is never cancelled; its session goes to SaveSession and then _onSuccess.
        /// </summary>
        private readonly Func<string, string, string, CancellationToken, Task<LoginSession>> _login;
        private readonly Action<LoginSession> _onSuccess;
        /// <summary>
        /// Optional; when null, nothing is stored after a successful sign-in.
        /// </summary>
        private readonly Action<string, string> _saveLoginIdentity;

        private bool _isBusy;
        /// <summary>
        /// Backs both step properties. It is false at construction, so the window opens on the
        /// merchant step unless RestoreSavedIdentity runs first.
        /// </summary>
        private bool _credentialsStep;
        private string _merchantId = string.Empty;
        private string _phone = string.Empty;
        private string _password = string.Empty;
        private string _errorText = string.Empty;

        public LoginViewModel(
            Func<string, string, string, CancellationToken, Task<LoginSession>> login,
            Action<LoginSession> onSuccess,
            Action<LoginSession> saveSession,
            UpdateViewModel? update = null,
            Action<string, string>? saveLoginIdentity = null,
            string? savedPhone = "")
        {
            _login = login ?? throw new ArgumentNullException(nameof(login));
            _onSuccess = onSuccess ?? throw new ArgumentNullException(nameof(onSuccess));
            if (saveSession == null) throw new ArgumentNullException(nameof(saveSession));

            ContinueCommand = new RelayCommand(ContinueToCredentials);
            BackCommand = new RelayCommand(BackToMerchant);
            // The can-execute check reads IsBusy, and the IsBusy setter re-raises it, so a second
            // submit is refused while a login runs.
            LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
            SaveSession = saveSession;
            _saveLoginIdentity = saveLoginIdentity;

            // Remember the last employee phone on this device, but never persist
            // the password.
            Phone = savedPhone ?? string.Empty;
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
                // Notifications and the can-execute refresh happen only when SetProperty reports a
                // change, so setting the same value twice raises nothing.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsMerchantStep));
                    OnPropertyChanged(nameof(IsCredentialsStep));
                    ((AsyncRelayCommand)LoginCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>True while the store code is being entered.</summary>
        public bool IsMerchantStep => !_credentialsStep;

        /// <summary>True once the store code has been confirmed and the employee credentials are shown.</summary>
        public bool IsCredentialsStep => _credentialsStep;

        public ICommand ContinueCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand LoginCommand { get; }
        public Action<LoginSession> SaveSession { get; }
        public UpdateViewModel? Update { get; }

        public string VersionText
        {
            get
            {
                var informationalVersion = typeof(LoginViewModel).Assembly
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                    .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault();
                if (informationalVersion != null && !string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion))
                {
                    return $"Version {informationalVersion.InformationalVersion.Split('+')[0]}";
                }

                var version = typeof(LoginViewModel).Assembly.GetName().Version;
                return version == null
                    ? "Version unknown"
                    : $"Version {version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Confirms the store code and moves to the employee credentials step.
        /// An empty store code is rejected locally.
        /// </summary>
        public void ContinueToCredentials()
        {
            // A whitespace-only code counts as empty. The code is stored untrimmed and is trimmed
            // only when LoginAsync sends it.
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

        /// <summary>Returns to the store code step without losing the entered code.</summary>
        public void BackToMerchant()
        {
            ErrorText = string.Empty;
            _credentialsStep = false;
            OnPropertyChanged(nameof(IsMerchantStep));
            OnPropertyChanged(nameof(IsCredentialsStep));
        }

        /// <summary>
        /// Restores the last merchant code / phone on this device so the cashier
        /// lands on the saved step instead of an empty couple of boxes.
        /// </summary>
        public void RestoreSavedIdentity(string? merchantId, string? phone)
        {
            MerchantId = merchantId ?? string.Empty;
            Phone = phone ?? string.Empty;
            ErrorText = string.Empty;
            // A non-blank merchant code skips straight to the credentials step; a saved phone
            // alone does not change the step.
            _credentialsStep = !string.IsNullOrWhiteSpace(MerchantId);
            OnPropertyChanged(nameof(IsMerchantStep));
            OnPropertyChanged(nameof(IsCredentialsStep));
        }

        public async Task LoginAsync()
        {
            // The phone is rejected when blank, but the password only when empty, because the
            // password is sent untrimmed and spaces may belong to it. The merchant code is not
            // checked again here.
            if (string.IsNullOrWhiteSpace(Phone) || string.IsNullOrEmpty(Password))
            {
                ErrorText = "请输入员工手机号和密码。";
                return;
            }

            IsBusy = true;
            ErrorText = string.Empty;
            try
            {
                // Since the token is never cancelled, a TaskCanceledException below can only come
                // from inside _login. ConfigureAwait(true) resumes on the UI thread, which the
                // property changes and callbacks after the await rely on.
                var session = await _login(MerchantId.Trim(), Phone.Trim(), Password, CancellationToken.None)
                    .ConfigureAwait(true);
                // If SaveSession or the identity saver throws, the general catch shows that
                // message and _onSuccess is never reached.
                SaveSession(session);
                // The employee phone is remembered on this device so the cashier does
                // not retype it; the password is never persisted.
                _saveLoginIdentity?.Invoke(MerchantId, Phone);
                // Clearing Password also empties the PasswordBox through the window's
                // PropertyChanged handler.
                Password = string.Empty;
                _onSuccess(session);
            }
            catch (DraviDexApiException ex)
            {
                // Keep the step (merchant / credentials) so the cashier can fix the
                // offending field instead of retyping both boxes from scratch.
                ErrorText = $"登录失败：{ex.Message}";
                Password = string.Empty;
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // The password is kept after network errors and timeouts, so the cashier can retry
                // without retyping it.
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
                // Runs after success and after every caught failure, so LoginCommand becomes
                // available again.
                IsBusy = false;
            }
        }
    }
}
