/*
 * Wires the catalog window to its view model and builds the options for the category filters. The
 * window shows cached goods as soon as it is created and leaves syncing to the refresh command.
 * Build turns a goods list into top-level options, and BuildSecondary into the options under one
 * top category. Each list starts with an all option whose empty id the view model treats as no
 * filter.
 */
using System.Linq;
using DraviDex.Data;

namespace DraviDex.Desktop
{
public partial class CatalogWindow
{
    public CatalogWindow(CatalogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Runs after DataContext is set so the bound lists fill from the cache. The call reads the
        // repository synchronously.
        viewModel.LoadCached();
    }
}

public sealed class CategoryFilterOption
{
    public const string UncategorizedId = "__uncategorized__";
    /// <summary>
    /// This option is added only when Build gets a positive comboCount.
    /// </summary>
    public const string ComboCategoryId = "__cysatix_combo_bundles__";

    public CategoryFilterOption(string id, string name, int count)
    {
        Id = id ?? string.Empty;
        Name = name ?? string.Empty;
        Count = count;
    }

    public string Id { get; }
    public string Name { get; }
    public int Count { get; }

    public static System.Collections.Generic.IReadOnlyList<CategoryFilterOption> Build(
        System.Collections.Generic.IEnumerable<CachedGoods> goods,
        int comboCount = 0)
    {
        // Example: goods in category 1 with sort order 2, goods in category 2 with sort order 1,
        // and one item with a blank category give all (3), then category 2, then category 1, then
        // uncategorized last.
        var items = (goods ?? System.Linq.Enumerable.Empty<CachedGoods>()).ToList();
        var result = new System.Collections.Generic.List<CategoryFilterOption>
        {
            new CategoryFilterOption(string.Empty, "全部商品", items.Count),
        };
        if (comboCount > 0)
            result.Add(new CategoryFilterOption(ComboCategoryId, "套装商品", comboCount));
        // Blank top category ids share one group. Grouping is ordinal on the id. Names only break
        // ties on sort order and supply the label, which falls back to the uncategorized label.
        result.AddRange(items
            .GroupBy(item => string.IsNullOrWhiteSpace(item.TopCategoryId) ? UncategorizedId : item.TopCategoryId)
            .OrderBy(group => group.Key == UncategorizedId ? 1 : 0)
            .ThenBy(group => group.Min(item => item.TopCategorySortOrder))
            .ThenBy(
                group => group.Select(item => item.TopCategoryName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty,
                System.StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new CategoryFilterOption(
                group.Key,
                group.Key == UncategorizedId
                    ? "未分类"
                    : group.Select(item => item.TopCategoryName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))
                        ?? "未分类",
                group.Count())));
        return result;
    }

    public static System.Collections.Generic.IReadOnlyList<CategoryFilterOption> BuildSecondary(
        System.Collections.Generic.IEnumerable<CachedGoods> goods,
        string topCategoryId)
    {
        // Matches the top id exactly, so blank top ids are not merged here and UncategorizedId
        // selects nothing.
        var inTopCategory = (goods ?? System.Linq.Enumerable.Empty<CachedGoods>())
            .Where(item => string.Equals(item.TopCategoryId, topCategoryId, System.StringComparison.Ordinal))
            .ToList();
        if (inTopCategory.Count == 0)
            return System.Array.Empty<CategoryFilterOption>();

        var result = new System.Collections.Generic.List<CategoryFilterOption>
        {
            new CategoryFilterOption(string.Empty, "全部二级类型", inTopCategory.Count),
        };
        // Goods whose category is blank or equals their top category count toward the all option
        // but get no option of their own.
        var secondary = inTopCategory
            .Where(item => !string.IsNullOrWhiteSpace(item.CategoryId)
                           && !string.Equals(item.CategoryId, item.TopCategoryId, System.StringComparison.Ordinal))
            .GroupBy(item => item.CategoryId)
            .OrderBy(group => group.Min(item => item.TopCategorySortOrder))
            .ThenBy(
                group => group.Select(item => item.CategoryName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty,
                System.StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new CategoryFilterOption(
                group.Key,
                group.Select(item => item.CategoryName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "未分类",
                group.Count()))
            .ToList();

        // Returns empty unless at least one real secondary category exists, so a list with only
        // the all option is never returned.
        if (secondary.Count == 0)
            return System.Array.Empty<CategoryFilterOption>();

        result.AddRange(secondary);
        return result;
    }
}
}
