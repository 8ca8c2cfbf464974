/*
 * Maps the import lines of EW$Indlæsningslinier and loads the lines that belong to one head.
 * Nullable columns map to nullable C# types, so a missing price, weight or flag stays null instead
 * of becoming zero.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
	[Table(Name = "dbo.EW$Indlæsningslinier")]
	[DtoBase(TableName = "EW$Indlæsningslinier", IdColumns = new[]{"ID"})]
	public class PriceUpdaterLine : DtoBase<Guid, PriceUpdaterLine>
	{
		// Returns only lines with Fundet=1 for the given head code, reading just the listed
		// columns. ToList runs inside the using block so every row is read before the connection
		// is disposed. The query sets no order, so the list comes back in whatever order the
		// database returns.
		public static List<PriceUpdaterLine> GetLinesForHead(string headCode)
		{
			using (var con = Connection.GetConnection())
			{
				return con.ExecuteQuery<PriceUpdaterLine>("SELECT Kreditornr,Varenr,Lev_Varenr,LagerAntal,Købspris,EANNr,Bruttopris,Salgspris,BruttoprisUdløser,SalgsprisOpdater,Bruttovægt,Nettovægt,ListeprisUdløser,EkstraTransitTid FROM [EW$Indlæsningslinier] WHERE [Fundet]=1 AND [Hovedkode]={0}", headCode).ToList();
			}
		}
		[Column(Name = "Kreditornr", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string Kreditornr { get; set; }

		[Column(Name = "Varenr", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string Varenr { get; set; }

		[Column(Name = "Lev_Varenr", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
		public string Lev_Varenr { get; set; }

		// LagerAntal is the only price or quantity column declared NOT NULL, so it maps to a plain
		// decimal and always has a value.
		[Column(Name = "LagerAntal", DbType = "decimal(38,20) NOT NULL", CanBeNull = false)]
		public decimal LagerAntal { get; set; }

		[Column(Name = "Købspris", DbType = "decimal(38,20) NULL")]
		public decimal? Købspris { get; set; }
		
		[Column(Name = "EANNr", DbType = "varchar(20) NULL")]
		public string EANNr { get; set; }

		[Column(Name = "Bruttopris", DbType = "decimal(38,20) NULL")]
		public decimal? Bruttopris { get; set; }
		
		[Column(Name = "Salgspris", DbType = "decimal(38,20) NULL")]
		public decimal? Salgspris { get; set; }
		
		[Column(Name = "BruttoprisUdløser", DbType = "tinyint NULL")]
		public uint? BruttoprisUdløser { get; set; }
		
		[Column(Name = "SalgsprisOpdater", DbType = "tinyint NULL")]
		public uint? SalgsprisOpdater { get; set; }

		[Column(Name = "Bruttovægt", DbType = "decimal(38,20) NULL")]
		public decimal? Bruttovægt { get; set; }

		[Column(Name = "Nettovægt", DbType = "decimal(38,20) NULL")]
		public decimal? Nettovægt { get; set; }

		[Column(Name = "ListeprisUdløser", DbType = "tinyint NULL")]
		public uint? ListeprisUdløser { get; set; }

		// Unlike the flag and price columns above, this one is NOT NULL and maps to a plain int,
		// so a line always carries a transit value.
		[Column(Name = "EkstraTransitTid", DbType = "int NOT NULL", CanBeNull = false)]
		public int EkstraTransitTid { get; set; }
			
	}
}
