/*
 * Maps the head rows of EW$IndlæsningsHoved and moves them through processing states using the
 * Update and IsProcessing flags. GetUpdated claims waiting heads by setting IsProcessing to 1
 * inside one transaction. SetUpdateTid records a timestamp that ResetUpdatedAndIsProcessing later
 * uses to release claims held too long. MarkDone ends a claim by clearing the flags, while Reset
 * puts the head back in the queue. Each instance method sets its properties first and then writes
 * only those columns, matched by Kode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
	[Table(Name = "dbo.EW$IndlæsningsHoved")]
	[DtoBase(TableName = "EW$IndlæsningsHoved", IdColumns = new[] { "Kode" })]
	public class PriceUpdaterHead : DtoBase<string, PriceUpdaterHead>
	{
		[Column(Name = "Kode", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
		public string Kode { get; set; }

		[Column(Name = "Beskrivelse", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
		public string Beskrivelse { get; set; }

		[Column(Name = "Leverandør", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string Leverandør { get; set; }

		[Column(Name = "Navn", DbType = "varchar(50) NOT NULL", CanBeNull = false)]
		public string Navn { get; set; }

		[Column(Name = "Indlæst Dato", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime IndlæstDato { get; set; }

		[Column(Name = "Indlæst Kl_", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime IndlæstKl { get; set; }

		[Column(Name = "Opdateret", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime Opdateret { get; set; }

		[Column(Name = "Opdateret Kl_", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime OpdateretKl { get; set; }

		[Column(Name = "Varekategorikode", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string Varekategorikode { get; set; }

		[Column(Name = "VareRabatGruppe", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string VareRabatGruppe { get; set; }

		[Column(Name = "FjernMellemrum", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint FjernMellemrum { get; set; }

		[Column(Name = "PrisGælderFra", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime PrisGælderFra { get; set; }

		[Column(Name = "PrisGælderTil", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime PrisGælderTil { get; set; }

		[Column(Name = "LevRabatsats", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
		public decimal LevRabatsats { get; set; }

		[Column(Name = "StatistikGruppe", DbType = "int NOT NULL", CanBeNull = false)]
		public int StatistikGruppe { get; set; }
		[Column(Name = "Producent", DbType = "varchar(40) NOT NULL", CanBeNull = false)]
		public string Producent { get; set; }

		[Column(Name = "BruttoprisUdløser", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint BruttoprisUdløser { get; set; }

		[Column(Name = "SalgsprisOpdater", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint SalgsprisOpdater { get; set; }

		[Column(Name = "Update", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint Update { get; set; }

		[Column(Name = "IsProcessing", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint IsProcessing { get; set; }

		[Column(Name = "ListeprisUdløser", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint ListeprisUdløser { get; set; }

		[Column(Name = "HjemtagelsesOmkostning", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
		public decimal HjemtagelsesOmkostning { get; set; }

		[Column(Name = "Update (Tid)", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime UpdateTid { get; set; }

		[Column(Name = "AutoFilUploadIntervalDage", DbType = "int NOT NULL", CanBeNull = false)]
		public int AutoFilUploadIntervalDage { get; set; }

		[Column(Name = "AutoFilUploadWeekends", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint AutoFilUploadWeekends { get; set; }

		[Column(Name = "EAN Type", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string EanType { get; set; }

		[Column(Name = "IndlæsLevlager", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint IndlæsLevlager { get; set; }

		[Column(Name = "IndlæsLevPriser", DbType = "tinyint NOT NULL", CanBeNull = false)]
		public uint IndlæsLevPriser { get; set; }

        // Returns the codes of heads with Update=1 and IsProcessing=0 and marks them
        // IsProcessing=1. The select and the update share one serializable transaction, so the
        // update covers exactly the rows that were read. Any failure is rolled back and rethrown,
        // then caught by the outer handler, so callers get an empty list both on error and when
        // there is no work.
        public static List<string> GetUpdated()
		{
			try
			{
				using(var db = Connection.GetConnection())
				{
					// BeginTransaction requires an open connection, so the connection is opened
					// here if needed.
					if(db.Connection.State != ConnectionState.Open) db.Connection.Open();

					// Assigning the transaction to the context makes the following ExecuteQuery
					// and ExecuteCommand calls run inside it.
					db.Transaction = db.Connection.BeginTransaction(IsolationLevel.Serializable);

					try
					{
						var updated = db.ExecuteQuery<string>("SELECT [Kode] FROM [EW$Indlæsningshoved] WHERE [Update]=1 AND [IsProcessing]=0").ToList();
						db.ExecuteCommand("UPDATE [EW$Indlæsningshoved] SET [IsProcessing]=1 WHERE [Update]=1 AND [IsProcessing]=0");

						db.Transaction.Commit();

						return updated;
					}
					catch
					{
						db.Transaction.Rollback();

						throw;
					}
					finally
					{
						if(db.Transaction != null) db.Transaction.Dispose();
					}
				}
			}
			catch
			{
				return new List<string>();
			}
		}

		// Releases claims whose Update (Tid) is older than now minus timeLimit; for example, a
		// 2-hour limit at 14:00 frees heads stamped before 12:00. Only IsProcessing goes back to 0
		// while Update stays 1, so GetUpdated will claim these heads again. Rows still holding
		// 1753-01-01, the value MarkDone writes, are excluded.
		public static void ResetUpdatedAndIsProcessing(TimeSpan timeLimit)
		{
			using (var db = Connection.GetConnection())
			{
				db.ExecuteCommand("UPDATE [EW$Indlæsningshoved] SET [IsProcessing]=0 WHERE [Update]=1 AND [IsProcessing]=1 AND [Update (tid)]<{0} AND [Update (tid)]>cast('1753-01-01' as datetime)", DateTime.Now.Subtract(timeLimit));
			}
		}

        // Ends processing: both flags go to 0, and Update (Tid) goes back to 1753-01-01 so the
        // timeout reset ignores the row. The load date is set to today, and Indlæst Kl_ keeps only
        // the current time of day, placed on the fixed date 1754-01-01.
        public void MarkDone()
		{
			this.Update = 0;
			this.IsProcessing = 0;
			this.UpdateTid = new DateTime(1753,1,1);
			this.IndlæstDato = DateTime.Today;
			this.IndlæstKl = new DateTime(1754, 1, 1).Add(DateTime.Now.TimeOfDay);

			using(var db = Connection.GetConnection())
			{
				db.ExecuteCommand("UPDATE [EW$Indlæsningshoved] SET [Update]={0},[IsProcessing]={1},[Update (Tid)]={2},[Indlæst Dato]={3},[Indlæst Kl_]={4} WHERE [Kode]={5}", Update, IsProcessing, UpdateTid, IndlæstDato, IndlæstKl, Kode);
			}
		}

		// Returns the head to the waiting state (Update=1, IsProcessing=0), so the next GetUpdated
		// call claims it again.
		public void Reset()
		{
			this.Update = 1;
			this.IsProcessing = 0;

			using(var db = Connection.GetConnection())
			{
				db.ExecuteCommand("UPDATE [EW$Indlæsningshoved] SET [Update]={0},[IsProcessing]={1} WHERE [Kode]={2}", Update, IsProcessing, Kode);
			}
		}

		// Stores the timestamp that ResetUpdatedAndIsProcessing compares against its time limit;
		// only that column is written.
		public void SetUpdateTid(DateTime dt)
		{
			this.UpdateTid = dt;

			using (var db = Connection.GetConnection())
			{
				db.ExecuteCommand("UPDATE [EW$Indlæsningshoved] SET [Update (Tid)]={0} WHERE [Kode]={1}", UpdateTid, Kode);
			}
		}
	}
}
