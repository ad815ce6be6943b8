/*
 * Describes one sale waiting to be uploaded. The constructor rejects a null merchant id, client
 * order id or payload, turns a null error into an empty string and a blank status into "pending",
 * and keeps AttemptCount as given.
 */
using System;

namespace DraviDex.Data
{
    public sealed class SalesOutboxEntry
    {
        public SalesOutboxEntry(
            string merchantId,
            string clientOrderId,
            string payload,
            int attemptCount,
            string lastError,
            DateTime createdAt,
            string status = "pending")
        {
            MerchantId = merchantId ?? throw new ArgumentNullException(nameof(merchantId));
            ClientOrderId = clientOrderId ?? throw new ArgumentNullException(nameof(clientOrderId));
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
            AttemptCount = attemptCount;
            LastError = lastError ?? string.Empty;
            CreatedAt = createdAt;
            Status = string.IsNullOrWhiteSpace(status) ? "pending" : status;
        }

        public string MerchantId { get; }
        public string ClientOrderId { get; }
        public string Payload { get; }
        public int AttemptCount { get; }
        public string LastError { get; }
        public DateTime CreatedAt { get; }
        public string Status { get; }
        /// <summary>
        /// Matches are exact and case-sensitive, so "pending" and any unknown status show the
        /// pending-upload label.
        /// </summary>
        public string StatusText =>
            Status == "conflict" ? "冲突待处理" :
            Status == "voided" ? "已作废" :
            Status == "synced" ? "已同步" : "待补传";
    }
}
