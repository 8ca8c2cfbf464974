/*
 * Maps rows of the EW$Vareleverandør table to ItemSupplier objects and writes supplier stock back
 * to it in batches. GetLinesForSupplier loads one supplier's rows into a dictionary keyed by the
 * trimmed three-part key. Property setters raise IsDirty on any change. UpdateStock copies dirty
 * objects into a shared static DataTable, and SubmitChanges sends that table as one batched
 * UPDATE, either once it holds 1000 rows or when called directly. A static lock guards the queue
 * table and its key list, and the key list also stops an item from being queued twice. ResetStock
 * and RecalculateVendorStock hand whole-supplier work to stored procedures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using PriceUpdater.Processor.Data.Base.Attributes;
using System.Data.SqlClient;

namespace PriceUpdater.Processor.Data.DTO
{
	[Table(Name = "dbo.EW$Vareleverandør")]
	[DtoTable(TableName = "EW$Vareleverandør", IdColumns = new[] { "Kreditornr", "Varenr", "Variantkode" })]
	public class ItemSupplier : Base.DtoBase<ItemSupplier.ItemSupplierKey, ItemSupplier>
	{
		// Composite dictionary key matching the table's three primary-key columns. Equality
		// compares each part with ordinal, case-sensitive string comparison, so callers must trim
		// values the same way before building a key.
		public struct ItemSupplierKey
		{
			public bool Equals(ItemSupplierKey other)
			{
				return string.Equals(this.Kreditornr, other.Kreditornr) && string.Equals(this.Varenr, other.Varenr) && string.Equals(this.Variantkode, other.Variantkode);
			}

			public override int GetHashCode()
			{
                // Folds the three hashes with the multiply-by-397 and XOR pattern. A null part
                // counts as 0, so a key with all parts null hashes to 0.
                return (((((Kreditornr != null ? Kreditornr.GetHashCode() : 0)*397) ^ (Varenr != null ? Varenr.GetHashCode() : 0))*397) ^ (Variantkode != null ? Variantkode.GetHashCode() : 0));
			}

			public override bool Equals(object obj)
			{
				if(ReferenceEquals(null, obj)) return false;
				return obj is ItemSupplierKey && Equals((ItemSupplierKey)obj);
			}

			public string Kreditornr { get; set; }

			public string Varenr { get; set; }

			public string Variantkode { get; set; }
		}

        // Single lock object guarding both _updateQueue and _updateQueueKeys across threads.
        private static readonly object UpdateQueueLocker = new object();

		// Returns the supplier's existing rows keyed by trimmed Kreditornr, Varenr and
		// Variantkode. The loop runs inside the using block, so all rows are read before the
		// connection is disposed.
		public static Dictionary<ItemSupplierKey, ItemSupplier> GetLinesForSupplier(string supplierNo)
		{
			using (var con = Connection.GetConnection())
			{
				var existing = con.ExecuteQuery<ItemSupplier>("SELECT * FROM [EW$Vareleverandør] WHERE [Kreditornr] = {0}", supplierNo);

				var dict = new Dictionary<ItemSupplierKey,ItemSupplier>();

				foreach(var lin in existing)
				{
					// Only the key is trimmed; the stored ItemSupplier keeps the column values
					// exactly as read, padding included.
					var key = new ItemSupplierKey {Kreditornr = lin.Kreditornr.Trim(), Varenr = lin.Varenr.Trim(), Variantkode = lin.Variantkode.Trim()};

					// Rows whose keys match after trimming keep the first one read. For example,
					// Varenr 'A1' and 'A1 ' for the same supplier and variant yield one entry, and
					// the later row is dropped without notice.
					if(!dict.ContainsKey(key))
					{
						dict.Add(key,lin);
					}
				}

				return dict;
			}
		}

		// Gives every mapped column a value its NOT NULL column accepts and marks the object
		// dirty, so UpdateStock will queue a freshly initialised instance.
		public void Init()
		{
			this.Kreditornr = String.Empty;
			this.Varenr = String.Empty;
			this.Variantkode = String.Empty;
			this.Leveringstid = String.Empty;
			this.LevVarenr = String.Empty;
			this.LevBeholdning = 0;
			this.Opdateret = DateTime.Today;
			this.EanNr = String.Empty;
			// 1753-01-01 is the earliest value SQL Server's datetime type can hold, and it is used
			// here as the empty date.
			this.NextDelDate = new DateTime(1753, 1, 1);
			this.Indlæsningsvarekategori = String.Empty;
			this.ProducentVarenr = String.Empty;
			this.EkstraTransitTid = 0;
			this.IsDirty = true;
		}

		private string _kreditornr;
		[Column(Name = "Kreditornr", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
		public string Kreditornr
		{
			get
			{
				return this._kreditornr;
			}
			set
			{
				// No setter ever clears IsDirty; once it is true it stays true, and assigning an
				// equal value leaves the flag unchanged. Every setter below follows the same
				// pattern.
				this.IsDirty = this.IsDirty || value != this._kreditornr;
				this._kreditornr = value;
			}
		}

		private string _varenr;
		[Column(Name = "Varenr", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
		public string Varenr
		{
			get
			{
				return this._varenr;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._varenr;
				this._varenr = value;
			}
		}

		private string _variantkode;
		[Column(Name = "Variantkode", DbType = "varchar(10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
		public string Variantkode
		{
			get
			{
				return this._variantkode;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._variantkode;
				this._variantkode = value;
			}
		}

		private string _leveringstid;
		[Column(Name = "Leveringstid", DbType = "varchar(32) NOT NULL", CanBeNull = false)]
		public string Leveringstid
		{
			get
			{
				return this._leveringstid;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._leveringstid;
				this._leveringstid = value;
			}
		}

		private string _levVarenr;
		[Column(Name = "LevVarenr", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
		public string LevVarenr
		{
			get
			{
				return this._levVarenr;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._levVarenr;
				this._levVarenr = value;
			}
		}

		private decimal _levBeholdning;
		[Column(Name = "LevBeholdning", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
		public decimal LevBeholdning
		{
			get
			{
				return this._levBeholdning;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._levBeholdning;
				this._levBeholdning = value;
			}
		}

		private DateTime _opdateret;
		[Column(Name = "Opdateret", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime Opdateret
		{
			get
			{
				return this._opdateret;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._opdateret;
				this._opdateret = value;
			}
		}

		private string _eanNr;
		[Column(Name = "EanNr", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string EanNr
		{
			get
			{
				return this._eanNr;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._eanNr;
				this._eanNr = value;
			}
		}

		private DateTime _nextDelDate;
		[Column(Name = "NextDelDate", DbType = "datetime NOT NULL", CanBeNull = false)]
		public DateTime NextDelDate
		{
			get
			{
				return this._nextDelDate;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._nextDelDate;
				this._nextDelDate = value;
			}
		}

		private string _indlæsningsvarekategori;
		[Column(Name = "Indlæsningsvarekategori", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
		public string Indlæsningsvarekategori
		{
			get
			{
				return this._indlæsningsvarekategori;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._indlæsningsvarekategori;
				this._indlæsningsvarekategori = value;
			}
		}

		private string _producentVarenr;
		[Column(Name = "ProducentVarenr", DbType = "varchar(30) NULL")]
		public string ProducentVarenr
		{
			get
			{
				return this._producentVarenr;
			}
			set
			{
				this.IsDirty = this.IsDirty || value!=this._producentVarenr;
				this._producentVarenr = value;
			}
		}

		private int _ekstraTransitTid;
		[Column(Name = "EkstraTransitTid", DbType = "int NOT NULL", CanBeNull = false)]
		public int EkstraTransitTid
		{
			get
			{
				return this._ekstraTransitTid;
			}
			set
			{
				this.IsDirty = this.IsDirty || value != this._ekstraTransitTid;
				this._ekstraTransitTid = value;
			}
		}

	    // Shared batch of pending updates. It is created on the first UpdateStock call with this
	    // class's column layout and emptied after each flush, but never set back to null.
	    private static DataTable _updateQueue;

        // Keys that have already been queued. SubmitChanges does not clear this list, so an item
        // queued once is skipped by later UpdateStock calls until ResetItemKeyTracker replaces the
        // list.
        private static List<string> _updateQueueKeys;

		// Records a key as already queued, so a later UpdateStock for that item adds no row. The
		// list must already exist, created either by ResetItemKeyTracker or by the first
		// UpdateStock, and unlike UpdateStock this method does not take the lock.
		public static void AddItemKey(string key)
		{
			if(!_updateQueueKeys.Contains(key))
			{
				_updateQueueKeys.Add(key);
			}
		}

		// Replaces the key list with an empty one so every item can be queued again; this happens
		// without taking the lock.
		public static void ResetItemKeyTracker()
		{
            _updateQueueKeys = new List<string>();
        }

		// Queues this object's current values for the batched stock UPDATE, but only if it is
		// dirty. The first call builds the queue table from this object, then clears that row so
		// only the columns remain. Opdateret is set to today before the row is copied, so the
		// stored date is the processing day. Reaching 1000 queued rows flushes at once;
		// SubmitChanges takes the same lock again, which C# allows on the same thread.
		public void UpdateStock()
		{
			if(!this.IsDirty) { return; }

			lock(UpdateQueueLocker)
			{
				if(_updateQueue == null)
				{
					_updateQueueKeys = new List<string>();
					_updateQueue = new List<ItemSupplier> { this }.ToDataTable();
					_updateQueue.Rows.Clear();
				}
			}

			this.Opdateret = DateTime.Today;
			lock(UpdateQueueLocker)
			{
				// The key is the three key columns joined with '|'. Unlike the dictionary keys in
				// GetLinesForSupplier, these values are not trimmed.
				var key = GetKeyString("|", this.Kreditornr, this.Varenr, this.Variantkode);
				if(!_updateQueueKeys.Contains(key))
				{
                    BulkSubmitChanges.AddToDataRow(this, _updateQueue);
					_updateQueueKeys.Add(key);
				}

				if(_updateQueue.Rows.Count >= 1000)
				{
					SubmitChanges();
				}
			}
		}

		// Sends every queued row as one batched UPDATE of the stock-related columns, matched on
		// the three key columns, then empties the queue. Leveringstid, NextDelDate and
		// ProducentVarenr are never written here. Returns at once when the queue is missing or
		// empty.
		public static void SubmitChanges()
		{
			lock(UpdateQueueLocker)
			{
				if(_updateQueue == null || _updateQueue.Rows.Count == 0) return;

				using(var con = new SqlConnection(Connection.ConnectionString))

				using(var adapter = new SqlDataAdapter
													{
														UpdateCommand = new SqlCommand(@"UPDATE [EW$VareLeverandør] SET 
                                      [LevBeholdning]=@LevBeholdning, 
                                      [Opdateret]=@Opdateret, 
                                      [EanNr]=@EanNr, 
                                      [Indlæsningsvarekategori]=@Indlæsningsvarekategori, 
                                      [EkstraTransitTid]=@EkstraTransitTid, 
                                      [LevVarenr]=@LevVarenr
                                    WHERE [Kreditornr]=@Kreditornr
                                    AND [Varenr]=@Varenr 
                                    AND [Variantkode]=@Variantkode", con),
													})
				{
					// With a batch size other than 1, ADO.NET requires every command's
					// UpdatedRowSource to be None or OutputParameters, so all three commands are
					// set to None.
					adapter.InsertCommand = new SqlCommand("INSERT", con);
					adapter.DeleteCommand = new SqlCommand("DELETE", con);
					adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;
					adapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
					adapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.None;

					adapter.UpdateCommand.Parameters.Add("@LevBeholdning", SqlDbType.Decimal, 38, "LevBeholdning");
					adapter.UpdateCommand.Parameters.Add("@Opdateret", SqlDbType.DateTime, 20, "Opdateret");
					adapter.UpdateCommand.Parameters.Add("@EanNr", SqlDbType.VarChar, 20, "EanNr");
                    adapter.UpdateCommand.Parameters.Add("@Indlæsningsvarekategori", SqlDbType.VarChar, 20, "Indlæsningsvarekategori");
					adapter.UpdateCommand.Parameters.Add("@EkstraTransitTid", SqlDbType.Int, 32, "EkstraTransitTid");
					adapter.UpdateCommand.Parameters.Add("@LevVarenr", SqlDbType.VarChar, 30, "LevVarenr");

					// These key parameters feed the WHERE clause. A row that matches no record
					// updates 0 rows, which makes the adapter raise DBConcurrencyException.
					adapter.UpdateCommand.Parameters.Add("@Kreditornr", SqlDbType.VarChar, 20, "Kreditornr");
					adapter.UpdateCommand.Parameters.Add("@Varenr", SqlDbType.VarChar, 20, "Varenr");
					adapter.UpdateCommand.Parameters.Add("@Variantkode", SqlDbType.VarChar, 10, "Variantkode");

					// The whole queue goes in a single batch; for example, the 1000 rows of an
					// automatic flush are sent together.
					adapter.UpdateBatchSize = _updateQueue.Rows.Count;

					// Rows added to the table are in the Added state and would go to
					// InsertCommand. AcceptChanges followed by SetModified turns each row into
					// Modified, so the adapter runs UpdateCommand for it.
					foreach(DataRow row in _updateQueue.Rows)
					{
						row.AcceptChanges();
                        row.SetModified();
					}

					try
					{
						adapter.Update(_updateQueue);
					}
					catch(DBConcurrencyException ex)
					{
						// The row that matched no record is turned into text, removed, and the
						// remaining rows are retried recursively under the same lock. The retry
						// marks every remaining row modified again, so rows already sent before
						// the failure are sent again. An exception is thrown only when the failing
						// row was the last one, and by then the queue is already empty.
						var row = String.Join(", ", ex.Row.ItemArray);
						_updateQueue.Rows.Remove(ex.Row);

                        if (_updateQueue.Rows.Count > 0)
                        {
                            SubmitChanges();
                        }
                        else
                        {
                            throw new Exception("Concurrency error: " + row + " - item has been removed from the queue", ex);
                        }
					}
				}

                _updateQueue.Rows.Clear();
			}	
		}

		// Runs a stored procedure for the supplier and category, passing the items to keep as a
		// table-valued parameter with one ItemId column. The first value of the result is cast to
		// int, so the procedure must return an int scalar.
		public static int ResetStock(string supplierNo, string category, IEnumerable<string> itemIdsNotToReset)
		{
			var itemlist = new DataTable("itemList");

			itemlist.Columns.Add("ItemId", typeof(string));

			foreach (var itemId in itemIdsNotToReset)
			{
				itemlist.Rows.Add(new object[] { itemId });
			}

			using (var con = new SqlConnection(Connection.ConnectionString))

			using (var cmd = new SqlCommand("Lds_PriceUpdater_ResetStock", con) { CommandType = CommandType.StoredProcedure })
			{
				// The timeout is in seconds, far above the 30-second default.
				cmd.CommandTimeout = 999;

				cmd.Parameters.AddWithValue("@itemList", itemlist).SqlDbType = SqlDbType.Structured;
				cmd.Parameters.AddWithValue("@category", category).SqlDbType = SqlDbType.VarChar;
				cmd.Parameters.AddWithValue("@kreditor", supplierNo).SqlDbType = SqlDbType.VarChar;
				con.Open();
				
				return (int)cmd.ExecuteScalar();
			}
		}

		// Runs the vendor stock recalculation procedure with no parameters and the default command
		// timeout.
		public static void RecalculateVendorStock()
		{
			using (var con = new SqlConnection(Connection.ConnectionString))

			using (var cmd = con.CreateCommand())
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "[web].[Price Group Recalculate Vendor Stock]";
				con.Open();
				cmd.ExecuteNonQuery();
			}
		}

		public override string ToString()
		{
			return string.Format("Kreditor={0}, Varenr={1}, Variant={2}", Kreditornr, Varenr, Variantkode);
		}
	}
}
