/*
 * Holds small extension helpers: deadlock-retrying wrappers around DataContext.ExecuteQuery and
 * ExecuteCommand, plus sequence, type and string utilities. Both wrappers follow one scheme. They
 * run the call, and on SQL Server error 1205, which marks the session chosen as deadlock victim,
 * they sleep a random 100 to 299 milliseconds and try again until the attempts run out.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Threading;
using System.Data.SqlClient;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data
{
  /// <summary>
  /// Provides some extensions to the concrete DataContext classes. 
  /// For now there is only an extension to make the DataContext detect deadlocks
  /// and try the transactions again, if they fail because of one.
  /// </summary>
  public static class Extensions
  {
    /// <summary>
    /// Handles deadlock detection, by enclosing the extension method in a try-catch for SqlServer deadlock events.
    /// </summary>
    /// <typeparam name="TResult">The expected result of the query.</typeparam>
    /// <param name="context">The DataContext object to use.</param>
    /// <param name="query">The query as a raw string.</param>
    /// <param name="maxRetries">Retry's the execution before it fails, if a deadlock occurs.</param>
    /// <param name="parameters">The parameters to send to SQL.</param>
    /// <returns>An IEnumerable of the specified type, as a result of the executed query.</returns>
    public static IEnumerable<TResult> ExecuteQueryWithDeadlockDetection<TResult>(this DataContext context, string query, int maxRetries, params object[] parameters)
    {
      // maxRetries counts total attempts. With 3, the first two deadlocks each cause a pause and
      // another try, and a third deadlock is rethrown. With 0 or less the loop never runs and the
      // generic exception at the end is thrown.
      int retries = maxRetries;

      while (retries > 0)
      {
        try
        {
          // Return the data as an IEnumerable from the DataContext object.
          return context.ExecuteQuery<TResult>(query, parameters);
        }
        catch (SqlException ex)
        {
          // Any other SQL error is passed on at once, without retrying.
          if (ex.Number != 1205)
          {
            throw;
          }

          // The random pause keeps the deadlocked sessions from retrying in step and colliding
          // again.
          Thread.Sleep(new Random().Next(100, 300));

          //// Retry
          retries--;

          // if we're exhausted our retries: return fail
          if (retries == 0)
          {
            throw;
          }
        }
      }

      throw new Exception("(ExecuteQueryWithDeadlockDetection) No transaction was completed within the specified retries. Failing.");
    }

    /// <summary>
    /// Handles deadlock detection, by wrapping the ExecuteCommand in a try-catch statement.
    /// </summary>
    /// <param name="context">The DataContext object to use.</param>
    /// <param name="command">The command as a raw string.</param>
    /// <param name="maxRetries">Retry's the execution before it fails, if a deadlock occurs.</param>
    /// <param name="parameters">The parameters to send to SQL.</param>
    /// <returns>The amount of rows affected by the specified command.</returns>
    public static int ExecuteCommandWithDeadlockDetection(this DataContext context, string command, int maxRetries, params object[] parameters)
    {
      // Counts attempts exactly as the query wrapper above does.
      int retries = maxRetries;

      while (retries > 0)
      {
        try
        {
          // Return the amount of affected rows from the DataContext object.
          return context.ExecuteCommand(command, parameters);
        }
        catch (SqlException ex)
        {
          if (ex.Number != 1205)
          {
            throw;
          }

          Thread.Sleep(new Random().Next(100, 300));

          //// Retry
          retries--;

          // if we're exhausted our retries: return fail
          if (retries == 0)
          {
            throw;
          }
        }
      }

      throw new Exception("(ExecuteCommandWithDeadlockDetection) No transaction was completed within the specified retries. Failing.");
    }

    /// <summary>
    /// Takes all but the last element from a sequence.
    /// </summary>
    /// <typeparam name="T">The type.</typeparam>
    /// <param name="source">The input to return all but the last value from.</param>
    /// <returns>Returns an IEnumerable of the specified type.</returns>
    public static IEnumerable<T> TakeAllButLast<T>(this IEnumerable<T> source)
    {
      // Holds each element back until the next one arrives, so the last one is never yielded. For
      // a, b, c it yields a and b, and an empty or one-element sequence yields nothing. The source
      // is read lazily as the result is enumerated, and its enumerator is disposed at the end.
      using (var it = source.GetEnumerator())
      {
        bool hasRemainingItems;
        bool isFirst = true;
        T item = default(T);

        do
        {
          hasRemainingItems = it.MoveNext();
          if (hasRemainingItems)
          {
            if (!isFirst)
            {
              yield return item;
            }

            item = it.Current;
            isFirst = false;
          }
        }
        while (hasRemainingItems);
      }
    }

    /// <summary>
    /// Returns the default value for a given object.
    /// </summary>
    /// <param name="type">The Type of the variable.</param>
    /// <returns>Returns null if reference object, for instance.</returns>
    public static object GetDefault(this Type type)
    {
      // Reference types default to null.
      if (!type.IsValueType)
      {
        return null;
      }

      // Value types get their zero value as a boxed instance, for example 0 for typeof(int).
      return Activator.CreateInstance(type);
    }

    /// <summary>
    /// Removes the given suffix once, not repeatedly: "12300".TrimEnd("0") gives "1230". Because
    /// the argument is a string, this overload is chosen instead of string.TrimEnd(params char[]),
    /// which removes every trailing match.
    /// </summary>
    public static string TrimEnd(this string value, string trim)
    {
      if (value.EndsWith(trim))
      {
        value = value.Substring(0, value.Length - trim.Length);
      }

      return value;
    }

    /// <summary>
    /// Trims all values in a list.
    /// </summary>
    /// <param name="list">The list whose values are trimmed in place.</param>
    /// <param name="trim">The characters to trim; a space if none are given.</param>
    public static void TrimAll(this List<string> list, char[] trim = null)
    {
      if (trim == null)
      {
        trim = new[] { ' ' };
      }

      for (int i = 0; i < list.Count; i++)
      {
        // The list is changed in place; a null element makes Trim throw.
        list[i] = list[i].Trim(trim);
      }
    }
  }
}
