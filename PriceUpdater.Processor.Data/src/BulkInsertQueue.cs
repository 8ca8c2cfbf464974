/*
 * Keeps one process-wide list of pending rows per row type and bulk-inserts it into SQL Server
 * once it holds QueueLimit rows. Callers reach the list only through Instance and add rows with
 * Add. SubmitSqlQueue hands a copy to BulkSubmitChanges.SubmitInserts with the connection string
 * from Connection, then empties the list whether the insert succeeded or threw. Rows still below
 * the limit are written only when a caller invokes SubmitSqlQueue itself.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace PriceUpdater.Processor.Data
{
  /// <summary>
  /// Provides a specialization of the generic List[T] with hardcoded Singleton-pattern to a central static queue.
  /// When the queue is filled to 1000 entries, changes are commited with bulk-copy, and queue is then cleared.
  /// </summary>
  public class BulkInsertQueue<T> : List<T>
  {
    /// <summary>
    /// The amount of rows the BulkInsertQueue will hold before submitting inserted rows.
    /// </summary>
    public const int QueueLimit = 1000;

    /// <summary>
    /// Singleton pattern hardcoded queue instance.
    /// </summary>
    private static BulkInsertQueue<T> _instance;

    /// <summary>
    /// Logger from log4net.
    /// </summary>
    public readonly ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// This object is used to synchronize thread access.
    /// </summary>
    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Only constructor is private, we don't want to instantiate another instance of this.
    /// </summary>
    private BulkInsertQueue()
    {
    }

    /// <summary>
    /// Instance property. Hardcoded Singleton pattern, so there is only one instance of the queue per type.
    /// </summary>
    public static BulkInsertQueue<T> Instance
    {
      // _instance and SyncRoot are static, so each closed type such as BulkInsertQueue<Item> has
      // its own instance and its own lock.
      get
      {
        // Use a kind of "Double-Check-Locking" for all thread synchronizing tasks
        if (_instance != null)
        {
          return _instance;
        }

        lock (SyncRoot)
        {
          // Checked again inside the lock because another thread may have created the instance
          // between the first check and taking the lock.
          if (_instance != null)
          {
            return _instance;
          }

          var instance = new BulkInsertQueue<T>();
          // The barrier keeps the finished construction from being reordered after the assignment,
          // so a thread on the lock-free path above never sees a half-built queue.
          System.Threading.Thread.MemoryBarrier(); // Ensures all cores have the same values.
          _instance = instance;
        }

        return _instance;
      }
    }

    /// <summary>
    /// Override of Add-method from List[T], that submits changes, if we reach the specified QueueLimit.
    /// </summary>
    /// <param name="item">The item to insert in the queue.</param>
    public new void Add(T item)
    {
      // Threads that share the queue add, check and submit one at a time.
      lock (SyncRoot)
      {
        // Contains compares rows with the row type's Equals. Add hides List<T>.Add with new, so a
        // call made through a List<T> or IList<T> reference skips both this duplicate check and the
        // limit check.
        if (Contains(item))
        {
          // We're using bulk-insert here, so a duplicated row is skipped instead of being inserted twice.
          Log.WarnFormat("Tried to insert duplicate row into {0}. Values were: {1}", typeof(T), item);
          return;
        }

        base.Add(item); // Call base add for the List[T] class.

        //// Auto-insert with bulk-copy, since we have reached the QueueLimit.
        if (Count >= QueueLimit)
        {
          // The 1000th distinct row triggers the insert, after which Count is back to 0.
          SubmitSqlQueue();
        }
      }
    }

    /// <summary>
    /// Sends the queue to SQL Server in bulk-copy mode. Clears the queue after sending it to SQL
    /// </summary>
    public void SubmitSqlQueue()
    {
      // No row is added between the snapshot and the Clear below.
      lock (SyncRoot)
      {
        try
        {
          // Take snapshot of queue before we submit it.
          var snapshot = new List<T>(this);

          // SubmitInserts empties the list it receives, so it is given the copy, and this queue is
          // cleared separately afterwards.
          BulkSubmitChanges.SubmitInserts(ref snapshot, Connection.ConnectionString); // Submit values to SQL Server.

          // Queue is done commiting changes, so we can clear it for new inserts.
          Clear();
        }
        catch
        {
          // An exception occured; the queue is not re-submitted.
          Clear(); // Queue must be cleared for new items.

          // Rethrow exception for external handling.
          throw;
        }
      }
    }
  }
}
