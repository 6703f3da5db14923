/*
 * Keeps one object repository cache per configuration version id, shared by all users, with each
 * user's modifications layered inside that cache. Warm loads the version through the base class
 * and, the first time a user needs it, replays that user's stored modifications into the cache.
 * Get only returns caches that are already present, so Warm must run first. Other members reset a
 * user's view, drop a version's cache, or move a cache and its user modifications onto a new
 * version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s;

internal sealed class SharedConfigurationRepositoryCacheManager(IConfigurationApplication application,
    IObjectRepositoryCacheFactory objectRepositoryCacheFactory,
    ILogger<SharedConfigurationRepositoryCacheManager> logger,
    IOptions<MemoryCacheOptions> memoryCacheOptions,
    IOptions<CacheOptions> cacheOptions,
    IPhysicalConfigurationRepositoryFactory physicalConfigurationRepositoryFactory) : ConfigurationRepositoryCacheManager(
    application,
    objectRepositoryCacheFactory,
    logger,
    memoryCacheOptions,
    cacheOptions,
    physicalConfigurationRepositoryFactory)
{
    ~SharedConfigurationRepositoryCacheManager()
    {
        Dispose(false);
    }

    public override IObjectRepositoryCache Get(ObjectRepositoryCacheRequest request)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // Nothing is loaded here: a version that Warm has not cached, or whose cache was disposed,
        // makes Get throw.
        if (ObjectRepositoryCaches.TryGetValue(request.Version.Id, out IObjectRepositoryCache? cache) is false)
        {
            throw new InvalidOperationException("The cache should be warmed first before been accessed");
        }

        return cache!;
    }

    public override ConfigurationRepositoryCacheWarmInfo Warm(ConfigurationRepositoryCacheWarmContext context)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        var result = WarmConfigurationVersion(context, out var fromCache, out var cache);

        // User changes are replayed once per user and cache. The tag is set only after
        // ApplyUserChanges succeeds, so a later Warm skips the replay, while an exception leaves
        // it untagged and the next Warm tries again.
        if (cache is not null && UseUserCache(context.Version, context.User) && cache.IsCacheWarmedForUser(context.User) is false)
        {
            var stopwatch = Stopwatch.StartNew();

            Logger.LogInformation("Applying {User} modification for version {VersionId}...", context.User.UserId, context.Version.Id);

            ApplyUserChanges(cache, context.Version, context.User);
            cache.TagCacheAsWarmedForUser(context.User);

            stopwatch.Stop();

            Logger.LogInformation("Modification of {User} for version {VersionId} applied in {DurationInMs} ms...",
                context.User.UserId, context.Version.Id, stopwatch.ElapsedMilliseconds);
        }

        // Without a warm result, zero entities and zero time are reported, but FromCache is still
        // passed through.
        return result is null
            ? new ConfigurationRepositoryCacheWarmInfo(0, TimeSpan.Zero) { FromCache = fromCache }
            : new ConfigurationRepositoryCacheWarmInfo(result.Entities.Length, result.Elapsed) { FromCache = fromCache };
    }

    public override void ResetUserVersion(ConfigurationRepositoryCacheWarmContext context)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // Only a defined user accessing the configuration in edition, on a version that already
        // has a cache, is reset; any other call does nothing.
        if (context.User?.IsDefined is true && context.User.AccessConfigurationInEdition && ObjectRepositoryCaches.TryGetValue(context.Version.Id, out IObjectRepositoryCache? cache))
        {
            cache!.ResetUserVersion(context.User);
        }
    }

    public override void DisposeVersionCache(int versionId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        ObjectRepositoryCaches.Remove(versionId);
        Logger.LogDebug("Cache for version {VersionId} disposed", versionId);
    }

    public override void TransferVersionCache(
        ConfigurationVersion previousVersion,
        ConfigurationUser user,
        ConfigurationVersion newVersion)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        var previousCache = (IObjectRepositoryCache)ObjectRepositoryCaches.Get(previousVersion.Id);
        // The new cache is seeded with the entities as this user sees them, and the previous
        // cache's user modifications are then copied onto it.
        var entities = previousCache.Find(new ObjectCriteria(), false, user);

        var cache = ObjectRepositoryCacheFactory.Create(PhysicalConfigurationRepositoryFactory, newVersion, entities);
        cache.ApplyUserModificationsFromPreviousCache(previousCache);

        SetObjectRepositoryCache(newVersion.Id, cache);
    }

    /// <summary>
    /// Compares the user's stored modifications with the cache as read with no user, then sends one
    /// update. Example: cached ids {1, 2, 3}, modified {2, 4} and removed {3} give entity 2
    /// updated, 4 added and 3 deleted.
    /// </summary>
    private void ApplyUserChanges(IObjectRepositoryCache cache, ConfigurationVersion version, ConfigurationUser user)
    {
        using var scope = serviceProvider.CreateScope();
        var userModificationsProvider = scope.ServiceProvider.GetRequiredService<Configuration.MultiUser.IUserModificationsProvider>();

        var userModifications = userModificationsProvider.GetUserModifications(user.UserId);

        var existingEntities = cache.Find(new ObjectCriteria(), false, null);
        var existingEntitiesId = new HashSet<Guid>(existingEntities.Select(e => e.Id));

        IEntityBase[] updatedEntities;

        // The physical repository is opened for this user only when something was modified, and it
        // is disposed once its entities are read.
        if (userModifications.IdsOfModifiedEntities.Count > 0)
        {
            var criteria = new ObjectCriteria();
            criteria.ObjectIds.AddRange(userModifications.IdsOfModifiedEntities);

            using var repository = GetPhysicalConfigurationRepository(version, false, user);
            updatedEntities = repository.Get(criteria).ToArray();
        }
        else
        {
            updatedEntities = [];
        }

        // The join keeps the freshly read entity objects, not the cached ones, for ids already in
        // the cache.
        var updatedEntitiesAlreadyExist = existingEntitiesId
            .Join(updatedEntities, id => id, e => e.Id, (_, u) => u)
            .ToArray();

        var addedEntities = updatedEntities
            .Where(e => existingEntitiesId.Contains(e.Id) is false)
            .ToArray();

        // Removed ids that are not in the cache are ignored.
        var removedEntities = existingEntities
            .Join(userModifications.IdsOfRemovedEntities, e => e.Id, id => id, (e, _) => e)
            .ToArray();

        var update = new CacheUpdateOptions()
            .WithAddedEntities(addedEntities)
            .WithUpdatedEntities(updatedEntitiesAlreadyExist)
            .WithDeletedEntities(removedEntities);

        cache.Update(update, user);
    }
}
