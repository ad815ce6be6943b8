/*
 * Holds one returnable order line for the return UI. Only ReturnQuantityText and IsSelected raise
 * change notifications, and DisplayQuantity composes the remaining, ordered and returned amounts
 * into one label.
 */
namespace DraviDex.Desktop
{
    public sealed class ServerReturnItemOption : ObservableObject
    {
        private string _returnQuantityText = string.Empty;
        private bool _isSelected;
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal RemainingQuantity { get; set; }
        public decimal RemainingBaseQuantity { get; set; }
        public bool IsBoxSale { get; set; }
        public int BoxQty { get; set; }
        /// <summary>
        /// A blank BaseUnit still shows "件", because DisplayQuantity substitutes it.
        /// </summary>
        public string BaseUnit { get; set; } = "件";
        public string ReturnQuantityText { get => _returnQuantityText; set => SetProperty(ref _returnQuantityText, value); }
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
        public string DisplayQuantity
        {
            get
            {
                var baseCode = string.IsNullOrWhiteSpace(BaseUnit) ? "件" : BaseUnit;
                // Box sales show every amount in boxes and add the base-unit figure at the end.
                var displayUnit = IsBoxSale ? "箱" : baseCode;
                // Example: a box sale with RemainingQuantity 1.5, Quantity 2, ReturnedQuantity
                // 0.5, RemainingBaseQuantity 18 and BaseUnit "瓶" shows "剩余 1.5箱 / 原数量 2箱 / 已退
                // 0.5箱；可退基础数量 18 瓶". The returned part is left out when it is 0.
                return $"剩余 {RemainingQuantity:0.###}{displayUnit} / 原数量 {Quantity:0.###}{displayUnit}" +
                       (ReturnedQuantity > 0m ? $" / 已退 {ReturnedQuantity:0.###}{displayUnit}" : string.Empty) +
                       (IsBoxSale ? $"；可退基础数量 {RemainingBaseQuantity:0.###} {baseCode}" : string.Empty);
            }
        }
    }
}
