/*
 * Maps rows of the EW$Varekøbspris purchase-price table to objects and writes changed prices back
 * in bulk. GetLinesForSupplier loads one supplier's rows into a dictionary keyed by the seven key
 * columns. Callers then change properties, whose setters raise IsDirty, and call UpdatePrice.
 * UpdatePrice builds one shared DataTable on first use, queues at most one row per item number,
 * and flushes through SubmitChanges once 1000 rows are waiting. Rows below that threshold stay
 * queued until SubmitChanges is called directly, and the queue and key list are static, so all
 * instances share them under one lock.
 */
namespace PriceUpdater.Processor.Data.DTO
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Linq;
  using System.Data.Linq.Mapping;
  using System.Data.SqlClient;
  using System.Linq;

  using PriceUpdater.Processor.Data.Base;
  using PriceUpdater.Processor.Data.Base.Attributes;

  /// <summary>
  /// The seven columns listed in IdColumns are the same seven properties marked IsPrimaryKey below,
  /// and the same seven that the UPDATE in SubmitChanges matches on.
  /// </summary>
  [Table(Name="dbo.EW$Varekøbspris")]
  [DtoTable(TableName = "EW$Varekøbspris", IdColumns=new[]{"Varenr_","Leverandørnr","Startdato","Valutakode","Variantkode","Enhedskode","MinAntal"})]
  public class ItemPurchasePrice : DtoBase<ItemPurchasePrice.ItemPurchasePriceKey, ItemPurchasePrice>
  {
    // Guards the shared queue table and key list; both UpdatePrice and SubmitChanges take it, and
    // it is re-entered when UpdatePrice triggers a flush.
    private static readonly object UpdateQueueLocker = new object();

    private string _varenr;

    private string _leverandørnr;

    private DateTime _startdato;

    private string _valutakode;

    private string _variantkode;

    private string _enhedskode;

    private decimal _minAntal;

    private decimal _købspris;

    private DateTime _slutdato;

    private string _levVarenr;

    private decimal _købsPrisDkk;

    private string _note;

    private string _lagerantal;

    private decimal _bonus;

    private decimal _bruttoKøbspris;

    private decimal _rabatsats;

    private uint _udgået;

    private string _leverandørsEkstravarenr;

    private string _stregkode;

    private string _producent;

    private string _varetype;

    private decimal _bruttopristrigger;

    private uint _bruttoprisUdløser;

    private decimal _salgsRabat;

    private decimal _salgspris;

    private uint _salgsprisOpdater;

    private DateTime _priserRettet;

    private uint? _listeprisUdløser;

    /// <summary>
    ///  Returnerer købspriserne for leverandøren.
    /// </summary>
    public static Dictionary<ItemPurchasePriceKey, ItemPurchasePrice> GetLinesForSupplier(string supplierNo)
    {
      // The context is disposed when the method returns, but the dictionary is built before that,
      // so the returned objects are fully loaded.
      using (var context = Connection.GetConnection())
      {
        // The {0} placeholder is sent as a query parameter, not spliced into the text. Every key
        // part except Varenr_ is trimmed of padding spaces. Two rows that give the same trimmed
        // key make ToDictionary throw.
        return context.ExecuteQuery<ItemPurchasePrice>("SELECT * FROM [EW$Varekøbspris] WHERE [Leverandørnr]={0}", supplierNo).ToDictionary(p => new ItemPurchasePriceKey { Enhedskode = p.Enhedskode.Trim(), Leverandørnr = p.Leverandørnr.Trim(), MinAntal = p.MinAntal, Startdato = p.Startdato, Valutakode = p.Valutakode.Trim(), Varenr_ = p.Varenr_, Variantkode = p.Variantkode.Trim() }, p => p);
      }
    }

    // Fills every column with a value its NOT NULL constraint accepts, so a new object can be
    // written without null errors, and then marks the object dirty.
    public void Init()
    {
      // 1 January 1753 is the earliest value a SQL Server datetime column holds; DateTime.MinValue
      // would be out of range for it.
      var datetimeDefault = new DateTime(1753, 1, 1, 0, 0, 0);
      Varenr_ = string.Empty;
      Leverandørnr = string.Empty;
      Startdato = datetimeDefault;
      Valutakode = string.Empty;
      Variantkode = string.Empty;
      Enhedskode = string.Empty;
      MinAntal = decimal.Zero;
      Købspris = decimal.Zero;
      Slutdato = datetimeDefault;
      LevVarenr = string.Empty;
      KøbsPrisDkk = decimal.Zero;
      Note = string.Empty;
      Lagerantal = string.Empty;
      Bonus = decimal.Zero;
      BruttoKøbspris = decimal.Zero;
      Rabatsats = decimal.Zero;
      Udgået = 0U;
      LeverandørsEkstravarenr = string.Empty;
      Stregkode = string.Empty;
      Producent = string.Empty;
      Varetype = string.Empty;
      Bruttopristrigger = decimal.Zero;
      BruttoprisUdløser = 0U;
      SalgsRabat = decimal.Zero;
      Salgspris = decimal.Zero;
      SalgsprisOpdater = 0U;
      PriserRettet = DateTime.Today;
      ListeprisUdløser = 0U;
      // Forced on because fields that already held their default value, such as the zero decimals,
      // would not have raised IsDirty through their setters.
      IsDirty = true;
    }

    #region Properties

    /// <summary>
    ///  Returnerer eller sætter varenr.
    /// </summary>
    [Column(Name = "Varenr_", DbType = "varchar(30) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Varenr_
    {
      get { return _varenr; }
      set
      {
        // Each setter uses this pattern: the flag is only ever raised here, never lowered.
        // Assigning an equal value leaves the flag as it was.
        IsDirty |= value != _varenr;
        _varenr = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter leverandørnr.
    /// </summary>
    [Column(Name = "Leverandørnr", DbType = "varchar(30) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Leverandørnr
    {
      get { return _leverandørnr; }
      set
      {
        IsDirty |= value != _leverandørnr;
        _leverandørnr = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter startdato.
    /// </summary>
    [Column(Name = "Startdato", DbType = "datetime NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public DateTime Startdato
    {
      // Part of the seven-column key, so changing it on a loaded object makes the later UPDATE
      // look for a different row.
      get { return _startdato; }
      set
      {
        IsDirty |= value != _startdato;
        _startdato = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter valutakode.
    /// </summary>
    [Column(Name = "Valutakode", DbType = "varchar(10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Valutakode
    {
      get { return _valutakode; }
      set
      {
        IsDirty |= value != _valutakode;
        _valutakode = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter variantkode.
    /// </summary>
    [Column(Name = "Variantkode", DbType = "varchar(10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Variantkode
    {
      get { return _variantkode; }
      set
      {
        IsDirty |= value != _variantkode;
        _variantkode = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter enhedskode.
    /// </summary>
    [Column(Name = "Enhedskode", DbType = "varchar(10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Enhedskode
    {
      get { return _enhedskode; }
      set
      {
        IsDirty |= value != _enhedskode;
        _enhedskode = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter min_ antal.
    /// </summary>
    [Column(Name = "Min_ antal", DbType = "decimal(38,10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public decimal MinAntal
    {
      // The database column name contains a space and an underscore, while the property and the
      // update parameter use MinAntal.
      get { return _minAntal; }
      set
      {
        IsDirty |= value != _minAntal;
        _minAntal = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter købspris.
    /// </summary>
    [Column(Name = "Købspris", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Købspris
    {
      get { return _købspris; }
      set
      {
        IsDirty |= value != _købspris;
        _købspris = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter slutdato.
    /// </summary>
    [Column(Name = "Slutdato", DbType = "datetime NOT NULL", CanBeNull = false)]
    public DateTime Slutdato
    {
      get { return _slutdato; }
      set
      {
        IsDirty |= value != _slutdato;
        _slutdato = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter levvarenr.
    /// </summary>
    [Column(Name = "LevVarenr", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
    public string LevVarenr
    {
      get { return _levVarenr; }
      set
      {
        IsDirty |= value != _levVarenr;
        _levVarenr = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter købspris dkk.
    /// </summary>
    [Column(Name = "KøbsPrisDkk", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal KøbsPrisDkk
    {
      get { return _købsPrisDkk; }
      set
      {
        IsDirty |= value != _købsPrisDkk;
        _købsPrisDkk = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter note.
    /// </summary>
    [Column(Name = "Note", DbType = "varchar(80) NOT NULL", CanBeNull = false)]
    public string Note
    {
      get { return _note; }
      set
      {
        IsDirty |= value != _note;
        _note = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter lagerantal.
    /// </summary>
    [Column(Name = "Lagerantal", DbType = "varchar(10) NOT NULL", CanBeNull = false)]
    public string Lagerantal
    {
      get { return _lagerantal; }
      set
      {
        IsDirty |= value != _lagerantal;
        _lagerantal = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter bonus.
    /// </summary>
    [Column(Name = "Bonus", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Bonus
    {
      get { return _bonus; }
      set
      {
        IsDirty |= value != _bonus;
        _bonus = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter bruttokøbspris.
    /// </summary>
    [Column(Name = "BruttoKøbspris", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal BruttoKøbspris
    {
      get { return _bruttoKøbspris; }
      set
      {
        IsDirty |= value != _bruttoKøbspris;
        _bruttoKøbspris = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter rabatsats.
    /// </summary>
    [Column(Name = "Rabatsats", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Rabatsats
    {
      get { return _rabatsats; }
      set
      {
        IsDirty |= value != _rabatsats;
        _rabatsats = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter udgået.
    /// </summary>
    [Column(Name = "Udgået", DbType = "tinyint NOT NULL", CanBeNull = false)]
    public uint Udgået
    {
      // Stored as tinyint but exposed as uint. The queue table turns every uint column into byte,
      // so values above 255 cannot be queued.
      get { return _udgået; }
      set
      {
        IsDirty |= value != _udgået;
        _udgået = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter leverandørs ekstravarenr_.
    /// </summary>
    [Column(Name = "Leverandørs ekstravarenr_", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
    public string LeverandørsEkstravarenr
    {
      get { return _leverandørsEkstravarenr; }
      set
      {
        IsDirty |= value != _leverandørsEkstravarenr;
        _leverandørsEkstravarenr = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter stregkode.
    /// </summary>
    [Column(Name = "Stregkode", DbType = "varchar(30) NOT NULL", CanBeNull = false)]
    public string Stregkode
    {
      get { return _stregkode; }
      set
      {
        IsDirty |= value != _stregkode;
        _stregkode = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter producent.
    /// </summary>
    [Column(Name = "Producent", DbType = "varchar(30) NULL")]
    public string Producent
    {
      // Producent and Varetype are the only string columns allowed to be NULL, so they may come
      // back null from a query.
      get { return _producent; }
      set
      {
        IsDirty |= value != _producent;
        _producent = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter varetype.
    /// </summary>
    [Column(Name = "Varetype", DbType = "varchar(30) NULL")]
    public string Varetype
    {
      get { return _varetype; }
      set
      {
        IsDirty |= value != _varetype;
        _varetype = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter bruttopristrigger.
    /// </summary>
    [Column(Name = "Bruttopristrigger", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Bruttopristrigger
    {
      get { return _bruttopristrigger; }
      set
      {
        IsDirty |= value != _bruttopristrigger;
        _bruttopristrigger = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter bruttoprisudløser.
    /// </summary>
    [Column(Name = "BruttoprisUdløser", DbType = "tinyint NOT NULL", CanBeNull = false)]
    public uint BruttoprisUdløser
    {
      get { return _bruttoprisUdløser; }
      set
      {
        IsDirty |= value != _bruttoprisUdløser;
        _bruttoprisUdløser = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter salgsrabat.
    /// </summary>
    [Column(Name = "SalgsRabat", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal SalgsRabat
    {
      get { return _salgsRabat; }
      set
      {
        IsDirty |= value != _salgsRabat;
        _salgsRabat = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter salgspris.
    /// </summary>
    [Column(Name = "Salgspris", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Salgspris
    {
      get { return _salgspris; }
      set
      {
        IsDirty |= value != _salgspris;
        _salgspris = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter salgsprisopdater.
    /// </summary>
    [Column(Name = "SalgsprisOpdater", DbType = "tinyint NOT NULL", CanBeNull = false)]
    public uint SalgsprisOpdater
    {
      get { return _salgsprisOpdater; }
      set
      {
        IsDirty |= value != _salgsprisOpdater;
        _salgsprisOpdater = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter priserrettet.
    /// </summary>
    [Column(Name = "PriserRettet", DbType = "datetime NOT NULL", CanBeNull = false)]
    public DateTime PriserRettet
    {
      get { return _priserRettet; }
      set
      {
        IsDirty |= value != _priserRettet;
        _priserRettet = value;
      }
    }

    /// <summary>
    ///  Returnerer eller sætter listeprisudløser.
    /// </summary>
    [Column(Name = "ListeprisUdløser", DbType = "tinyint NULL")]
    public uint? ListeprisUdløser
    {
      // A nullable column. Since null and 0 compare unequal, changing from null to 0 marks the
      // object dirty.
      get { return _listeprisUdløser; }
      set
      {
        IsDirty |= value != _listeprisUdløser;
        _listeprisUdløser = value;
      }
    }
    #endregion

    // Holds the rows waiting to be written for all instances. It is created on the first dirty
    // UpdatePrice and then kept, so its column layout is reused after each flush.
    private static DataTable _updateQueue;

    // The item numbers already queued or claimed through AddItemKey. UpdatePrice skips objects
    // whose Varenr_ is in this list.
    private static List<string> _updateQueueKeys = new List<string>();

    // Lets a caller claim an item number without queuing a row, so a later UpdatePrice for that
    // number adds nothing. Building the queue table replaces this list, so keys added before the
    // first queued update are dropped.
    public static void AddItemKey(string key)
    {
      if (!_updateQueueKeys.Contains(key))
      {
        _updateQueueKeys.Add(key);
      }
    }

    // SubmitChanges does not clear the key list, so item numbers already written stay blocked
    // until this is called.
    public static void ResetItemKeyTracker()
    {
      _updateQueueKeys = new List<string>();
    }

    /// <summary>
    /// Indsætter objektet i update kø 
    /// hvis der er 1000 objekter i køen udføres bulkoperationen.
    /// </summary>
    public void UpdatePrice()
    {
      // Objects loaded and left untouched are never queued, and their PriserRettet is not stamped.
      if (!IsDirty)
      {
        return;
      }

      // Create queue 
      lock (UpdateQueueLocker)
      {
        // Only the first dirty update builds the table. Later calls reuse it and its key list.
        if (_updateQueue == null)
        {
          _updateQueueKeys = new List<string>();
          // A one-object list is passed only to get the column layout, since its row is cleared
          // straight after.
          _updateQueue = BulkSubmitChanges.ToDataTable(new List<ItemPurchasePrice> { this });
          _updateQueue.Rows.Clear();

          // Mono's batched SqlDataAdapter drops each parameter's SqlDbType and types it from its
          // value; a UInt32 has no SQL type, so the tinyint columns hold bytes.
          _updateQueue = _updateQueue.Clone();
          // A column's DataType can only be changed while the table holds no data. The clone is
          // empty, so the change is allowed.
          foreach (DataColumn column in _updateQueue.Columns)
          {
            if (column.DataType == typeof(uint)) column.DataType = typeof(byte);
          }
        }
      }

      // Update time is now
      PriserRettet = DateTime.Today;

      // Insert in queue - 1 row per Varenr_ (first one to arrive)
      lock (UpdateQueueLocker)
      {
        // PriserRettet is stamped before this point, so the queued row carries today's date. Only
        // the first object per item number since the last reset is queued. For example, two lines
        // for the same Varenr_ that differ only in Enhedskode give one row, and the second line is
        // not written.
        if (!_updateQueueKeys.Contains(Varenr_))
        {
          BulkSubmitChanges.AddToDataRow(this, _updateQueue);
          _updateQueueKeys.Add(Varenr_);
        }

        // execute update statement
        if (_updateQueue.Rows.Count >= 1000)
        {
          // For example, with 999 rows queued, a new item number makes 1000 and flushes at once. A
          // repeated item number adds no row, so it does not trigger the flush.
          SubmitChanges();
        }
      }
    }

    // Sends all queued rows in one batched UPDATE and then empties the queue. It must also be
    // called after the last UpdatePrice, or the remaining rows are never written.
    public static void SubmitChanges()
    {
      // Called from inside UpdatePrice's lock and from itself after a concurrency error. Both work
      // because the lock can be re-entered on the same thread.
      lock (UpdateQueueLocker)
      {
        // Returns quietly if nothing was ever queued or the queue was already flushed.
        if (_updateQueue == null || _updateQueue.Rows.Count == 0)
        {
          return;
        }

        // The adapter opens this connection itself for the update and closes it afterwards.
        using (var sqlConn = new SqlConnection(Connection.ConnectionString))
        {
          // Writes fourteen price-related columns and leaves the others unchanged, including Note,
          // Udgået, Producent and Varetype. Rows are matched on all seven key columns.
          var sqlAdap = new SqlDataAdapter { UpdateCommand = new SqlCommand(@"UPDATE [EW$Varekøbspris] SET 
                                      [Stregkode]=@Stregkode,
                                      [LevVarenr]=@LevVarenr,
                                      [BruttoKøbspris]=@BruttoKøbspris,
                                      [Bonus]=@Bonus,
                                      [Rabatsats]=@Rabatsats,
                                      [Købspris]=@Købspris,
                                      [KøbsprisDkk]=@KøbsprisDkk,
                                      [BruttoprisUdløser]=@BruttoprisUdløser,
                                      [ListeprisUdløser]=@ListeprisUdløser,
                                      [SalgsRabat]=@SalgsRabat,
                                      [Salgspris]=@Salgspris,
                                      [SalgsprisOpdater]=@SalgsprisOpdater,
                                      [Slutdato]=@Slutdato,
                                      [PriserRettet]=@PriserRettet
                                    WHERE [Variantkode]=@Variantkode
                                      AND [Leverandørnr]=@Leverandørnr
                                      AND [Min_ antal]=@MinAntal
                                      AND [Startdato]=@Startdato
                                      AND [Enhedskode]=@Enhedskode
                                      AND [Valutakode]=@Valutakode
                                      AND [Varenr_]=@Varenr_", sqlConn) };

          // We pretend noone would really try to insert - or delete ;-)
          sqlAdap.InsertCommand = new SqlCommand("INSERT", sqlConn);
          // Every row is set to Modified below, so only the UpdateCommand is run. These two
          // commands are never executed.
          sqlAdap.DeleteCommand = new SqlCommand("DELETE", sqlConn);

          // Update parameters
          sqlAdap.UpdateCommand.Parameters.Add("@Stregkode", SqlDbType.VarChar, 30, "Stregkode");
          // The last argument names the queue column that supplies the value for each row when the
          // batch runs.
          sqlAdap.UpdateCommand.Parameters.Add("@LevVarenr", SqlDbType.VarChar, 30, "LevVarenr");
          sqlAdap.UpdateCommand.Parameters.Add("@BruttoKøbspris", SqlDbType.Decimal, 38, "BruttoKøbspris");
          sqlAdap.UpdateCommand.Parameters.Add("@Bonus", SqlDbType.Decimal, 38, "Bonus");
          sqlAdap.UpdateCommand.Parameters.Add("@Rabatsats", SqlDbType.Decimal, 38, "Rabatsats");
          sqlAdap.UpdateCommand.Parameters.Add("@Købspris", SqlDbType.Decimal, 38, "Købspris");
          sqlAdap.UpdateCommand.Parameters.Add("@KøbsprisDkk", SqlDbType.Decimal, 38, "KøbsprisDkk");
          // These tinyint parameters read the columns that were switched from uint to byte when
          // the queue was built.
          sqlAdap.UpdateCommand.Parameters.Add("@BruttoprisUdløser", SqlDbType.TinyInt, 1, "BruttoprisUdløser");
          sqlAdap.UpdateCommand.Parameters.Add("@ListeprisUdløser", SqlDbType.TinyInt, 1, "ListeprisUdløser");
          sqlAdap.UpdateCommand.Parameters.Add("@SalgsRabat", SqlDbType.Decimal, 38, "SalgsRabat");
          sqlAdap.UpdateCommand.Parameters.Add("@Salgspris", SqlDbType.Decimal, 38, "Salgspris");
          sqlAdap.UpdateCommand.Parameters.Add("@SalgsprisOpdater", SqlDbType.TinyInt, 1, "SalgsprisOpdater");
          sqlAdap.UpdateCommand.Parameters.Add("@Slutdato", SqlDbType.DateTime, 20, "Slutdato");
          sqlAdap.UpdateCommand.Parameters.Add("@PriserRettet", SqlDbType.DateTime, 20, "PriserRettet");
          //-- Select parameters 
          sqlAdap.UpdateCommand.Parameters.Add("@Variantkode", SqlDbType.VarChar, 10, "Variantkode");
          // These parameters fill the WHERE clause and use the row's key values as queued, so any
          // trimming done when the row was loaded is what gets matched.
          sqlAdap.UpdateCommand.Parameters.Add("@Leverandørnr", SqlDbType.VarChar, 30, "Leverandørnr");
          sqlAdap.UpdateCommand.Parameters.Add("@MinAntal", SqlDbType.Decimal, 38, "MinAntal");
          sqlAdap.UpdateCommand.Parameters.Add("@Startdato", SqlDbType.DateTime, 20, "Startdato");
          sqlAdap.UpdateCommand.Parameters.Add("@Enhedskode", SqlDbType.VarChar, 10, "Enhedskode");
          sqlAdap.UpdateCommand.Parameters.Add("@Valutakode", SqlDbType.VarChar, 10, "Valutakode");
          sqlAdap.UpdateCommand.Parameters.Add("@Varenr_", SqlDbType.VarChar, 30, "Varenr_");

          // update parameters
          sqlAdap.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
          // Setting the batch size to the row count sends the whole queue as one batch, normally
          // at most 1000 rows.
          sqlAdap.UpdateBatchSize = _updateQueue.Rows.Count;

          // A newly added row has the Added state and would be sent to the InsertCommand.
          // Accepting it first makes it Unchanged, the only state SetModified allows, and Modified
          // routes it to the UPDATE.
          foreach (DataRow dataRow in _updateQueue.Rows)
          {
            dataRow.AcceptChanges();
            dataRow.SetModified();
          }

          try
          {
            // The adapter raises DBConcurrencyException when an UPDATE affects no row, for example
            // when no stored row matches the seven key values.
            sqlAdap.Update(_updateQueue);
          }
          catch (DBConcurrencyException concurrencyException)
          {
            // Captured before the row is removed, so the error message can name its values.
            var row = string.Join(", ", concurrencyException.Row.ItemArray);

            // Remove the concurrency problematic row in the queue and submit again if more rows exists.
            _updateQueue.Rows.Remove(concurrencyException.Row);
            if (_updateQueue.Rows.Count > 0)
            {
              // The retry rebuilds the adapter and marks every remaining row Modified again, so
              // rows from the failed batch are all sent once more.
              SubmitChanges();
            }
            else
            {
              // Thrown only when the failing row was the last one queued. If the retry succeeds,
              // the failing row is dropped without an error.
              throw new Exception("Concurrency error: " + row + " - item has been removed from the queue", concurrencyException);
            }
          }
        }

        // Empties the rows but keeps the table and its byte columns for the next batch. The key
        // list is left as it is.
        _updateQueue.Rows.Clear();
      }
    }

    /// <summary>
    ///  Returnerer en streng, som repræsenterer det aktuelle objekt.
    /// </summary>
    /// <returns>
    ///  En streng, som repræsenterer det aktuelle objekt.
    /// </returns>
    public override string ToString()
    {
      // Lists the seven key columns, which are enough to tell one price line from another.
      return string.Format(
          "Varenr={0}, Leverandør={1}, StartDato={2}, Valuta={3}, Variant={4}, Enhed={5}, MinAntal={6}",
          Varenr_,
          Leverandørnr,
          Startdato,
          Valutakode,
          Variantkode,
          Enhedskode,
          MinAntal);
    }

    // The default struct equality compares all seven fields, with strings compared
    // case-sensitively. This is why GetLinesForSupplier trims the codes before building a key.
    public struct ItemPurchasePriceKey
    {
      public string Varenr_ { get; set; }

      public string Leverandørnr { get; set; }

      public DateTime Startdato { get; set; }

      public string Valutakode { get; set; }

      public string Variantkode { get; set; }

      public string Enhedskode { get; set; }

      public decimal MinAntal { get; set; }
    }
  }
}
