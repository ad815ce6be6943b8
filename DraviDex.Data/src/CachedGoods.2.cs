/*
 * Holds one goods row as read from the local SQLite cache, with every value set once by the
 * constructor and exposed through get-only properties. GoodsCacheRepository builds these from
 * query rows and reads them back when it writes the cache.
 */
namespace DraviDex.Data;

/// <summary>Goods row read from the local cache. Immutable by design.</summary>
public sealed class CachedGoods
{
    /// <summary>
    /// A null goodsId throws, while a null name, barcode, unit or image URL becomes an empty
    /// string. Numbers and flags are stored as given with no range check, so negative stock or
    /// prices are accepted. Callers that omit the last two arguments get a box price of 0 and a
    /// non-weighing item.
    /// </summary>
    public CachedGoods(
        string goodsId, string name, string barcode,
        decimal stock, decimal sellingPrice, decimal memberPrice,
        decimal wholesalePrice, string unit, string imageUrl,
        bool isBoxable, int boxQty, decimal boxPrice = 0m, bool isWeighing = false)
    {
        GoodsId = goodsId ?? throw new System.ArgumentNullException(nameof(goodsId));
        Name = name ?? string.Empty;
        Barcode = barcode ?? string.Empty;
        Stock = stock;
        SellingPrice = sellingPrice;
        MemberPrice = memberPrice;
        WholesalePrice = wholesalePrice;
        Unit = unit ?? string.Empty;
        ImageUrl = imageUrl ?? string.Empty;
        IsBoxable = isBoxable;
        BoxQty = boxQty;
        BoxPrice = boxPrice;
        IsWeighing = isWeighing;
    }

    public string GoodsId { get; }
    public string Name { get; }
    public string Barcode { get; }
    public decimal Stock { get; }
    public decimal SellingPrice { get; }
    public decimal MemberPrice { get; }
    public decimal WholesalePrice { get; }
    public string Unit { get; }
    public string ImageUrl { get; }
    public bool IsBoxable { get; }
    public int BoxQty { get; }
    public decimal BoxPrice { get; }
    public bool IsWeighing { get; }
}
