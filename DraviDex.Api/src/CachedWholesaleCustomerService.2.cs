/*
 * Searches wholesale customers through a supplied remote lookup and keeps a per-merchant local
 * cache in step with it. Each successful remote result is upserted into the cache before being
 * returned. When the remote call or the cache write throws, the cache is searched instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Data;

namespace DraviDex.Api
{
    public sealed class CachedWholesaleCustomerService
    {
        private readonly Func<string, CancellationToken, Task<IReadOnlyList<WholesaleCustomer>>> _remote;
        private readonly WholesaleCustomerCacheRepository _cache;
        private readonly string _merchantId;

        public CachedWholesaleCustomerService(
            Func<string, CancellationToken, Task<IReadOnlyList<WholesaleCustomer>>> remote,
            WholesaleCustomerCacheRepository cache,
            string merchantId)
        {
            _remote = remote ?? throw new ArgumentNullException(nameof(remote));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            _merchantId = merchantId;
        }

        public async Task<IReadOnlyList<WholesaleCustomer>> SearchAsync(
            string keyword, int limit, CancellationToken cancellationToken)
        {
            try
            {
                IReadOnlyList<WholesaleCustomer> remote = await _remote(keyword, cancellationToken)
                    .ConfigureAwait(false);
                // The remote search is not given the limit, so every returned row is cached.
                // CachedWholesaleCustomer takes CreditLimit before CustomerType, while
                // WholesaleCustomer takes them in the reverse order.
                _cache.UpsertMany(_merchantId, remote.Select(item => new CachedWholesaleCustomer(
                    item.Id, item.Name, item.Phone, item.Address, item.CreditBalance,
                    item.CreditLimit, item.CustomerType)));
                return remote;
            }
            catch
            {
                return _cache.Search(_merchantId, keyword, limit).Select(item => new WholesaleCustomer(
                    item.Id, item.Name, item.Phone, item.Address, item.CreditBalance,
                    item.CustomerType, item.CreditLimit, false)).ToList();
            }
        }
    }
}
