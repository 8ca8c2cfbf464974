/*
 * Maps rows of the EW$Varekategori table onto typed properties, keyed by Kode; it has no query of
 * its own.
 */
using System.Data.Linq.Mapping;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
  /// <summary>
  /// Provides access to the EW$Varekategori table: ItemCategory : HeadGroup.
  /// </summary>
  [Table(Name = "dbo.EW$Varekategori")]
  [DtoTable(TableName = "EW$Varekategori", IdColumns = new[] { "Kode" })]
  public class ItemCategory : DtoBase<string, ItemCategory>
  {
    // Column names in the attributes must match the database exactly, StatistkGruppe included,
    // because bulk inserts map each property to that name.
    [Column(Name = "Kode", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Kode { get; set; }

    [Column(Name = "StatistkGruppe", DbType = "int NOT NULL", CanBeNull = false)]
    public int StatistkGruppe { get; set; }

    [Column(Name = "VareRabatGruppe", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string VareRabatGruppe { get; set; }

    [Column(Name = "Producent", DbType = "varchar(10) NOT NULL", CanBeNull = false)]
    public string Producent { get; set; }

    [Column(Name = "Varetype", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string Varetype { get; set; }

    // Both rates map to non-nullable decimal, matching decimal(38,10) NOT NULL in the database.
    [Column(Name = "RabatSatsSalg", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal RabatSatsSalg { get; set; }

    [Column(Name = "LevRabatSats", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal LevRabatSats { get; set; }
  }
}
