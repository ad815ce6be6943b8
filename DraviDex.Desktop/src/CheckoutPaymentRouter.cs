/*
 * Dispatches checkout to one of four payment flows passed in as delegates. It awaits the chosen
 * flow and resumes on the caller's context.
 */
using System;
using System.Threading.Tasks;

namespace DraviDex.Desktop
{
public sealed class CheckoutPaymentRouter
{
    private readonly Func<Task> _cash;
    private readonly Func<Task> _wechat;
    private readonly Func<Task> _combined;
    private readonly Func<Task> _creditRepayment;

    public CheckoutPaymentRouter(
        Func<Task> cash,
        Func<Task> wechat,
        Func<Task> combined,
        Func<Task> creditRepayment)
    {
        _cash = cash ?? throw new ArgumentNullException(nameof(cash));
        _wechat = wechat ?? throw new ArgumentNullException(nameof(wechat));
        _combined = combined ?? throw new ArgumentNullException(nameof(combined));
        _creditRepayment = creditRepayment ?? throw new ArgumentNullException(nameof(creditRepayment));
    }

    /// <summary>
    /// True means a flow ran to completion. An unknown method returns false without calling any
    /// flow, and an exception from a flow propagates to the caller.
    /// </summary>
    public async Task<bool> ExecuteAsync(CheckoutPaymentMethod method)
    {
        switch (method)
        {
            case CheckoutPaymentMethod.Cash:
                await _cash().ConfigureAwait(true);
                return true;
            case CheckoutPaymentMethod.WeChat:
                await _wechat().ConfigureAwait(true);
                return true;
            case CheckoutPaymentMethod.CashAndCredit:
                await _combined().ConfigureAwait(true);
                return true;
            case CheckoutPaymentMethod.CreditRepayment:
                await _creditRepayment().ConfigureAwait(true);
                return true;
            default:
                return false;
        }
    }
}
}
