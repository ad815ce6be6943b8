/*
 * Wraps one action button for display and for the button settings list. It combines a fixed
 * definition with a user preference object, writing IsVisible and SortOrder straight back to that
 * object. It listens to the cashier view model to keep its label and permission state current.
 * Required buttons stay visible whatever is set.
 */
using System;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace DraviDex.Desktop
{
    public sealed class PosActionButtonViewModel : ObservableObject
    {
        private readonly CashierViewModel _cashier;
        private readonly PosActionButtonPreference _preference;
        private bool _isVisible;
        private bool _isPermissionGranted;
        private int _sortOrder;
        private bool _canMoveUp;
        private bool _canMoveDown;

        /// <summary>
        /// Subscribes to the cashier's PropertyChanged, so the cashier holds a reference to this
        /// object until Detach is called. A null cashier is allowed; the label then comes from the
        /// definition and permission never refreshes.
        /// </summary>
        internal PosActionButtonViewModel(PosActionButtonDefinition definition, PosActionButtonPreference preference, CashierViewModel cashier, bool isPermissionGranted)
        {
            Definition = definition ?? throw new ArgumentNullException("definition");
            _preference = preference ?? throw new ArgumentNullException("preference");
            _cashier = cashier;
            _isVisible = definition.IsRequired || preference.IsVisible;
            _isPermissionGranted = isPermissionGranted;
            _sortOrder = preference.SortOrder;
            if (_cashier != null)
            {
                _cashier.PropertyChanged += OnCashierPropertyChanged;
            }
        }

        public PosActionButtonDefinition Definition { get; }
        public string Key => Definition.Key;
        /// <summary>
        /// Only the button with key "resume" takes its text from the cashier, which is why
        /// held-order property changes raise Label.
        /// </summary>
        public string Label => Key == "resume" && _cashier != null ? _cashier.HeldOrderButtonText : Definition.Label;
        public string IconText => Definition.IconKind;
        /// <summary>
        /// Falls back to a fixed icon when the definition's icon name is not a PackIconKind member.
        /// </summary>
        public PackIconKind IconKind { get { PackIconKind iconKind; return Enum.TryParse(Definition.IconKind, out iconKind) ? iconKind : (PackIconKind)1771; } }
        public string Accent => Definition.Accent;
        public bool IsRequired => Definition.IsRequired;

        public bool IsPermissionGranted
        {
            get => _isPermissionGranted;
            private set { if (SetProperty(ref _isPermissionGranted, value)) { OnPropertyChanged("IsEnabled"); OnPropertyChanged("PermissionText"); } }
        }

        public bool IsEnabled => IsPermissionGranted;

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Required buttons ignore false. The preference is updated only when the stored
                // value actually changes.
                bool effective = IsRequired || value;
                if (SetProperty(ref _isVisible, effective))
                {
                    _preference.IsVisible = effective;
                    OnPropertyChanged("StatusText");
                    OnPropertyChanged("StatusColor");
                    OnPropertyChanged("CanToggle");
                }
            }
        }

        public bool CanToggle => !IsRequired && IsPermissionGranted;
        /// <summary>
        /// Set by the owning list when buttons are reordered; the new value goes straight into the
        /// preference.
        /// </summary>
        public int SortOrder { get => _sortOrder; internal set { if (SetProperty(ref _sortOrder, value)) { _preference.SortOrder = value; } } }
        public string StatusText => IsRequired ? "必用" : (IsVisible ? "显示" : "已取消");
        public string StatusColor => IsRequired ? "#FF6B7280" : (IsVisible ? "#FF168A55" : "#FFD14343");
        public string PermissionText => IsPermissionGranted ? "当前账号允许使用" : "当前账号无权限";
        public bool CanMoveUp { get => _canMoveUp; set => SetProperty(ref _canMoveUp, value); }
        public bool CanMoveDown { get => _canMoveDown; set => SetProperty(ref _canMoveDown, value); }

        public void RefreshPermission()
        {
            if (_cashier == null)
            {
                return;
            }

            IsPermissionGranted = Definition.HasPermission(_cashier);
        }

        public void Detach()
        {
            if (_cashier != null)
            {
                _cashier.PropertyChanged -= OnCashierPropertyChanged;
            }
        }

        /// <summary>
        /// Any cashier property change rechecks permission, not only the label-related ones.
        /// IsPermissionGranted raises notifications only when the result flips.
        /// </summary>
        private void OnCashierPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "HeldOrderCount" || args.PropertyName == "HeldOrderButtonText")
            {
                OnPropertyChanged("Label");
            }
            RefreshPermission();
        }
    }
}
