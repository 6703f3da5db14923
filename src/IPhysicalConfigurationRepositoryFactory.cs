namespace FendaVia.Em2s;

using FendaVia.Em2s.Configuration;

/// <summary>
/// Represents interface of physical configuration repository factory
/// </summary>
public interface IPhysicalConfigurationRepositoryFactory
{
    /// <summary>
    /// Gets requested repository
    /// </summary>
    /// <param name="version">Requested configuration version</param>
    /// <param name="fromAutoConfiguration">Indicates whether a user act from an auto configuration process</param>
    /// <param name="user">Configuration user to whom repository is adapted</param>
    /// <returns>The repository implementation</returns>
    IConfigurationRepository GetRepository(ConfigurationVersion version, bool fromAutoConfiguration = false, ConfigurationUser? user = null);
}
