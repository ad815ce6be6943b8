/*
 * What the customer display window shows: the cart with its totals, or the amount alone.
 */
namespace DraviDex.Desktop
{
    public enum CustomerDisplayMode
    {
        FullDetails,
        AmountOnly
    }
}
