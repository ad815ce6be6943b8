/*
 * Which payment PaymentAnnouncementService speaks about.
 */
namespace DraviDex.Desktop
{
    public enum PaymentAnnouncementKind
    {
        Cash,
        WeChat,
        Combined,
        CreditRepayment
    }
}
