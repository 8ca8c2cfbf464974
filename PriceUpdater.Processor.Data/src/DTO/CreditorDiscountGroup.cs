/*
 * Maps a creditor's discount and bonus percentages per item discount group, and reads all groups
 * of one creditor at once, indexed by group.
 */
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
  [Table(Name = "dbo.EW$KreditorRabatGruppe")]
  [DtoBase(TableName = "EW$KreditorRabatGruppe", IdColumns = new[] { "VareRabatGruppe" })]
  public class CreditorDiscountGroup : DtoBase<string, CreditorDiscountGroup>
  {
    /// <summary>
    /// Gets the discount groups of a creditor.
    /// </summary>
    /// <param name="supplier">The creditor number.</param>
    /// <returns>The discount groups, keyed by item discount group.</returns>
    public Dictionary<string, CreditorDiscountGroup> GetRowsForSupplier(string supplier)
    {
      // A fresh DataContext is opened per call and disposed here. ToDictionary reads every result
      // first, so the returned dictionary stays usable.
      using (var conn = Connection.GetConnection())
      {
        // ExecuteQuery sends the {0} placeholder as a SQL parameter, and SELECT * fills the
        // properties by matching column names. KreditorNr and VareRabatGruppe together form the
        // key, so filtering on one creditor leaves each group at most once and the dictionary keys
        // are unique.
        return conn.ExecuteQuery<CreditorDiscountGroup>("SELECT * FROM [EW$KreditorRabatGruppe] WHERE [KreditorNr]={0}", supplier)
                   .ToDictionary(p => p.VareRabatGruppe, p => p);
      }
    }

    /// <summary>
    /// Checked CreditorDiscountGroup with LINQ.
    /// </summary>
    [Column(Name = "KreditorNr", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string KreditorNr { get; set; }

    /// <summary>
    /// Checked CreditorDiscountGroup with LINQ.
    /// </summary>
    [Column(Name = "VareRabatGruppe", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string VareRabatGruppe { get; set; }

    /// <summary>
    /// Checked CreditorDiscountGroup with LINQ.
    /// </summary>
    [Column(Name = "RabatPct", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal RabatPct { get; set; }

    /// <summary>
    /// Checked CreditorDiscountGroup with LINQ.
    /// </summary>
    [Column(Name = "BonusPct", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal BonusPct { get; set; }
  }
}
