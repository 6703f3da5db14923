/*
 * Holds the fields of an in-memory cache for one configuration version: the entities by id, and
 * for each entity a set of dependent ids and a list of current references. Concurrent dictionaries
 * let several threads read and write them. The four user-layer members of IObjectRepositoryCache
 * always throw NotSupportedException, so per-user calls must not reach this cache.
 */
using System.Collections.Concurrent;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.InMemory;

using System;
using System.Collections.Generic;

/// <summary>
/// The state of the cache. It keeps no user layer: the non-shared manager gives each editing user
/// a whole copy, so the user-layer members are not supported.
/// </summary>
internal sealed partial class InMemoryObjectRepositoryCache
{
    private readonly IPhysicalConfigurationRepositoryFactory sqlConfigurationRepositoryFactory;
    private readonly ConfigurationVersion configurationVersion;
    private readonly ConcurrentDictionary<Guid, IEntityBase> cachedEntities;
    /// <summary>
    /// Keyed by entity id. Each value holds a HashSet of ids, so a dependent id is listed only
    /// once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, EntityDependencies> entityDependencies;
    /// <summary>
    /// Keyed by entity id. Each value holds a list of EntityReferenceProperty items, and a list
    /// allows repeats.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CurrentReferences> currentReferences;

    /// <summary>
    /// Always throws, whatever the user, because this cache tracks no per-user warm state.
    /// </summary>
    public bool IsCacheWarmedForUser(ConfigurationUser user)
    {
        throw new NotSupportedException("This cache keeps no user layer");
    }

    public void TagCacheAsWarmedForUser(ConfigurationUser user)
    {
        throw new NotSupportedException("This cache keeps no user layer");
    }

    public void ResetUserVersion(ConfigurationUser user)
    {
        throw new NotSupportedException("This cache keeps no user layer");
    }

    public void ApplyUserModificationsFromPreviousCache(IObjectRepositoryCache cache)
    {
        throw new NotSupportedException("This cache keeps no user layer");
    }

    private partial class EntityDependencies
    {
        public HashSet<Guid> DependentEntities { get; }
    }

    private partial class CurrentReferences
    {
        public List<EntityReferenceProperty> Properties { get; }
    }
}
