namespace FendaVia.Em2s
{
	public class CacheOptions
	{
		/// <summary>
		/// Minutes a cached version lives; MemoryCache refuses 0.
		/// </summary>
		public int CachedVersionTimeToLive { get; set; } = 60;
	}
}
