/*
 * Opens repositories for a version. The tests show that edits to entities from the
 * auto-configuration repository stay unseen by other repositories.
 */
namespace FendaVia.Em2s.Configuration
{
    public interface IConfigurationRepositoriesFactory
    {
        IConfigurationApplication Application { get; }
        IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version);
        IConfigurationRepository CreateConfigurationRepositoryForAutoConfiguration(ConfigurationVersion version);
    }
}
