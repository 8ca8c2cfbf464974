/*
 * Writes a list of LINQ to SQL mapped rows to SQL Server with SqlBulkCopy inside one transaction.
 * SubmitInserts first turns the rows into a DataTable through ToDataTable, whose columns are named
 * after the row type's properties. It then maps each property that carries a Column attribute onto
 * the database column of that name and copies into the table named by the type's Table attribute.
 * ToDataTable and AddToDataRow share a static cache of property descriptors keyed by type.
 * SubmitInserts always leaves the caller's list empty once it has rows to send.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using log4net;

namespace PriceUpdater.Processor.Data
{
  /// <summary>
  /// This class is used to submit DataContext changes with bulk-copy, instead of using the DataContext object.
  /// </summary>
  public static class BulkSubmitChanges
  {
    public static readonly ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Instead of executing set transactions, this will parse the entities to be inserted as a DataTable, and submit them
    /// to SQL Server in one large batch job.
    /// </summary>
    /// <typeparam name="T">The table this belongs to.</typeparam>
    /// <param name="rowsource">The set of changes to be submitted in this batch.</param>
    /// <param name="connectionString">Data Source string for the database connection.</param>
    /// <param name="debug">Debug mode. Will set it up as a transaction, and roll it back without commiting to SQL.</param>
    public static void SubmitInserts<T>(ref List<T> rowsource, string connectionString, bool debug = false)
    {
      // Null or empty input returns before any connection is opened, leaving the list as it was.
      if (rowsource == null || rowsource.Count == 0)
      {
        return;
      }

      // Create datatable for bulkcopy.
      DataTable dt = rowsource.ToDataTable();

      // Open a dedicated connection and transaction for the bulk-copy.
      using (var sql = new SqlConnection(connectionString))
      {
        sql.Open();
        using (var trans = sql.BeginTransaction())
        {
          SqlBulkCopy bulkCopy = null;
          try
          {
            // Extract table name from generic type param.
            object[] attribs = typeof(T).GetCustomAttributes(typeof(TableAttribute), true);
            string tableName;
            if (attribs.Any())
            {
              // The Table attribute's Name is used as is, for example dbo.EW$Kreditor for
              // Creditor, so it must name the destination table exactly.
              tableName = ((TableAttribute)attribs[0]).Name;
            }
            else
            {
              // Cannot figure out table name. Throw exception.
              throw new ArgumentOutOfRangeException("rowsource", "Cannot infer table-name. Please pass appropriate type-parameter for LINQ table type.");
            }

            // Instantiate BulkCopy instance for this connection.
            bulkCopy = new SqlBulkCopy(
              sql,
              SqlBulkCopyOptions.KeepIdentity |
              SqlBulkCopyOptions.CheckConstraints |
              SqlBulkCopyOptions.FireTriggers, // Allow identity keys, which we need for properly linked inserts.
              trans) { BatchSize = rowsource.Count(), DestinationTableName = tableName };

            // Use reflection to generate column mappnigs for all properties; only include properties with columnattribtues, but ignore timestamp columns.
            var propertyInfos = typeof(T).GetProperties().Where(p => p.Name != "timestamp" && p.GetCustomAttributes(typeof(ColumnAttribute), false).Length > 0);
            // Only properties with a Column attribute are mapped. Other public properties still
            // become DataTable columns, but because explicit mappings are present their values are
            // not copied. A property named timestamp is always left out.
            foreach (PropertyInfo info in propertyInfos)
            {
              object[] attributes = info.GetCustomAttributes(typeof(ColumnAttribute), true);
              if (attributes.Length == 0)
              {
                continue;
              }

              var attribute = (ColumnAttribute)attributes[0];

              // Maps the DataTable column, which carries the property name, to the Column
              // attribute's Name, falling back to the property name; for example VendorId goes to
              // the column Vendor Id.
              bulkCopy.ColumnMappings.Add(
                info.Name,
                !String.IsNullOrEmpty(attribute.Name) ? 
                  attribute.Name : 
                  info.Name);
            }

            // Submit bulk copy to SQL.
            bulkCopy.WriteToServer(dt);
            bulkCopy.Close();

            // In debug mode the copy still runs in full, so server errors surface, but the
            // transaction is rolled back.
            if (!debug)
            {
              trans.Commit();
            }
            else
            {
              trans.Rollback();
            }

            rowsource.Clear();
          }
          catch (SqlException ex)
          {
            // 2627 and 2601 are SQL Server's unique-constraint and unique-index violations. The
            // batch is rolled back, so none of its rows are stored, and the exception reaches the
            // caller. Any other SQL error does the same: the transaction rolls back when it is
            // disposed.
            if (ex.Number == 2627 || ex.Number == 2601) // Duplicated key in insert
            {
              Log.ErrorFormat("DuplicateKeyException. Destroying cache to prevent transient failures. Error was: {0}", ex);

              if (!debug)
              {
                trans.Rollback(); // Must rollback
              }

              rowsource.Clear();
              throw;
            }
            else
            {
              rowsource.Clear();
              throw;
            }
          }
          catch (Exception)
          {
            // Roll back, since we use a stale cache of inserted objects.
            trans.Rollback();
            rowsource.Clear();

            throw;
          }
          finally
          {
            // Runs on every path, so the DataTable and the bulk copy are released and the caller's
            // list, passed by ref, is empty after any return or throw.
            dt.Dispose();
            rowsource.Clear();
            if (bulkCopy != null)
            {
              bulkCopy.Close();
            }
          }
        }
      }
    }

    /// <summary>
    /// Cache of property descriptors, so we don't have to read the property types several times.
    /// </summary>
    private static Dictionary<Type, PropertyDescriptorCollection> _propsCache;

    /// <summary>
    /// Guards <see cref="_propsCache"/>, which queues of several row types may reach at once.
    /// </summary>
    private static readonly object PropsLocker = new object();

    /// <summary>
    /// Custom implementation of ToDataTable that uses the <seealso cref="PropertyDescriptor"/>-system
    /// instead of reflection to parse a custom list of DTO objects to a DataTable object.
    /// </summary>
    /// <typeparam name="T">Type of DTO to parse.</typeparam>
    /// <param name="data">The entities to parse.</param>
    /// <returns>Returns a DataTable with the same structure as the input type.</returns>
    public static DataTable ToDataTable<T>(this IList<T> data)
    {
      PropertyDescriptorCollection props;
      lock (PropsLocker)
      {
        // Created lazily; it holds one descriptor collection per row type, read once and reused by
        // every later call for that type.
        if (_propsCache == null)
        {
          _propsCache = new Dictionary<Type, PropertyDescriptorCollection>();
        }

        if (_propsCache.ContainsKey(typeof(T)))
        {
          props = _propsCache[typeof(T)];
        }
        else
        {
          props = TypeDescriptor.GetProperties(typeof(T));
          _propsCache.Add(typeof(T), props);
        }
      }
      
      var table = new DataTable();
      foreach (PropertyDescriptor prop in props)
      {
        // DataTable columns cannot have a Nullable type, so a decimal? property such as Listepris
        // becomes a decimal column, and its nulls are stored as DBNull.
        table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
      }

      foreach (T item in data)
      {
        DataRow row = table.NewRow();
        foreach (PropertyDescriptor prop in props)
        {
          // Every property is copied, mapped or not; SubmitInserts decides afterwards which
          // columns reach the server.
          row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
        }

        table.Rows.Add(row);
      }

      return table;
    }

    /// <summary>
    /// Uses reflection and <seealso cref="PropertyDescriptor"/> objects to add a single object to a <seealso cref="DataTable"/>.
    /// </summary>
    /// <typeparam name="T">The type of the object.</typeparam>
    /// <param name="item">The object to insert.</param>
    /// <param name="table">The DataTable to be used as its destination.</param>
    public static void AddToDataRow<T>(this T item, DataTable table)
    {
      PropertyDescriptorCollection props;
      lock (PropsLocker)
      {
        if (_propsCache == null)
        {
          _propsCache = new Dictionary<Type, PropertyDescriptorCollection>();
        }

        if (_propsCache.ContainsKey(typeof(T)))
        {
          props = _propsCache[typeof(T)];
        }
        else
        {
          props = TypeDescriptor.GetProperties(typeof(T));
          _propsCache.Add(typeof(T), props);
        }
      }

      // The table must already have a column named after every property of T, as a table built by
      // ToDataTable for the same type has; otherwise the row indexer throws.
      DataRow row = table.NewRow();
      foreach (PropertyDescriptor prop in props)
      {
        row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
      }

      table.Rows.Add(row);
    }
  }
}
