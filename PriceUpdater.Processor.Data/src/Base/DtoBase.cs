/*
 * Gives data classes mapped with LINQ to SQL column attributes a static lookup by id, a
 * whole-table cache and a hand-off to a bulk insert queue. The table name and id property names
 * come from an attribute on T. Find turns them into a parameterised WHERE clause through
 * getIdWhereClause, and GetCacheDictionary keys each loaded row through getPropertyValues. A
 * primitive or string TId stands for the first listed id property only. A class TId carries one
 * property per id column, matched by name with T's properties.
 */
namespace PriceUpdater.Processor.Data.Base
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Linq;
	using System.Reflection;
	using System.Text;

	using PriceUpdater.Processor.Data.Base;
	using PriceUpdater.Processor.Data.Base.Attributes;

	public abstract class DtoBase<TId, T> where T : class, new()
	{
        /// <summary>
        ///   Gets or sets a value indicating whether this instance will be considered
        ///   modified since last insertion t database
        /// </summary>
        /// <value><c>true</c> if this instance is dirty; otherwise, <c>false</c>.</value>
        public bool IsDirty { get; set; }

		/// <summary>
		/// Adds the specified item to the bulk insert queue
		/// </summary>
		public static void Add(T item)
		{
			BulkInsertQueue<T>.Instance.Add(item);
		}

		/// <summary>
		///   Finds the specified identifier.
		/// </summary>
		/// <param name = "identifier">The identifier.</param>
		/// <returns>The object instance</returns>
		public static T Find(TId identifier)
		{
			// Only the first matching attribute is used, inherited ones included; a class without
			// one throws before any query runs.
			var dtoTable = typeof (T).GetCustomAttributes(typeof (DtoBaseAttribute), true) as
			               DtoBaseAttribute[];

			if (dtoTable == null || dtoTable.Length == 0)
			       {
			       	throw new Exception("Class not decorated with DtoTable");
			       }

			var dtoBase = dtoTable[0];
			var parameters = new List<object>();
			// For a class id with properties ItemId and Date mapped to columns item and date, this
			// gives SELECT * FROM [Prices] WHERE [item]={0} AND [date]=cast({1} as datetime), with
			// the two values in parameters.
			var sql = string.Format(@"SELECT * FROM [{0}] WHERE {1}", dtoBase.TableName,
			                        getIdWhereClause(dtoBase.IdColumns, identifier, parameters));

            using (var ctx = Connection.GetConnection())
			{
				// SingleOrDefault gives null when no row matches and throws when more than one
				// does.
				return ctx.ExecuteQuery<T>(sql, parameters.ToArray()).SingleOrDefault();
			}
		}

		/// <summary>
		///   Gets the id where clause.
		/// </summary>
		/// <param name = "propNames">The prop names.</param>
		/// <param name = "o">The o.</param>
		/// <param name = "parameters">Receives the values referenced by the clause's placeholders.</param>
		/// <returns>A sql where clause based on the passed id peper.</returns>
		private static string getIdWhereClause(IList<string> propNames, object o, IList<object> parameters)
		{
			var whereClause = new StringBuilder();
			var idType = typeof (TId);

			//string or primitive type
			if (idType.IsPrimitive || idType == typeof (string))
			{
				// The column name comes from the ColumnAttribute on T's property, not from the
				// property name. Each value goes into parameters at its placeholder's index, so
				// values stay out of the SQL text.
				var colAttr =
					((ColumnAttribute)
					 typeof (T).GetProperty(propNames[0]).GetCustomAttribute(typeof (ColumnAttribute), true));
				string colName = colAttr.Name;
				var val = (TId) o;

				if (val is int)
				{
					whereClause.AppendFormat("[{0}]={{{1}}}", colName, parameters.Count);
					parameters.Add(val);
				}
				else if (val is string)
				{
					whereClause.AppendFormat("[{0}]={{{1}}}", colName, parameters.Count);
					parameters.Add(val);
				}
			}
			else if (idType.IsClass)
			{
				foreach (var idPropName in propNames)
				{
					var colAttr =
						((ColumnAttribute)
						 typeof (T).GetProperty(idPropName).GetCustomAttribute(typeof (ColumnAttribute), true));
					string colName = colAttr.Name;
					var val = o.GetType().GetProperty(idPropName).GetValue(o);

					if (val is int)
					{
						whereClause.AppendFormat("[{0}]={{{1}}}", colName, parameters.Count);
						parameters.Add(val);
					}
					else if (!(val is DateTime))
					{
						whereClause.AppendFormat("[{0}]={{{1}}}", colName, parameters.Count);
						parameters.Add(val);
					}
					else
					{
						whereClause.AppendFormat("[{0}]=cast({{{1}}} as datetime)", colName, parameters.Count);
						parameters.Add(val);
					}

					whereClause.Append(" AND ");
				}
			}

			// Each condition ends with AND, so the last one is trimmed here.
			return whereClause.ToString().TrimEnd(" AND ");
		}

		public Dictionary<TId, T> GetCacheDictionary()
		{
			// Reads DtoTable, not the DtoBaseAttribute that Find reads.
			var dtoTable = typeof (T).GetCustomAttributes(typeof (DtoTable), true) as DtoTable[];

			if (dtoTable == null || dtoTable.Length == 0)
			{
				throw new Exception("Class not decorated with DtoTable");
			}

			var dtoBase = dtoTable[0];
			var dic = new Dictionary<TId, T>();
			var sql = string.Format("SELECT * FROM [{0}]", dtoBase.TableName);

            using (var ctx = Connection.GetConnection())
            {
                foreach (var item in ctx.ExecuteQuery<T>(sql))
                {
                    TId identifier = getPropertyValues(dtoBase.IdColumns, item);
                    // Add throws on two rows with equal ids; a class TId that does not override
                    // equality compares by reference, so such keys never collide.
                    dic.Add(identifier, item);
                }
            }

			return dic;
		}

		private static TId getPropertyValues(IList<string> propNames, object o)
		{
			TId value = default (TId);
			var idType = typeof (TId);
			var type = typeof (T);

			//string or primitive type
			if (idType.IsPrimitive || idType == typeof (string))
			{
				value = (TId) type.GetProperty(propNames[0]).GetValue(o, null);
			}
			else if (idType.IsClass)
			{
				try
				{
					// Tries the parameterless constructor and copies each id property; if that
					// throws, the catch builds TId from a constructor taking the first id
					// property's value.
					value = Activator.CreateInstance<TId>();

					foreach (var idPropName in propNames)
					{
						idType.GetProperty(idPropName).SetValue(value, type.GetProperty(idPropName).GetValue(o, null));
					}
				}
				catch
				{
					value = (TId) Activator.CreateInstance(idType, type.GetProperty(propNames[0]).GetValue(o, null));
				}
			}

			return value;
		}

		public static string GetKeyString(string seperator, params object[] parameters)
		{
			return String.Join(seperator, parameters);
		}
	}
}
