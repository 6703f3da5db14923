namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// Keeps the caches of the configuration versions and of the users who edit them.
    /// </summary>
    public interface IConfigurationRepositoryCacheManager
    {
        IObjectRepositoryCache Get(ObjectRepositoryCacheRequest request);
        ConfigurationRepositoryCacheWarmInfo Warm(ConfigurationRepositoryCacheWarmContext context);
        IConfigurationRepository GetPhysicalConfigurationRepository(ConfigurationVersion version, bool fromAutoConfiguration = false, ConfigurationUser user = null);
        void ResetUserVersion(ConfigurationRepositoryCacheWarmContext context);
        void DisposeVersionCache(int versionId);
        void TransferVersionCache(ConfigurationVersion previousVersion, ConfigurationUser user, ConfigurationVersion newVersion);
    }
}
