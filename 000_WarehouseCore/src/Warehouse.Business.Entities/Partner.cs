using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>A customer or a supplier.</summary>
    public class Partner
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Code")] public string Code { get; set; } = string.Empty;
        [DbColumn("Company")] public string Name { get; set; } = string.Empty;
        [DbColumn("Company2")] public string Name2 { get; set; } = string.Empty;
        [DbColumn("City")] public string City { get; set; } = string.Empty;
        [DbColumn("Address")] public string Address { get; set; } = string.Empty;
        [DbColumn("Address2")] public string Address2 { get; set; } = string.Empty;
        [DbColumn("Phone")] public string Telephone { get; set; } = string.Empty;
        [DbColumn("eMail")] public string Email { get; set; } = string.Empty;
        [DbColumn("TaxNo")] public string TaxNumber { get; set; } = string.Empty;
        [DbColumn("BankName")] public string BankName { get; set; } = string.Empty;
        [DbColumn("BankCode")] public string BankCode { get; set; } = string.Empty;
        [DbColumn("CardNumber")] public string CardNumber { get; set; } = string.Empty;
        [DbColumn("Note1")] public string Note { get => note; set => note = value ?? string.Empty; }
        [DbColumn("Note2")] public string Note2 { get => note2; set => note2 = value ?? string.Empty; }
        string note = string.Empty, note2 = string.Empty; // NULL in the database (TEXT columns) reads as empty
        [DbColumn("PaymentDays")] public int PaymentDays { get; set; }
        [DbColumn("PriceGroup")] public PriceGroup PriceGroup { get; set; }
        /// <summary>
        /// A new partner starts in group 1.
        /// </summary>
        [DbColumn("GroupID")] public long GroupId { get; set; } = 1;
        /// <summary>When the partner was last changed here: the sync sends the partners changed since a moment.</summary>
        [DbColumn("UserRealTime")] DateTime TimeStamp { get; set; }

        /// <summary>"|" and the name of the partner's group.</summary>
        public string GroupName => PartnersGroup.PathOf(GroupId);

        /// <summary>
        /// Entries load through GetById. CommitChanges removes the saved partner's entry, so the
        /// next read takes the saved row.
        /// </summary>
        public static EntityCache<Partner> Cache { get; } = new EntityCache<Partner>(GetById);

        public void CommitChanges() => CommitChanges(true);

        /// <summary>Saves the partner; with <paramref name="updateTimeStamp"/> false (a copy of a change made elsewhere) its change time is kept.</summary>
        public void CommitChanges(bool updateTimeStamp)
        {
            // TimeStamp is what GetAllByUserRealTime filters on. A change copied from elsewhere
            // keeps its own time rather than counting as changed here.
            if (updateTimeStamp)
                TimeStamp = BusinessDomain.Now;
            BusinessDomain.DataAccessProvider.SaveEntity("partners", this);
            // The cache entry is dropped after the save, so a read in between can still see the
            // old values.
            Cache.Remove(Id);
        }

        public static Partner GetById(long id) => BusinessDomain.DataAccessProvider.GetById<Partner>("partners", id);

        /// <summary>The partner of that code, a live one before a deleted one.</summary>
        public static Partner GetByCode(string code) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Partner>("SELECT * FROM partners WHERE Code = @code ORDER BY Deleted <> 0, ID", new DbParam("code", code ?? string.Empty));

        /// <summary>The partners that are not deleted (of one group when it is given), by id; int.MinValue gives every partner, the deleted ones too.</summary>
        public static LazyListModel<Partner> GetAll(long? groupId = null)
        {
            // int.MinValue marks "all, deleted too"; null means every group.
            if (groupId == int.MinValue)
                return BusinessDomain.DataAccessProvider.ExecuteLazyModel<Partner>("SELECT * FROM partners ORDER BY ID");
            return BusinessDomain.DataAccessProvider.ExecuteLazyModel<Partner>(
                "SELECT * FROM partners WHERE Deleted = 0 AND (@groupId IS NULL OR GroupID = @groupId) ORDER BY ID", new DbParam("groupId", groupId));
        }

        /// <summary>The partners that are not deleted and were changed at or after that moment.</summary>
        public static LazyListModel<Partner> GetAllByUserRealTime(DateTime since) =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<Partner>(
                "SELECT * FROM partners WHERE Deleted = 0 AND UserRealTime >= @since ORDER BY ID", new DbParam("since", since));

        /// <summary>
        /// What the partner owes: the amounts due from its payments less the amounts paid, each by its
        /// sign. It is negative while the shop owes the partner (a supplier not yet paid).
        /// </summary>
        public static double GetDebt(long partnerId) =>
            BusinessDomain.DataAccessProvider.ExecuteScalar<double>(
                "SELECT COALESCE(SUM(CASE WHEN Mode = @due THEN Qtty * Sign ELSE -Qtty * Sign END), 0) FROM payments WHERE PartnerID = @id AND Mode IN (@due, @paid)",
                new DbParam("id", partnerId), new DbParam("due", PaymentMode.Due), new DbParam("paid", PaymentMode.Paid));
    }
}
