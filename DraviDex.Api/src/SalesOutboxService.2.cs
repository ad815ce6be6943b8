/*
 * Queues sales orders in a local store keyed by merchant and client order id, and later pushes
 * them to the server. Enqueue validates a request and stores it as JSON. DrainAsync reads up to
 * batchSize pending entries and sends each one through CreateIdempotentAsync. It marks an entry
 * synced with the server's order number, or records the error message on failure. A failure on one
 * entry does not stop the batch, but cancellation does.
 */
using System;
using System.Collections.Generic;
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
        /// Optional callback that receives the client order id and the server order number after an
        /// entry is marked synced. Null means no notification.
        /// </summary>
        private readonly Action<string, string> _onSynced;

        public SalesOutboxService(string merchantId, ISalesOutboxStore store, SalesOrderService orders,
            Action<string, string> onSynced = null)
        {
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            _merchantId = merchantId.Trim();
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _orders = orders ?? throw new ArgumentNullException(nameof(orders));
            _onSynced = onSynced;
        }

        public void Enqueue(SalesOrderCreateRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.Validate();
            // The merchant id was trimmed in the constructor, so every store call uses the same
            // trimmed key.
            _store.Enqueue(_merchantId, request.ClientOrderId, JsonConvert.SerializeObject(request), DateTime.UtcNow);
        }

        /// <summary>
        /// Returns how many entries were synced in this pass. It is 0 when nothing is pending or
        /// every entry failed.
        /// </summary>
        public async Task<int> DrainAsync(int batchSize, CancellationToken cancellationToken)
        {
            if (batchSize <= 0) throw new ArgumentOutOfRangeException(nameof(batchSize));
            IReadOnlyList<SalesOutboxEntry> pending = _store.GetPending(_merchantId, batchSize);
            int synced = 0;
            foreach (SalesOutboxEntry entry in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    SalesOrderCreateRequest request = JsonConvert.DeserializeObject<SalesOrderCreateRequest>(entry.Payload);
                    // The payload's ClientOrderId must match the entry's key exactly, by ordinal
                    // comparison. A payload that does not belong to its row is recorded as a
                    // failed attempt instead of being sent.
                    if (request == null || !string.Equals(request.ClientOrderId, entry.ClientOrderId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("本地待同步订单的幂等号不一致。");
                    }
                    // A recovered order, one found by lookup, is recorded the same way as one
                    // created now.
                    SalesOrderCreationResult result = await _orders.CreateIdempotentAsync(request, cancellationToken).ConfigureAwait(false);
                    _store.MarkSynced(_merchantId, entry.ClientOrderId, OrderNumber(result.Order), DateTime.UtcNow);
                    // The store is updated before the callback runs, so the callback sees an entry
                    // that is already marked synced.
                    if (_onSynced != null) _onSynced(entry.ClientOrderId, OrderNumber(result.Order));
                    synced++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown before the general catch, so it ends the drain
                    // without marking the current entry as failed.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error is stored with the entry, and the loop moves on to the next
                    // entry.
                    _store.MarkAttemptFailed(_merchantId, entry.ClientOrderId, ex.Message, DateTime.UtcNow);
                }
            }
            return synced;
        }

        /// <summary>
        /// Takes the first non-null, non-blank field among order_no, order_number and id. For
        /// example {"order_no":null,"id":42} gives "42". It returns an empty string when none
        /// qualifies.
        /// </summary>
        private static string OrderNumber(JObject order)
        {
            if (order == null) return string.Empty;
            foreach (string name in new[] { "order_no", "order_number", "id" })
            {
                JToken token = order[name];
                if (token == null || token.Type == JTokenType.Null) continue;
                string value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }
    }
}
