/*
 * Creates a SharedInMemoryObjectRepositoryCache for a configuration version, seeded with the given
 * entities and given the physical repository factory that it uses for conflicted queries.
 */
using System.Collections.Generic;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.InMemory
{
    public class SharedInMemoryObjectRepositoryCacheFactory : IObjectRepositoryCacheFactory
    {
        public IObjectRepositoryCache Create(IPhysicalConfigurationRepositoryFactory physicalConfigurationRepositoryFactory, ConfigurationVersion version, IEnumerable<IEntityBase> entities)
        {
            return new SharedInMemoryObjectRepositoryCache(physicalConfigurationRepositoryFactory, version, entities);
        }
    }
}
