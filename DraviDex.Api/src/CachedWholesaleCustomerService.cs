/*
 * Searches wholesale customers online first and keeps a per-merchant local copy. Each successful
 * remote result is upserted into the cache. When the remote call or the upsert fails for any
 * reason, the same keyword is searched in the cache instead, so callers get results while offline.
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

        public CachedWholesaleCustomerService(Func<string, CancellationToken, Task<IReadOnlyList<WholesaleCustomer>>> remote, WholesaleCustomerCacheRepository cache, string merchantId)
        {
            _remote = remote ?? throw new ArgumentNullException(nameof(remote));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            // Scopes every cache read and write, so customers of different merchants never mix in
            // one search.
            _merchantId = merchantId;
        }

        public async Task<IReadOnlyList<WholesaleCustomer>> SearchAsync(string keyword, int limit, CancellationToken cancellationToken)
        {
            try
            {
                // The limit is not passed to the remote search, so the remote result can hold more
                // than limit entries.
                var remote = await _remote(keyword, cancellationToken).ConfigureAwait(false);
                // Upserting before returning keeps the cache current for later offline searches.
                // If the upsert throws, the catch below serves cached results instead of the
                // remote ones.
                _cache.UpsertMany(_merchantId, remote.Select(item => new CachedWholesaleCustomer(item.Id, item.Name, item.Phone, item.Address, item.CreditBalance, item.CreditLimit, item.CustomerType)));
                return remote;
            }
            catch
            {
                // Every exception, including cancellation, falls back to the cache. Cached rows
                // are turned back into WholesaleCustomer objects with false as the last argument.
                return _cache.Search(_merchantId, keyword, limit).Select(item => new WholesaleCustomer(item.Id, item.Name, item.Phone, item.Address, item.CreditBalance, item.CustomerType, item.CreditLimit, false)).ToList();
            }
        }
    }
}
