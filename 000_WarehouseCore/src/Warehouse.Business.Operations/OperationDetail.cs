using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Business.Operations
{
    /// <summary>
    /// A line of an operation: an item, a quantity and its prices. The sign says what the line does
    /// to the stock: -1 takes goods out, +1 brings them in, 0 leaves the stock alone. Prices are
    /// as entered; with VAT included in prices the VAT is the part of the price that is tax.
    /// </summary>
    public abstract class OperationDetail
    {
        protected int sign;
        protected long lotId = 1;
        protected double quantity;
        protected double discount;
        protected bool? usePriceIn;
        Item item;

        [DbColumn("ID")] public long DetailId { get; set; }
        [DbColumn("GoodID")] public long ItemId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public long ItemGroupId { get; set; }
        public string MUnit { get; set; } = string.Empty;
        [DbColumn("Qtty")] public double Quantity { get => quantity; set { quantity = value; IsDirty = true; } }
        [DbColumn("Sign")] public int Sign { get => sign; set => sign = value; }
        [DbColumn("PriceIn")] public double PriceIn { get; set; }
        [DbColumn("PriceOut")] public double PriceOut { get; set; }
        [DbColumn("VATIn")] public double VATIn { get; set; }
        [DbColumn("VATOut")] public double VATOut { get; set; }
        [DbColumn("Discount")] public double Discount { get => discount; set => discount = value; }
        [DbColumn("Lot")] public string Lot { get; set; } = "NA";
        [DbColumn("LotID")] public long LotId { get => lotId; set => lotId = value; }
        [DbColumn("DetailNote")] public string Note { get; set; } = string.Empty;
        [DbColumn("SrcDocID")] public long ReferenceDocumentId { get; set; }
        [DbColumn("UserRealTime")] public DateTime TimeStamp { get; set; }
        public double OriginalPriceIn { get; set; }
        public double OriginalPriceOut { get; set; }
        /// <summary>The purchase price the line had when it was read from the database.</summary>
        public double PriceInDB { get; set; }
        public double ExpectedQuantity { get; set; }
        public bool ManualDiscount { get; set; }
        public bool IsDirty { get; set; }
        public long VatGroupId { get; set; } = 1;

        public VATGroup VatGroup
        {
            get => vatGroup ??= BusinessDomain.DataAccessProvider?.GetById<VATGroup>("vatgroups", VatGroupId);
            set
            {
                vatGroup = value;
                if (value != null)
                    VatGroupId = value.Id;
            }
        }
        VATGroup vatGroup;

        /// <summary>The item of the line; setting it takes its id, name, code, group, unit and VAT group.</summary>
        public Item Item
        {
            get => item != null && item.Id == ItemId ? item : item = Item.Cache.GetById(ItemId);
            set
            {
                item = value;
                if (value == null)
                    return;
                ItemId = value.Id;
                ItemName = value.Name;
                ItemCode = value.Code;
                ItemGroupId = value.GroupId;
                MUnit = value.MUnit;
                VatGroupId = value.VatGroupId;
                vatGroup = null;
            }
        }

        /// <summary>The price the line's totals are counted in.</summary>
        protected virtual double TotalsPrice => PriceOut;
        protected virtual double TotalsVAT => VATOut;

        public double Total => Currency.Round(Quantity * TotalsPrice);
        public double VAT => Currency.Round(Quantity * TotalsVAT);
        public double TotalPlusVAT => BusinessDomain.AppConfiguration.VATIncluded ? Total : Currency.Round(Total + VAT);

        public virtual bool UsesSavedLots => false;

        protected virtual bool ValidateQuantityValue() => quantity > 0;

        public virtual bool GetUsePriceIn() => usePriceIn ?? false;

        public void SetUsePriceIn(bool value) => usePriceIn = value;

        public virtual void DiscountEvaluate(double discountPercent) => CalculateDiscount(discountPercent);

        public virtual void DiscountValueEvaluate(double value) => CalculateValueDiscount(value);

        public virtual void OriginalPriceOutEvaluate(double value)
        {
            OriginalPriceOut = value;
            PriceOutEvaluate();
        }

        public virtual void OriginalPriceInEvaluate(double value, Operation operation = null)
        {
            var oldValue = OriginalPriceIn;
            OriginalPriceIn = value;
            PriceInEvaluate();
            OnAfterPriceInEvaluate(operation, oldValue);
        }

        /// <summary>The discount in percent, applied to the original price of the line.</summary>
        protected void CalculateDiscount(double discountPercent)
        {
            discount = Math.Min(100, Math.Max(-100, discountPercent));
            PriceEvaluate();
        }

        /// <summary>A discount given as an amount off the original price of one unit.</summary>
        protected void CalculateValueDiscount(double value)
        {
            var original = GetOriginalPrice();
            CalculateDiscount(Number.IsZero(original) ? 0 : value / original * 100);
        }

        /// <summary>Works the discount out again from the original and the actual price (a line read back).</summary>
        public void CalculateDiscountValue()
        {
            var original = GetOriginalPrice();
            var actual = GetUsePriceIn() ? PriceIn : PriceOut;
            if (Number.IsZero(original))
            {
                SetOriginalPrice(actual);
                original = actual;
            }
            discount = Number.IsZero(original) ? 0 : Math.Round((original - actual) / original * 100, 4);
        }

        double GetOriginalPrice() => GetUsePriceIn() ? OriginalPriceIn : OriginalPriceOut;

        void SetOriginalPrice(double value)
        {
            if (GetUsePriceIn())
                OriginalPriceIn = value;
            else
                OriginalPriceOut = value;
        }

        /// <summary>Told after the purchase price changed: the operation's totals change with it.</summary>
        protected void OnAfterPriceInEvaluate(Operation operation, double oldValue)
        {
            if (operation != null && !Number.IsEqualTo(oldValue, OriginalPriceIn))
                operation.IsDirty = true;
        }

        /// <summary>The prices from the original ones, less the discount, and their VAT.</summary>
        public void PriceEvaluate()
        {
            if (GetUsePriceIn())
                PriceInEvaluate();
            else
                PriceOutEvaluate();
        }

        public void PriceOutEvaluate()
        {
            if (Number.IsZero(OriginalPriceOut))
                OriginalPriceOut = PriceOut;
            PriceOut = Currency.Round(OriginalPriceOut * (1 - discount / 100));
            VATEvaluate();
            IsDirty = true;
        }

        public void PriceInEvaluate()
        {
            if (Number.IsZero(OriginalPriceIn))
                OriginalPriceIn = PriceIn;
            PriceIn = Currency.Round(OriginalPriceIn * (1 - discount / 100), PriceType.PriceIn);
            VATEvaluate();
            IsDirty = true;
        }

        /// <summary>The VAT of one unit at the purchase and at the sale price, at the line's VAT group rate.</summary>
        public void VATEvaluate()
        {
            var rate = (VatGroup?.VatValue ?? 0) / 100;
            if (BusinessDomain.AppConfiguration.VATIncluded)
            {
                VATOut = PriceOut - PriceOut / (1 + rate);
                VATIn = PriceIn - PriceIn / (1 + rate);
            }
            else
            {
                VATOut = PriceOut * rate;
                VATIn = PriceIn * rate;
            }
        }

        /// <summary>The purchase price the item has now.</summary>
        public double GetItemPriceIn(Item item) => item?.Cost ?? 0;

        /// <summary>Takes the item, quantity, prices, VAT, lot and note of another line; with <paramref name="fullCopy"/> its id and reference too.</summary>
        public void Populate(OperationDetail source, bool fullCopy)
        {
            ItemId = source.ItemId;
            item = source.item;
            ItemName = source.ItemName;
            ItemCode = source.ItemCode;
            ItemGroupId = source.ItemGroupId;
            MUnit = source.MUnit;
            quantity = source.quantity;
            PriceIn = source.PriceIn;
            PriceOut = source.PriceOut;
            OriginalPriceIn = source.OriginalPriceIn;
            OriginalPriceOut = source.OriginalPriceOut;
            VATIn = source.VATIn;
            VATOut = source.VATOut;
            VatGroupId = source.VatGroupId;
            discount = source.discount;
            ManualDiscount = source.ManualDiscount;
            Lot = source.Lot;
            lotId = source.lotId;
            Note = source.Note;
            if (!fullCopy)
                return;
            DetailId = source.DetailId;
            ReferenceDocumentId = source.ReferenceDocumentId;
            TimeStamp = source.TimeStamp;
            PriceInDB = source.PriceInDB;
        }

        /// <summary>Checks the quantity before the line is saved.</summary>
        internal bool IsQuantityValid => ValidateQuantityValue();
    }

    /// <summary>A line counted at its purchase price (purchases, waste, write-offs, transfers).</summary>
    public abstract class PriceInOperationDetail : OperationDetail
    {
        protected override double TotalsPrice => PriceIn;
        protected override double TotalsVAT => VATIn;

        public override bool GetUsePriceIn() => usePriceIn ?? true;
    }

    /// <summary>A line counted at its sale price (sales, returns, orders).</summary>
    public abstract class PriceOutOperationDetail : OperationDetail
    {
    }
}
