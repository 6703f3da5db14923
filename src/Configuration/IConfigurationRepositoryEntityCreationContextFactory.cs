/*
 * For a given repository, returns the factory that builds creation contexts for that repository's
 * entities.
 */
namespace FendaVia.Em2s.Configuration
{
    public interface IConfigurationRepositoryEntityCreationContextFactory
    {
        IEntityCreationContextFactory Create(IConfigurationRepository repository);
    }
}
