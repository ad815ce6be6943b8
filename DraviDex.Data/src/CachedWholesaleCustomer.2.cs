/*
 * Holds one cached credit-sale customer row whose values are set once by the constructor and read
 * through get-only properties.
 */
namespace DraviDex.Data;

/// <summary>赊销客户缓存。</summary>
public sealed class CachedWholesaleCustomer
{
    public CachedWholesaleCustomer(
        string id,
        string name,
        string phone,
        string address,
        decimal creditBalance,
        decimal creditLimit,
        string customerType)
    {
        // Unlike CachedGoods, a null id is not rejected: it becomes empty like the other strings.
        Id = id ?? string.Empty;
        Name = name ?? string.Empty;
        Phone = phone ?? string.Empty;
        Address = address ?? string.Empty;
        CreditBalance = creditBalance;
        CreditLimit = creditLimit;
        // Only a null customerType falls back to "wholesale"; an empty string is kept as empty.
        CustomerType = customerType ?? "wholesale";
    }

    public string Id { get; }
    public string Name { get; }
    public string Phone { get; }
    public string Address { get; }
    public decimal CreditBalance { get; }
    public decimal CreditLimit { get; }
    public string CustomerType { get; }
}
