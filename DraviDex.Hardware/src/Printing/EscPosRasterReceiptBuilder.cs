/*
 * Lays out a receipt as a list of text lines, each marked as bold, centered or both, and hands
 * them with the paper size and drawer flag to the raster renderer. Each optional section depends
 * on its Show flag on the receipt. Header and footer lines are centered and body lines are
 * left-aligned.
 */
namespace DraviDex.Hardware.Printing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public sealed class EscPosRasterReceiptBuilder
    {
        public byte[] Build(ReceiptPrintData receipt,ReceiptPaperSize paperSize,bool openCashDrawer)
        {
            if(receipt==null)throw new ArgumentNullException(nameof(receipt));
            return EscPosRasterTextRenderer.Build(BuildLines(receipt),paperSize,openCashDrawer);
        }

        private static IReadOnlyList<RasterTextLine> BuildLines(ReceiptPrintData receipt)
        {
            var lines=new List<RasterTextLine>();
            if(receipt.ShowCompanyName)Add(lines,receipt.CompanyName,true,true);
            // An empty phone becomes an empty string, which Add then drops, so no bare label is
            // printed.
            if(receipt.ShowCompanyPhone)Add(lines,string.IsNullOrWhiteSpace(receipt.CompanyPhone)?string.Empty:"电话: "+receipt.CompanyPhone.Trim(),false,true);
            if(receipt.ShowCompanyAddress)Add(lines,receipt.CompanyAddress,false,true);
            Add(lines,"销售小票",true,true);
            Add(lines,"--------------------------------",false,false);
            // A missing order number still prints its label, unlike the phone, because the label
            // keeps the text non-blank.
            if(receipt.ShowOrderNumber)Add(lines,"单号: "+Text(receipt.OrderNumber),false,false);
            if(receipt.ShowDateTime)Add(lines,"时间: "+Text(receipt.DateTimeText),false,false);
            Add(lines,"--------------------------------",false,false);
            // A null item list is treated as empty and null items are skipped; each item yields up
            // to four lines.
            if(receipt.ShowItems)foreach(var item in receipt.Items??new List<ReceiptPrintLine>())
                if(item!=null){Add(lines,item.Name,false,false);if(!string.IsNullOrWhiteSpace(item.Details))Add(lines,"  "+item.Details.Trim(),false,false);Add(lines,"  ×"+item.QuantityText+"  "+Money(item.UnitPrice),false,false);Add(lines,"  小计: "+Money(item.Subtotal),false,false);}
            // Discount prints only when positive. Round-off prints with its sign reversed, so 0.30
            // shows as -￥0.30 and -0.20 as +￥0.20.
            if(receipt.ShowTotals){Add(lines,"--------------------------------",false,false);Add(lines,"小计: "+Money(receipt.Subtotal),false,false);if(receipt.Discount>0)Add(lines,"折扣: -"+Money(receipt.Discount),false,false);if(receipt.RoundOff!=0)Add(lines,"抹零: "+(receipt.RoundOff>0?"-":"+")+Money(Math.Abs(receipt.RoundOff)),false,false);Add(lines,"--------------------------------",false,false);Add(lines,"合计: "+Money(receipt.Total),true,false);}
            if(receipt.ShowCustomer&&!string.IsNullOrWhiteSpace(receipt.CustomerName))Add(lines,"客户: "+receipt.CustomerName.Trim(),false,false);
            if(receipt.ShowCustomer&&!string.IsNullOrWhiteSpace(receipt.CustomerPhone))Add(lines,"电话: "+receipt.CustomerPhone.Trim(),false,false);
            if(receipt.ShowPaymentMethod&&!string.IsNullOrWhiteSpace(receipt.PaymentMethod))Add(lines,"支付: "+receipt.PaymentMethod.Trim(),false,false);
            // The cash lines depend only on the amounts being positive, not on any Show flag.
            if(receipt.CashReceived>0)Add(lines,"实收: "+Money(receipt.CashReceived),false,false);
            if(receipt.CashChange>0)Add(lines,"找零: "+Money(receipt.CashChange),false,false);
            Add(lines,"谢谢惠顾！",true,true);
            Add(lines,"本单由 CYSATIX 进销存 提供技术支持",false,true);
            Add(lines,"电话/微信: 13800000000 | pos-support.example",false,true);
            return lines;
        }

        private static void Add(List<RasterTextLine> lines,string text,bool bold,bool centered)
        {
            // Null or whitespace-only text adds nothing, and kept text is trimmed at both ends.
            if(!string.IsNullOrWhiteSpace(text))lines.Add(new RasterTextLine(text.Trim(),bold,centered));
        }

        /// <summary>
        /// Always two decimals with a point, so 12.5 becomes ￥12.50.
        /// </summary>
        private static string Money(decimal value){return "￥"+value.ToString("0.00",CultureInfo.InvariantCulture);}
        private static string Text(string value){return value??string.Empty;}
    }
}
