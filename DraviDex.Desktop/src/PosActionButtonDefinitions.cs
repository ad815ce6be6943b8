/*
 * Defines the fixed set of cashier action buttons and merges it with staff-saved order and
 * visibility preferences. The catalog's array order is the default order and also the tie-breaker.
 * EnsurePreferences rewrites a preferences object so it holds exactly one entry per known button,
 * with required buttons forced visible and sort orders renumbered from 0. Build runs that
 * normalisation, then pairs every definition with its preference and the cashier's permission
 * result, and returns view models sorted by the saved order. Find looks up a definition by its
 * exact key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviDex.Desktop
{
    /// <summary>
    /// 单个自定义按钮的顺序和显示状态。
    /// </summary>
    public sealed class PosActionButtonPreference
    {
        /// <summary>
        /// The key is matched to a definition ordinally; blank keys are discarded during
        /// normalisation.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to visible so a new entry shows its button; required buttons are forced visible
        /// regardless of this flag.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// After EnsurePreferences this is the entry's position from 0 to n-1, with no gaps or
        /// duplicates.
        /// </summary>
        public int SortOrder { get; set; }
    }

    public sealed class PosActionButtonDefinition
    {
        public PosActionButtonDefinition(
            string key,
            string label,
            string iconKind,
            string accent,
            bool isRequired,
            Func<CashierViewModel, bool> hasPermission)
        {
            // The key is mandatory because preferences are matched by it; a missing label or icon
            // becomes empty, and a missing accent falls back to a fixed default colour string.
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Label = label ?? string.Empty;
            IconKind = iconKind ?? string.Empty;
            Accent = accent ?? "#FF64748B";
            IsRequired = isRequired;
            // Build evaluates the permission check against the current cashier.
            HasPermission = hasPermission
                ?? throw new ArgumentNullException(nameof(hasPermission));
        }

        public string Key { get; }
        public string Label { get; }
        public string IconKind { get; }
        public string Accent { get; }
        public bool IsRequired { get; }
        public Func<CashierViewModel, bool> HasPermission { get; }
    }

    public static class PosActionButtonCatalog
    {
        /// <summary>
        /// Array order is the default button order and breaks ties between equal saved orders. Keys
        /// must be distinct, or the same preference object would be listed twice and the dictionary
        /// in Build would throw.
        /// </summary>
        private static readonly IReadOnlyList<PosActionButtonDefinition>
            Definitions = new[]
            {
                new PosActionButtonDefinition(
                    "member", "会员", "AccountHeart", "#FFE91E63", false,
                    cashier => cashier.CanUseMember),
                new PosActionButtonDefinition(
                    "points_mall", "积分商城", "StorefrontOutline", "#FFFF6F00", false,
                    cashier => cashier.CanUsePointsMall),
                new PosActionButtonDefinition(
                    "points_redeem", "积分兑换", "GiftOpenOutline", "#FFE67700", false,
                    cashier => cashier.CanUsePointsMall),
                new PosActionButtonDefinition(
                    "grant_points", "赠送积分", "CardGiftcard", "#FF9C27B0", false,
                    cashier => cashier.CanGrantPoints),
                new PosActionButtonDefinition(
                    "discount", "优惠抹零", "SaleOutline", "#FFFB8C00", false,
                    cashier => cashier.CanUseDiscount),
                new PosActionButtonDefinition(
                    "wholesale", "批发客户", "StorefrontOutline", "#FFFF6F00", false,
                    cashier => cashier.CanUseWholesale),
                new PosActionButtonDefinition(
                    "quick_sale", "无码销售", "BarcodeOff", "#FFFF6F00", false,
                    cashier => cashier.CanUseQuickSale),
                new PosActionButtonDefinition(
                    "quick_sale_report", "无码报表", "FileChartOutline", "#FFFF6F00", false,
                    cashier => cashier.CanViewQuickSaleReport),
                new PosActionButtonDefinition(
                    "hold", "挂单", "PauseCircleOutline", "#FF4CAF50", false,
                    cashier => cashier.CanHoldOrder),
                new PosActionButtonDefinition(
                    "resume", "取单", "PlaylistPlay", "#FFFF9800", false,
                    cashier => cashier.CanOpenHeldOrders),
                new PosActionButtonDefinition(
                    "refresh_goods", "刷新商品",
                    "CloudDownloadOutline", "#FF1565C0", false,
                    cashier => cashier != null),
                new PosActionButtonDefinition(
                    "delete_line", "删行", "DeleteOutline", "#FFE53935", false,
                    cashier => cashier != null),
                new PosActionButtonDefinition(
                    "clear", "清空", "DeleteSweepOutline", "#FF757575", true,
                    cashier => cashier != null)
            };

        public static IReadOnlyList<PosActionButtonDefinition> All =>
            Definitions;

        public static void EnsurePreferences(PosUiPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));

            // A missing list is treated as empty, so every button gets a fresh default entry.
            if (preferences.ActionButtons == null)
                preferences.ActionButtons =
                    new List<PosActionButtonPreference>();

            // Null entries and blank keys are dropped, and only the first entry is kept for a key
            // saved more than once. Keys that match no definition also vanish, because only
            // definitions are iterated below.
            var existing = preferences.ActionButtons
                .Where(item => item != null &&
                               !string.IsNullOrWhiteSpace(item.Key))
                .GroupBy(item => item.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key,
                              group => group.First(),
                              StringComparer.Ordinal);
            var normalized =
                new List<Tuple<PosActionButtonDefinition, PosActionButtonPreference, int>>();
            for (int i = 0; i < Definitions.Count; i++)
            {
                PosActionButtonDefinition definition = Definitions[i];
                PosActionButtonPreference preference;
                // A button with no saved entry gets SortOrder 1000 plus its catalog index, so it
                // lands after entries already normalised from 0 and new buttons keep catalog
                // order; for example, index 13 gets 1013.
                if (!existing.TryGetValue(definition.Key, out preference))
                {
                    preference = new PosActionButtonPreference
                    {
                        Key = definition.Key,
                        IsVisible = true,
                        SortOrder = 1000 + i
                    };
                }
                // Required buttons, here only clear, cannot be hidden; other buttons keep their
                // saved flag.
                preference.IsVisible = definition.IsRequired ||
                                      preference.IsVisible;
                normalized.Add(Tuple.Create(definition, preference, i));
            }

            // List.Sort is unstable, so the catalog index is the explicit tie-breaker; for
            // example, two entries both at SortOrder 3 keep catalog order.
            normalized.Sort((left, right) =>
            {
                int order = left.Item2.SortOrder.CompareTo(right.Item2.SortOrder);
                return order != 0 ? order : left.Item3.CompareTo(right.Item3);
            });
            // The list is rebuilt from the kept preference objects, which are renumbered in place,
            // so stale, duplicate and unknown entries disappear and gaps close; for example, saved
            // orders 5, 9 and 1013 become 0, 1 and 2.
            preferences.ActionButtons = new List<PosActionButtonPreference>();
            for (int i = 0; i < normalized.Count; i++)
            {
                PosActionButtonPreference preference = normalized[i].Item2;
                preference.SortOrder = i;
                preferences.ActionButtons.Add(preference);
            }
        }

        public static List<PosActionButtonViewModel> Build(
            PosUiPreferences preferences,
            CashierViewModel cashier)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            if (cashier == null)
                throw new ArgumentNullException(nameof(cashier));

            // Normalising first guarantees every definition key is present exactly once, so the
            // indexer below cannot miss and ToDictionary cannot meet a duplicate.
            EnsurePreferences(preferences);
            var preferenceByKey =
                preferences.ActionButtons.ToDictionary(item => item.Key,
                                                       StringComparer.Ordinal);
            List<PosActionButtonViewModel> result = Definitions.Select(definition =>
            {
                PosActionButtonPreference preference = preferenceByKey[
                    definition.Key];
                // Every definition yields a view model, hidden or not, with the permission result
                // computed once here.
                return new PosActionButtonViewModel(
                    definition,
                    preference,
                    cashier,
                    definition.HasPermission(cashier));
            }).ToList();
            result.Sort((left, right) => left.SortOrder.CompareTo(right.SortOrder));
            return result;
        }

        public static PosActionButtonDefinition Find(string key)
        {
            // The match is ordinal and case-sensitive; an unknown or null key returns null.
            return Definitions.FirstOrDefault(definition =>
                string.Equals(definition.Key, key, StringComparison.Ordinal));
        }
    }
}
