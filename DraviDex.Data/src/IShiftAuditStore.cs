/*
 * Declares the shift cash audit store: an audit is begun, then marked closed with server shift
 * results or failed with an error, and recent audits are listed per merchant.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace DraviDex.Data
{
    public interface IShiftAuditStore
    {
        void Begin(ShiftAuditRecord record);
        void MarkClosed(
            string merchantId,
            string auditId,
            string serverShiftId,
            DateTime closedAt,
            int serverOrderCount,
            decimal serverTotalAmount);
        void MarkFailed(string merchantId, string auditId, string error, DateTime updatedAt);
        IReadOnlyList<ShiftAuditRecord> ListRecent(string merchantId, int limit);
    }
}
