/*
 * Single-use class attribute holding a table name and the names of its identifier columns.
 */
namespace PriceUpdater.Processor.Data.Base.Attributes
{
	using System;

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class DtoBaseAttribute : Attribute
	{
		public string TableName { get; set; }
		public string[] IdColumns { get; set; }
	}
}
