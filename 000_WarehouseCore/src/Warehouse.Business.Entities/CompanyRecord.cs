/*
 * Maps a company's details to a row of the registration table and reads it back by ID, by code or
 * as the default. Saving a default company first clears IsDefault on every other row inside one
 * transaction, which leaves this row as the only one marked default. GetDefault takes marked rows
 * first and then the lowest ID, so with no row marked it returns the oldest one.
 */
using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>The details of a company the program works for; the default one is printed on documents.</summary>
    public class CompanyRecord
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Code")] public string Code { get; set; } = string.Empty;
        [DbColumn("Company")] public string Name { get; set; } = string.Empty;
        [DbColumn("MOL")] public string LiablePerson { get; set; } = string.Empty;
        [DbColumn("City")] public string City { get; set; } = string.Empty;
        [DbColumn("Address")] public string Address { get; set; } = string.Empty;
        [DbColumn("Phone")] public string Telephone { get; set; } = string.Empty;
        [DbColumn("eMail")] public string Email { get; set; } = string.Empty;
        [DbColumn("TaxNo")] public string TaxNumber { get; set; } = string.Empty;
        [DbColumn("Bulstat")] public string Bulstat { get; set; } = string.Empty;
        [DbColumn("Note1")] public string Note1 { get; set; } = string.Empty;
        [DbColumn("Note2")] public string Note2 { get; set; } = string.Empty;
        [DbColumn("IsDefault")] public bool IsDefault { get; set; }
        [DbColumn("UserID")] public long UserId { get; set; }
        [DbColumn("UserRealTime")] public DateTime TimeStamp { get; set; }

        /// <summary>Saves the company; a default one makes the others not default.</summary>
        public void CommitChanges()
        {
            var provider = BusinessDomain.DataAccessProvider;
            // The time stamp is renewed on every save; UserId stays as the caller set it.
            TimeStamp = BusinessDomain.Now;
            using var transaction = new DbTransaction(provider);
            // When Id is still 0, as on a new object, the update clears the flag on every stored
            // row before the insert.
            if (IsDefault)
                provider.ExecuteNonQuery("UPDATE registration SET IsDefault = 0 WHERE ID <> @id", new DbParam("id", Id));
            provider.SaveEntity("registration", this);
            // Complete is reached only after both writes succeed; an exception from either write
            // leaves it uncalled when the using disposes the transaction.
            transaction.Complete();
        }

        /// <summary>The default company, or the first there is.</summary>
        public static CompanyRecord GetDefault() =>
            BusinessDomain.DataAccessProvider.ExecuteObject<CompanyRecord>("SELECT * FROM registration ORDER BY IsDefault DESC, ID LIMIT 1");

        public static CompanyRecord GetById(long id) => BusinessDomain.DataAccessProvider.GetById<CompanyRecord>("registration", id);

        /// <summary>
        /// A null code is searched for as an empty one.
        /// </summary>
        public static CompanyRecord GetByCode(string code) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<CompanyRecord>("SELECT * FROM registration WHERE Code = @code", new DbParam("code", code ?? string.Empty));
    }
}
