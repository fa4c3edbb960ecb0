using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>A way to pay the shop names (cash, a card, a voucher...), each of one base kind.</summary>
    public class PaymentType
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("PaymentMethod")] public BasePaymentType BaseType { get; set; } = BasePaymentType.Cash;

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("paymenttypes", this);

        public static PaymentType GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<PaymentType>("SELECT * FROM paymenttypes WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The payment types by id.</summary>
        public static LazyListModel<PaymentType> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<PaymentType>("SELECT * FROM paymenttypes ORDER BY ID");
    }
}
