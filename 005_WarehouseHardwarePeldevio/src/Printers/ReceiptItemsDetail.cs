#nullable disable

using System;
using signed = System.Int32;
using unsigned = System.UInt32;
using System.Reflection;



#pragma warning disable CS1591
namespace Warehouse.Hardware.Peldevio.Printers
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class ReceiptItemsDetail
    {
        public ReceiptItemsDetail()
        {
            ItemName = "";
            ItemCode = "";
            ItemGroup = "";
            ItemPrice = 0;
            ItemPriceFull = 0;
            ItemPriceNet = 0;
            ItemPriceNetFull = 0;
            ItemQtty = 0;
            ItemTotal = 0;
            ItemTotalFull = 0;
            ItemTotalNet = 0;
            ItemTotalNetFull = 0;
            ItemVATCode = "";
            ItemVATPercent = 0;
            ItemDiscountPercent = 0;
            ItemDiscountTotal = 0;
            ItemDiscountTotalNet = 0;
            ItemMeasUnit = "";
        }

        public string ItemName { get; set; } // Original Purchased Item Name

        public string ItemCode { get; set; } // Original Purchased Item Code

        public string ItemGroup { get; set; } // Original item group from Items database table,

        public double ItemPrice { get; set; } // Price with VAT included in gross price: (Fiscal Precission = 2) (it is substracted from Discount if exists)

        public double ItemPriceNet { get; set; } // Price with VAT excluted : (Fiscal Precission = 2) (it is substracted from Discount if exists)

        public double ItemPriceFull { get; set; } // Price with VAT included in gross price: (Fiscal Precission = 3)

        public double ItemPriceNetFull { get; set; } // Price with VAT excluted : (Fiscal Precission = 3) 

        public double ItemQtty { get; set; } // Total Quantity // (Fiscal Precission = 3)

        public double ItemTotal { get; set; } // Price with VAT included in gross price: (Fiscal Precission = 2) (it is substracted from Discount if exists)

        public double ItemTotalNet { get; set; } // Price with VAT excluted : (Fiscal Precission = 2) (it is substracted from Discount if exists)

        public double ItemTotalFull { get; set; } // Price with VAT included in gross price: (Fiscal Precission = 3)

        public double ItemTotalNetFull { get; set; } // Price with VAT excluted : (Fiscal Precission = 3)

        public string ItemVATCode { get; set; } // VAT Code, Obtained from company, store, item, config files

        public double ItemVATPercent { get; set; } // VAT Percents // (Fiscal Precission = 2)

        public double ItemDiscountTotal { get; set; }

        public double ItemDiscountPercent { get; set; } // Discount percent given to item

        public double ItemDiscountTotalNet { get; set; }

        public string ItemMeasUnit { get; set; } // Item Measurement unit to print on fiscal slip (buc.,kg.)
    }
}
#pragma warning restore CS1591
