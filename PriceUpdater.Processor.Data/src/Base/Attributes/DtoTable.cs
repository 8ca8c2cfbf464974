/*
 * Extends the base table attribute with a cache lifetime in seconds and a choice between two cache
 * kinds, dictionary or lookup.
 */
namespace PriceUpdater.Processor.Data.Base.Attributes
{
	using System;

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class DtoTable : DtoBaseAttribute
	{
		public int CacheLifeTimeSeconds { get; set; }
		public CacheTypes CacheType { get; set; }
	}

	public enum CacheTypes
	{
		Dictionary,
		Lookup
	}
}
