/*
 * Plain settable containers for a held order. A snapshot records the pricing tier, box-sale mode,
 * discount, round-off, customer and credit details and the client order ID, and its lines record
 * the goods or combo, name, quantity, unit price and box settings.
 */
using System;
using System.Collections.Generic;

namespace DraviDex.Desktop
{
    public sealed class HeldOrderSnapshot
    {
        /// <summary>
        /// New snapshots start at version 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public int PriceTierIndex { get; set; }
        public bool IsBoxSaleMode { get; set; }
        public decimal Discount { get; set; }
        public decimal RoundOff { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public decimal CreditBalance { get; set; }
        public decimal CreditLimit { get; set; }
        /// <summary>
        /// The default is 1, not the usual 0, whenever this value is not set.
        /// </summary>
        public decimal MemberDiscountRate { get; set; } = 1m;
        public string MemberLevel { get; set; }
        public string ClientOrderId { get; set; }
        /// <summary>
        /// Lines starts as an empty list, so a fresh snapshot has no null Lines unless one is
        /// assigned.
        /// </summary>
        public List<HeldOrderSnapshotLine> Lines { get; set; } = new List<HeldOrderSnapshotLine>();
    }

    public sealed class HeldOrderSnapshotLine
    {
        public string GoodsId { get; set; }
        public string ComboId { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public bool IsBoxSale { get; set; }
        public int BoxQty { get; set; }
        public string ImageUrl { get; set; }
    }
}
