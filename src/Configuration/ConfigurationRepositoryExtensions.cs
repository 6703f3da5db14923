/*
 * Looks up one entity by id through the criteria-based Get. It gives null when nothing matches,
 * and SingleOrDefault throws if several entities match.
 */
namespace FendaVia.Em2s.Configuration
{
    public static class ConfigurationRepositoryExtensions
    {
        public static IEntityBase Get(this IConfigurationRepository repository, Guid id)
        {
            var criteria = new ObjectCriteria();
            criteria.ObjectIds.Add(id);
            return repository.Get(criteria).SingleOrDefault();
        }
    }
}
