using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Operations
{
    /// <summary>A sale with lines of one kind; <see cref="Sale"/> is the plain one.</summary>
    public class Sale<T> : Operation<T> where T : SaleDetail
    {
        public Sale()
        {
            operationType = OperationType.Sale;
        }

        /// <summary>The sale to save and print for this one.</summary>
        public virtual Sale GetSale() => this as Sale ?? Clone<Sale, SaleDetail>();

        /// <summary>The sale of that number, with its lines; null when there is none.</summary>
        public static Sale GetById(long id)
        {
            var sale = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<Sale>(OperationType.Sale, id);
            sale?.LoadDetails();
            return sale;
        }

        /// <summary>The sales (of that type) the query lets through, newest first, each with its lines.</summary>
        public static LazyListModel<Sale> GetAll(DataQuery dataQuery, OperationType type)
        {
            var provider = BusinessDomain.DataAccessProvider;
            var sql = "SELECT " + provider.OperationDefaultAliases + ", partners.Company AS PartnerName FROM operations " +
                      "LEFT JOIN partners ON partners.ID = operations.PartnerID WHERE operations.OperType = " + (int)type +
                      " AND operations.Acct > 0 GROUP BY operations.Acct ORDER BY operations.Acct DESC";
            var all = provider.ExecuteDataQuery<Sale>(dataQuery, sql);
            return new LazyListModel<Sale>(() =>
            {
                var sales = all.ToList();
                foreach (var sale in sales)
                {
                    sale.OperationType = type;
                    sale.LoadDetails();
                }
                return sales;
            });
        }
    }

    public class Sale : Sale<SaleDetail>
    {
        /// <summary>Commits a sale charged at a restaurant table: the sale is noted with the table's name when it has no note.</summary>
        public void Commit(long tableLocationId)
        {
            if (string.IsNullOrEmpty(Note))
                Note = Entities.Location.Cache.GetById(tableLocationId)?.Name ?? string.Empty;
            Commit();
        }
    }

    public class SaleDetail : PriceOutOperationDetail
    {
        public SaleDetail()
        {
            sign = -1;
        }

        /// <summary>Takes the item and its price in the price group (its retail price when the group has none).</summary>
        public void ItemEvaluate(Item item, PriceGroup priceGroup, bool fromWindow)
        {
            Item = item;
            if (item == null)
                return;
            var price = item.GetPriceGroupPrice(priceGroup);
            OriginalPriceOut = Number.IsZero(price) ? item.RetailPrice : price;
            PriceOut = OriginalPriceOut;
            OriginalPriceIn = PriceIn = GetItemPriceIn(item);
            if (!ManualDiscount)
                discount = 0;
            VATEvaluate();
        }
    }

    /// <summary>Goods bought from a supplier: they come into the location at their cost, and the supplier is paid.</summary>
    public class Purchase : Operation<PurchaseDetail>
    {
        public Purchase()
        {
            operationType = OperationType.Purchase;
        }

        public override PriceType TotalsPriceType => PriceType.PriceIn;

        /// <summary>The lines enter the stock; each item takes the cost it was bought at.</summary>
        protected override void CommitDetails()
        {
            base.CommitDetails();
            foreach (var detail in details.Where(d => d.PriceIn > 0))
                BusinessDomain.DataAccessProvider.SavePriceInItem(detail.ItemId, detail.PriceIn);
        }
    }

    public class PurchaseDetail : PriceInOperationDetail
    {
        public PurchaseDetail()
        {
            sign = 1;
        }
    }

    /// <summary>Goods sent back to the supplier, who pays them back.</summary>
    public class PurchaseReturn : Operation<PurchaseReturnDetail>
    {
        public PurchaseReturn()
        {
            operationType = OperationType.PurchaseReturn;
        }

        public override PriceType TotalsPriceType => PriceType.PriceIn;
    }

    public class PurchaseReturnDetail : PriceInOperationDetail
    {
        public PurchaseReturnDetail()
        {
            sign = -1;
        }
    }

    /// <summary>Goods thrown away: they leave the stock at their cost.</summary>
    public class Waste : Operation<WasteDetail>
    {
        public Waste()
        {
            operationType = OperationType.Waste;
        }

        protected override bool HasPayments => false;

        public override PriceType TotalsPriceType => PriceType.PriceIn;
    }

    public class WasteDetail : PriceInOperationDetail
    {
        public WasteDetail()
        {
            sign = -1;
        }
    }

    /// <summary>
    /// A count of the stock. Each counted line is saved as two rows: the quantity counted, and the
    /// quantity the stock expected taken away (marked with SrcDocID 1), so the rows add up to the
    /// adjustment and the counted rows alone say what was counted. The stock of the item becomes
    /// what was counted.
    /// </summary>
    public class StockTakingOperation : Operation<StockTakingOperationDetail>
    {
        public StockTakingOperation()
        {
            operationType = OperationType.StockTaking;
        }

        protected override bool HasPayments => false;

        protected override void CommitDetails()
        {
            var provider = BusinessDomain.DataAccessProvider;
            var counted = details.Where(d => d.DetailId <= 0).ToList();
            foreach (var detail in counted)
                detail.Quantity = detail.EnteredQuantity;
            base.CommitDetails();
            foreach (var detail in counted)
            {
                if (!Number.IsZero(detail.ExpectedQuantity))
                {
                    var expected = new StockTakingOperationDetail();
                    expected.Populate(detail, false);
                    expected.Quantity = -detail.ExpectedQuantity;
                    expected.ReferenceDocumentId = 1;
                    SaveLine(this, expected, true);
                }
                provider.ExecuteNonQuery("UPDATE store SET Qtty = @qtty WHERE GoodID = @item AND ObjectID = @location AND LotID = @lot",
                    new DbParam("qtty", detail.EnteredQuantity), new DbParam("item", detail.ItemId), new DbParam("location", LocationId), new DbParam("lot", detail.LotId <= 0 ? 1 : detail.LotId));
            }
        }
    }

    public class StockTakingOperationDetail : PriceInOperationDetail
    {
        public StockTakingOperationDetail()
        {
            sign = 1;
        }

        public double EnteredQuantity { get; set; }
        public double OldPriceIn { get; set; }
        public double OldPriceOut { get; set; }
    }

    /// <summary>
    /// Goods moved from one location to another: lines out of the source (Transfer) and the same
    /// lines into the target (TransferIn), under one number.
    /// </summary>
    public class Transfer : Operation<TransferDetail>
    {
        public Transfer()
        {
            operationType = OperationType.Transfer;
        }

        protected override bool HasPayments => false;

        public long SourceLocationId { get => LocationId; set => LocationId = value; }
        public long TargetLocationId { get; set; }

        protected override void CommitDetails()
        {
            base.CommitDetails();
            WriteMirror(OperationType.TransferIn, TargetLocationId, details);
        }

        public override PriceType TotalsPriceType => PriceType.PriceIn;
    }

    public class TransferDetail : PriceInOperationDetail
    {
        public TransferDetail()
        {
            sign = -1;
        }
    }

    /// <summary>Production: the materials (the lines) are used up and the products (the additional lines) are made.</summary>
    public class ComplexProduction : Operation<ComplexProductionDetail>
    {
        readonly List<ComplexProductionDetail> additionalDetails = new List<ComplexProductionDetail>();

        public ComplexProduction()
        {
            operationType = OperationType.ComplexProduction;
        }

        protected override bool HasPayments => false;

        public List<ComplexProductionDetail> AdditionalDetails => additionalDetails;

        /// <summary>A new product line.</summary>
        public ComplexProductionDetail AddNewAdditionalDetail()
        {
            var detail = new ComplexProductionDetail();
            additionalDetails.Add(detail);
            return detail;
        }

        protected override void CommitDetails()
        {
            base.CommitDetails();
            foreach (var detail in additionalDetails)
                detail.Sign = 1;
            WriteMirror(OperationType.AdditionalComplexProduction, LocationId, additionalDetails);
        }
    }

    public class ComplexProductionDetail : PriceInOperationDetail
    {
        public ComplexProductionDetail()
        {
            sign = -1;
        }
    }
}
