/*
 * Immutable wholesale customer record that never holds null texts: a null id, name, phone or
 * address becomes an empty string, and both credit amounts are kept as given.
 */
namespace DraviDex.Data
{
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
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            Phone = phone ?? string.Empty;
            Address = address ?? string.Empty;
            CreditBalance = creditBalance;
            CreditLimit = creditLimit;
            // Only null falls back to "wholesale"; an empty string passed in stays empty.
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
}
