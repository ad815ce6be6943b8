/*
 * The payment a cashier picks in CheckoutWindow; CheckoutPaymentRouter turns it into the next step.
 */
namespace DraviDex.Desktop
{
    public enum CheckoutPaymentMethod
    {
        Cash,
        WeChat,
        CashAndCredit,
        CreditRepayment
    }
}
