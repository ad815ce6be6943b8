/*
 * One cart line as the cashier screen shows it: a read-only copy of a PosCart line. CashierViewModel
 * rebuilds these from the cart after every change, and passes Key back to PosCart.SetQuantity.
 */
using DraviDex.Core;

namespace DraviDex.Desktop
{
    public sealed class CashierLineViewModel
    {
        public CashierLineViewModel(CartLine line)
        {
            GoodsId = line.GoodsId;
            ComboId = line.ComboId;
            Name = line.Name;
            Quantity = line.Quantity;
            UnitPrice = line.UnitPrice.Amount;
            Subtotal = line.Gross.Amount;
            IsBoxSale = line.IsBoxSale;
            BoxQty = line.BoxQty;
            IsCombo = line.IsCombo;
            IsQuickSale = line.IsQuickSale;
            ImageUrl = line.ImageUrl;
            Key = line.LineKey;
        }

        public string GoodsId { get; }
        public string ComboId { get; }
        public string Name { get; }
        public decimal Quantity { get; }
        public decimal UnitPrice { get; }
        public decimal Subtotal { get; }
        public bool IsBoxSale { get; }
        public int BoxQty { get; }
        public bool IsCombo { get; }
        public bool IsQuickSale { get; }
        public string ImageUrl { get; }
        public string Key { get; }

        /// <summary>The cart list shows each line as this text.</summary>
        public override string ToString()
        {
            return Name + " × " + Quantity.ToString("0.###") + (IsCombo ? " 套" : IsBoxSale ? " 箱" : string.Empty) + "  ￥" + Subtotal.ToString("0.00");
        }
    }
}
