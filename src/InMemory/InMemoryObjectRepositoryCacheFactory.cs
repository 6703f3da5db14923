/*
 * Creates the in-memory object repository cache for one configuration version, seeded with the
 * given entities and handed the physical repository factory.
 */
using System.Collections.Generic;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.InMemory;

internal class InMemoryObjectRepositoryCacheFactory : IObjectRepositoryCacheFactory
{
    public IObjectRepositoryCache Create(IPhysicalConfigurationRepositoryFactory physicalConfigurationRepositoryFactory, ConfigurationVersion version, IEnumerable<IEntityBase> entities)
    {
        return new InMemoryObjectRepositoryCache(physicalConfigurationRepositoryFactory, version, entities);
    }
}
