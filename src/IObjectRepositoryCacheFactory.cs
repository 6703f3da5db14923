/*
 * Contract for building an object repository cache for one configuration version from given
 * entities.
 */
using System.Collections.Generic;

namespace FendaVia.Em2s;

using FendaVia.Em2s.Configuration;

internal interface IObjectRepositoryCacheFactory
{
    IObjectRepositoryCache Create(IPhysicalConfigurationRepositoryFactory physicalConfigurationRepositoryFactory, ConfigurationVersion version, IEnumerable<IEntityBase> entities);
}
