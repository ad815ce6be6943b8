/*
 * Holds the state behind the points mall: the current member and balance, the redeemable goods and
 * the selection, and the text fields for quantity, grant amount and remark. LoadAsync fetches the
 * member's balance and the goods from the service. RedeemAsync and GrantAsync validate input and
 * call the service with the member and employee identity, then update the balance and a status
 * line. IsBusy drives CanRedeem and CanGrant, which the window binds to button enablement. Service
 * failures never propagate out of these methods; they become status text.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    /// <summary>
    /// 收银端积分商城视图模型。负责积分商品、实时积分、会员兑换和员工赠送。
    /// </summary>
    public sealed class PointsMallViewModel : ObservableObject
    {
        private readonly PointsMallService _service;
        /// <summary>
        /// This field is not readonly because SetMember replaces it; the service calls read it
        /// directly.
        /// </summary>
        private string _memberId;
        private readonly string _employeeId;
        private readonly string _employeeName;
        private PointsMallGoods _selectedGoods;
        private string _memberName;
        private string _memberPhone;
        private int _points;
        private bool _isBusy;
        /// <summary>
        /// Quantity starts at 1 so a redeem works without typing a number.
        /// </summary>
        private string _quantityText = "1";
        private string _grantPointsText = string.Empty;
        /// <summary>
        /// This is also the fallback remark GrantAsync sends when the remark is blank.
        /// </summary>
        private string _remark = "POS收银台赠送";
        private string _statusText = string.Empty;

        public PointsMallViewModel(
            PointsMallService service,
            string memberId,
            string memberName,
            string memberPhone,
            string employeeId,
            string employeeName)
        {
            _service = service
                ?? throw new ArgumentNullException(nameof(service));
            _memberId = memberId ?? string.Empty;
            _memberName = memberName ?? string.Empty;
            _memberPhone = memberPhone ?? string.Empty;
            _employeeId = employeeId ?? string.Empty;
            _employeeName = employeeName ?? string.Empty;
            Goods = new ObservableCollection<PointsMallGoods>();
        }

        public ObservableCollection<PointsMallGoods> Goods { get; }

        public string MemberId
        {
            get { return _memberId; }
            // Null is stored as an empty string so the service is never handed a null member id.
            private set { SetProperty(ref _memberId, value ?? string.Empty); }
        }

        public PointsMallGoods SelectedGoods
        {
            get { return _selectedGoods; }
            set
            {
                // Changing the selection refreshes the title, the cost and the redeem-enabled
                // state, all of which derive from it.
                if (SetProperty(ref _selectedGoods, value))
                {
                    OnPropertyChanged(nameof(SelectedGoodsTitle));
                    OnPropertyChanged(nameof(SelectedGoodsCostText));
                    OnPropertyChanged(nameof(CanRedeem));
                }
            }
        }

        public string SelectedGoodsTitle =>
            SelectedGoods == null ? "请选择兑换商品" : SelectedGoods.Name;

        public string SelectedGoodsCostText =>
            SelectedGoods == null
                ? "-"
                : SelectedGoods.PointsRequired + " 积分";

        public string MemberName
        {
            get { return _memberName; }
            private set { SetProperty(ref _memberName, value); }
        }

        public string MemberPhone
        {
            get { return _memberPhone; }
            private set { SetProperty(ref _memberPhone, value); }
        }

        public int Points
        {
            get { return _points; }
            private set
            {
                if (SetProperty(ref _points, value))
                    OnPropertyChanged(nameof(PointsText));
            }
        }

        public string PointsText => "当前积分：" + Points;

        public string QuantityText
        {
            get { return _quantityText; }
            // The editable text setters all turn null into an empty string, so validation and
            // trimming below always see a string.
            set { SetProperty(ref _quantityText, value ?? string.Empty); }
        }

        public string GrantPointsText
        {
            get { return _grantPointsText; }
            set { SetProperty(ref _grantPointsText, value ?? string.Empty); }
        }

        public string Remark
        {
            get { return _remark; }
            set { SetProperty(ref _remark, value ?? string.Empty); }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                // A busy change re-raises both button-enabled states.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(CanRedeem));
                    OnPropertyChanged(nameof(CanGrant));
                }
            }
        }

        public bool CanRedeem => !IsBusy && SelectedGoods != null;

        public bool CanGrant => !IsBusy;

        public async Task LoadAsync()
        {
            // A load already in progress makes this call a no-op rather than a second fetch.
            if (IsBusy)
                return;

            IsBusy = true;
            StatusText = "正在加载积分商城...";
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the bound property setters
                // and the observable collection updates below need.
                PointsMemberBalance balance = await _service
                    .GetMemberAsync(_memberId)
                    .ConfigureAwait(true);
                // A blank name or phone from the service keeps the value already held from the
                // constructor or SetMember.
                MemberName = string.IsNullOrWhiteSpace(balance.Name)
                    ? _memberName
                    : balance.Name;
                MemberPhone = string.IsNullOrWhiteSpace(balance.Phone)
                    ? _memberPhone
                    : balance.Phone;
                Points = balance.Points;

                // The list is cleared before the goods are fetched, so if GetGoodsAsync fails the
                // list stays empty while the balance is already refreshed.
                Goods.Clear();
                foreach (PointsMallGoods goods in await _service.GetGoodsAsync().ConfigureAwait(true))
                    Goods.Add(goods);

                // The first item is preselected so redeem is enabled right after loading; an empty
                // list clears the selection.
                SelectedGoods = Goods.Count > 0 ? Goods[0] : null;
                StatusText = Goods.Count == 0
                    ? "暂无兑换商品。"
                    : "共有 " + Goods.Count + " 件兑换商品。";
            }
            catch (Exception exception)
            {
                // Only the message is shown; fields already updated before the failure keep their
                // new values.
                StatusText = "积分商城加载失败：" + exception.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void SetMember(MemberCustomer member)
        {
            if (member == null)
                throw new ArgumentNullException(nameof(member));

            // Only local state changes here; the caller must run LoadAsync afterwards to fetch the
            // new member's balance and goods, as the window does.
            MemberId = member.Id;
            MemberName = member.Name;
            MemberPhone = member.Phone;
            Points = member.Points;
            StatusText = "已切换会员，正在读取积分信息...";
        }

        public async Task<bool> RedeemAsync()
        {
            // This check also refuses while busy, and reports the missing-selection message in
            // that case too.
            if (!CanRedeem)
            {
                StatusText = "请选择兑换商品。";
                return false;
            }

            int quantity;
            // Only invariant-culture integers are accepted, so "2" passes while "1.5", "0" or "-1"
            // are refused.
            if (!int.TryParse(QuantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) || quantity <= 0)
            {
                StatusText = "兑换数量必须大于 0。";
                return false;
            }

            IsBusy = true;
            StatusText = "正在兑换...";
            try
            {
                int balance = await _service.RedeemAsync(
                        _memberId,
                        SelectedGoods.Id,
                        quantity,
                        _employeeId,
                        _employeeName)
                    .ConfigureAwait(true);
                // A negative return leaves Points unchanged; the reload below fetches the balance
                // again either way.
                if (balance >= 0)
                    Points = balance;
                StatusText = "兑换成功，商品已自动核销。";
                // Busy must be cleared first, because LoadAsync returns immediately while IsBusy
                // is true.
                IsBusy = false;
                await LoadAsync().ConfigureAwait(true);
                // LoadAsync overwrites StatusText with its goods count, so the success message is
                // set again afterwards; the finally block clears busy once more.
                StatusText = "兑换成功，商品已自动核销。";
                return true;
            }
            catch (Exception exception)
            {
                StatusText = "兑换失败：" + exception.Message;
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task<bool> GrantAsync()
        {
            int points;
            // Grant needs no selected goods and only the points text is validated; for example,
            // "100" passes while "0" or "abc" fails.
            if (!int.TryParse(GrantPointsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out points) || points <= 0)
            {
                StatusText = "赠送积分必须大于 0。";
                return false;
            }

            IsBusy = true;
            StatusText = "正在赠送积分...";
            try
            {
                // A blank remark falls back to the default; otherwise the remark is sent trimmed.
                int balance = await _service.GrantPointsAsync(
                        _memberId,
                        points,
                        string.IsNullOrWhiteSpace(Remark)
                            ? "POS收银台赠送"
                            : Remark.Trim(),
                        _employeeId,
                        _employeeName)
                    .ConfigureAwait(true);
                // Unlike redeem, the returned balance is applied as is and no reload follows.
                Points = balance;
                StatusText = "成功赠送 " + points + " 积分。";
                // Clearing the amount after success makes an immediate second click fail
                // validation instead of granting again; on failure the text stays for a retry.
                GrantPointsText = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                StatusText = "赠送失败：" + exception.Message;
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
