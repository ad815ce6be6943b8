/*
 * Stores sales orders locally per merchant when they cannot be sent yet, and later pushes them to
 * the server. Enqueue validates a request and stores its JSON under its ClientOrderId with a UTC
 * time. DrainAsync reads a batch of pending entries, replays each through
 * SalesOrderService.CreateIdempotentAsync, and writes success or failure back to the store.
 * Because that create path looks up the ClientOrderId after a failure, replaying an entry that
 * already reached the server can recover the existing order instead of adding a second one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class SalesOutboxService
    {
        private readonly string _merchantId;
        private readonly ISalesOutboxStore _store;
        private readonly SalesOrderService _orders;
        /// <summary>
        /// Optional callback that receives the client order id and the resolved order number after
        /// each entry is marked synced.
        /// </summary>
        private readonly Action<string, string> _onSynced;

        public SalesOutboxService(
            string merchantId,
            ISalesOutboxStore store,
            SalesOrderService orders,
            Action<string, string> onSynced = null)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
            {
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            }
            // The merchant id is trimmed once here and used as the key for every store call.
            _merchantId = merchantId.Trim();
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _orders = orders ?? throw new ArgumentNullException(nameof(orders));
            _onSynced = onSynced;
        }

        public void Enqueue(SalesOrderCreateRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // Validation runs before storing, so the queue only holds requests that passed
            // Validate when they were enqueued.
            request.Validate();
            _store.Enqueue(
                _merchantId,
                request.ClientOrderId,
                JsonConvert.SerializeObject(request),
                DateTime.UtcNow);
        }

        public async Task<int> DrainAsync(
            int batchSize,
            CancellationToken cancellationToken)
        {
            if (batchSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(batchSize));
            }
            // At most batchSize entries are handled per call, and the returned count covers only
            // the entries synced in this call.
            var entries = _store.GetPending(_merchantId, batchSize);
            var synced = 0;
            foreach (var entry in entries)
            {
                // Cancellation is checked between entries, so a cancel stops the drain before the
                // next order and leaves the remaining entries pending.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var request = JsonConvert.DeserializeObject<SalesOrderCreateRequest>(
                        entry.Payload);
                    // The payload's id must match the stored key exactly (ordinal,
                    // case-sensitive); a mismatch is recorded as a failed attempt instead of
                    // sending an order under a different id.
                    if (request == null ||
                        !string.Equals(
                            request.ClientOrderId,
                            entry.ClientOrderId,
                            StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "本地待同步订单的幂等号不一致。");
                    }
                    var result = await _orders.CreateIdempotentAsync(
                        request,
                        cancellationToken).ConfigureAwait(false);
                    // The entry is marked synced only after the order was created or recovered,
                    // using the number from OrderNumber, which may be empty.
                    _store.MarkSynced(
                        _merchantId,
                        entry.ClientOrderId,
                        OrderNumber(result.Order),
                        DateTime.UtcNow);
                    if (_onSynced != null)
                    {
                        _onSynced(entry.ClientOrderId, OrderNumber(result.Order));
                    }
                    synced++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown, so the current entry stays pending instead of
                    // being marked failed.
                    throw;
                }
                catch (Exception error)
                {
                    // Any other error, such as unreadable JSON or a final create failure, is
                    // recorded with its message, and the loop moves on to the next entry.
                    _store.MarkAttemptFailed(
                        _merchantId,
                        entry.ClientOrderId,
                        error.Message,
                        DateTime.UtcNow);
                }
            }
            return synced;
        }

        /// <summary>
        /// Picks the first non-blank value of order_no, order_number and id; a null order, or one
        /// with none of them, gives an empty string.
        /// </summary>
        private static string OrderNumber(JObject order)
        {
            if (order == null)
            {
                return string.Empty;
            }
            foreach (var name in new[] { "order_no", "order_number", "id" })
            {
                var token = order[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    var value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            return string.Empty;
        }
    }
}
