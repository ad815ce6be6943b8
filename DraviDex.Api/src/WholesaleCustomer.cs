/*
 * Immutable wholesale customer record whose constructor maps null strings to empty, sets the
 * customer type to "wholesale" when it is blank, and defaults the credit limit to 0 and box sales
 * to off.
 */
namespace DraviDex.Api
{
    public sealed class WholesaleCustomer
    {
        public WholesaleCustomer(string id, string name, string phone, string address, decimal creditBalance, string customerType, decimal creditLimit = 0m, bool canBoxSale = false)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            Phone = phone ?? string.Empty;
            Address = address ?? string.Empty;
            CreditBalance = creditBalance;
            // Any non-blank type is kept exactly as given, untrimmed.
            CustomerType = string.IsNullOrWhiteSpace(customerType) ? "wholesale" : customerType;
            CreditLimit = creditLimit;
            CanBoxSale = canBoxSale;
        }

        public string Id { get; }
        public string Name { get; }
        public string Phone { get; }
        public string Address { get; }
        public decimal CreditBalance { get; }
        public string CustomerType { get; }
        public decimal CreditLimit { get; }
        public bool CanBoxSale { get; }
    }
}
