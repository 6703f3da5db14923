namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// What a warm loaded; FromCache when the version was already in memory.
    /// </summary>
    public class ConfigurationRepositoryCacheWarmInfo(int entitiesCount, TimeSpan elapsed)
    {
        public int EntitiesCount { get; } = entitiesCount;
        public TimeSpan Elapsed { get; } = elapsed;
        public bool FromCache { get; set; }
    }
}
