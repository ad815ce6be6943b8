/*
 * Declares the queue for sales recorded offline, keyed by merchant and client order id as
 * sales_outbox is. Entries are enqueued with a creation time and read as pending, conflict, voided
 * or history lists capped by a limit. The Mark and Restore methods each take the merchant and
 * client order id and an update time, and some also take a confirmed order number, an error or a
 * reason.
 */
using System;
using System.Collections.Generic;

namespace DraviDex.Data
{
    public interface ISalesOutboxStore
    {
        void Enqueue(
            string merchantId,
            string clientOrderId,
            string payload,
            DateTime createdAtUtc);

        IReadOnlyList<SalesOutboxEntry> GetPending(string merchantId, int limit);

        IReadOnlyList<SalesOutboxEntry> GetConflicts(string merchantId, int limit);

        IReadOnlyList<SalesOutboxEntry> GetVoided(string merchantId, int limit);
        IReadOnlyList<SalesOutboxEntry> GetHistory(string merchantId, int limit);

        void MarkSynced(
            string merchantId,
            string clientOrderId,
            string confirmedOrderNumber,
            DateTime updatedAtUtc);

        void MarkAttemptFailed(
            string merchantId,
            string clientOrderId,
            string error,
            DateTime updatedAtUtc);

        void MarkConflict(
            string merchantId,
            string clientOrderId,
            string error,
            DateTime updatedAtUtc);

        void RestoreConflict(string merchantId, string clientOrderId, DateTime updatedAtUtc);

        void MarkVoided(
            string merchantId,
            string clientOrderId,
            string reason,
            DateTime updatedAtUtc);
    }
}
