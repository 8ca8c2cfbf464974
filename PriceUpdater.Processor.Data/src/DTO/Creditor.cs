using System.Data.Linq.Mapping;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
  /// <summary>
  /// Provides access to the EW$Kreditor table.
  /// </summary>
  [Table(Name = "dbo.EW$Kreditor")]
  [DtoTable(TableName = "EW$Kreditor", IdColumns = new[] { "Nummer" })]
  public class Creditor : DtoBase<string, Creditor>
  {
    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "Nummer", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Nummer { get; set; }

    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "Navn", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
    public string Navn { get; set; }

    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "Søgenavn", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
    public string Søgenavn { get; set; }

    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "Valutakode", DbType = "varchar(10) NOT NULL", CanBeNull = false)]
    public string Valutakode { get; set; }

    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "Spærret", DbType = "int NOT NULL", CanBeNull = false)]
    public int Spærret { get; set; }

    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "LeverandørKode", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string LeverandørKode { get; set; }

    /// <summary>
    /// Checked Creditor with LINQ.
    /// </summary>
    [Column(Name = "Vendor Id", DbType = "int NOT NULL", CanBeNull = false)]
    public int VendorId { get; set; }
  }
}
