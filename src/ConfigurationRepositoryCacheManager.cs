/*
 * Keeps per-version caches of configuration entities in a MemoryCache, with an optional per-user
 * layer for users who edit the configuration. A shared entry is keyed by the version Id as an int
 * and is loaded from the physical repository. A user entry is keyed by the string
 * "{versionId}_{userId}" and is built by cloning the shared entries and applying that user's
 * modifications. Warm loads the shared entry and then the user entry, each under its own semaphore
 * with a second lookup after entering; Get only reads. userCacheKeys remembers the user keys per
 * version so they can be removed together with the version.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Configuration.MultiUser;
using FendaVia.Em2s.Runtime;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace FendaVia.Em2s
{
	internal class ConfigurationRepositoryCacheManager : IConfigurationRepositoryCacheManager, IDisposable
	{
		/// <summary>
		/// Maps a version Id to the user cache keys created for it; the inner dictionary serves as
		/// a concurrent set, each value being true.
		/// </summary>
		private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, bool>> userCacheKeys = new();
		/// <summary>
		/// Serialises the building of user cache entries; globalCacheSemaphore below does the same
		/// for shared version entries.
		/// </summary>
		private readonly SemaphoreSlim userVersionCacheSemaphore = new(1);
		private readonly IOptions<CacheOptions> cacheOptions;
		private readonly SemaphoreSlim globalCacheSemaphore = new(1);
		internal readonly IMemoryCache ObjectRepositoryCaches;
		protected readonly IObjectRepositoryCacheFactory ObjectRepositoryCacheFactory;
		protected readonly IPhysicalConfigurationRepositoryFactory PhysicalConfigurationRepositoryFactory;
		protected readonly ILogger Logger;
		protected readonly IRootServiceProvider serviceProvider;
		protected bool disposed = false;

		public ConfigurationRepositoryCacheManager(IConfigurationApplication application,
			IObjectRepositoryCacheFactory objectRepositoryCacheFactory,
			ILogger<ConfigurationRepositoryCacheManager> logger,
			IOptions<MemoryCacheOptions> memoryCacheOptions,
			IOptions<CacheOptions> cacheOptions,
			IPhysicalConfigurationRepositoryFactory physicalConfigurationRepositoryFactory)
		{
			ObjectRepositoryCacheFactory = objectRepositoryCacheFactory;
			Logger = logger;
			this.cacheOptions = cacheOptions;
			this.serviceProvider = application.GetService<IRootServiceProvider>();
			ObjectRepositoryCaches = new MemoryCache(memoryCacheOptions);
			PhysicalConfigurationRepositoryFactory = physicalConfigurationRepositoryFactory;
		}

		~ConfigurationRepositoryCacheManager()
		{
			Dispose(false);
		}

		public bool IsLoaded { get; private set; }

		public IConfigurationRepository GetPhysicalConfigurationRepository(ConfigurationVersion version, bool fromAutoConfiguration = false, ConfigurationUser user = null)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			return PhysicalConfigurationRepositoryFactory
				.GetRepository(version, fromAutoConfiguration, user);
		}

		public virtual IObjectRepositoryCache Get(ObjectRepositoryCacheRequest request)
		{
			ObjectDisposedException.ThrowIf(disposed, this);

			// Example: version 7 with an editing user "u1" looks up "7_u1", while any other user
			// looks up the boxed int 7. The int 7 and a string "7" are different keys.
			object key = UseUserCache(request.Version, request.User)
				? $"{request.Version.Id}_{request.User.UserId}" : request.Version.Id;
			// Entries expire CachedVersionTimeToLive minutes after they were set, so a cache that
			// was warmed earlier can still be gone here.
			if (!ObjectRepositoryCaches.TryGetValue(key, out IObjectRepositoryCache repositoryCache))
				throw new InvalidOperationException("The cache should be warmed first before been accessed");

			return repositoryCache;
		}
		public virtual ConfigurationRepositoryCacheWarmInfo Warm(ConfigurationRepositoryCacheWarmContext context)
		{
			ObjectDisposedException.ThrowIf(disposed, this);

			var result = WarmConfigurationVersion(context, out bool fromCache,
				out IObjectRepositoryCache cachedVersion);

			// cachedVersion is the shared entry, either found or just loaded; the user layer is
			// built from it.
			if (cachedVersion is not null && UseUserCache(context.Version, context.User))
			{
				var userCachedPartKey = $"{context.Version.Id}_{context.User.UserId}";
				if (!ObjectRepositoryCaches.TryGetValue(userCachedPartKey, out object _))
				{
					try
					{
						userVersionCacheSemaphore.Wait();
						// Checked again after entering the semaphore, because another thread may
						// have built the same user entry while this one waited.
						if (!ObjectRepositoryCaches.TryGetValue(userCachedPartKey, out object _))
							result = LoadUserVersion(cachedVersion, context);
					}
					finally
					{
						userVersionCacheSemaphore.Release();
					}
				}
			}

			// A null result means nothing was loaded on this call, as when both entries were
			// already resident, so zero entities and zero time are reported.
			if (result is null)
				return new ConfigurationRepositoryCacheWarmInfo(0, TimeSpan.Zero) { FromCache = fromCache };

			return new ConfigurationRepositoryCacheWarmInfo(result.Entities.Length, result.Elapsed)
			{ FromCache = fromCache };
		}
		public virtual void ResetUserVersion(ConfigurationRepositoryCacheWarmContext context)
		{
			ObjectDisposedException.ThrowIf(disposed, this);

			// Only editing users have a user layer, and it can be rebuilt only while the shared
			// version entry is still resident; otherwise nothing happens.
			if (context.User is null || !context.User.IsDefined
				|| !context.User.AccessConfigurationInEdition
				|| !ObjectRepositoryCaches.TryGetValue(context.Version.Id, out IObjectRepositoryCache repositoryCache))
			{
				return;
			}

			// Remove the user cache and reload the version part belonging to the user
			var userCachedPartKey = $"{context.Version.Id}_{context.User.UserId}";
			ObjectRepositoryCaches.Remove(userCachedPartKey);

			LoadUserVersion(repositoryCache, context);
		}
		public virtual void DisposeVersionCache(int versionId)
		{
			ObjectDisposedException.ThrowIf(disposed, this);

			// Removes the shared entry, then every user entry recorded for the version, then the
			// record itself.
			ObjectRepositoryCaches.Remove(versionId);
			if (userCacheKeys.TryGetValue(versionId, out ConcurrentDictionary<string, bool> userVersionKeys))
			{
				foreach (var key in userVersionKeys.Keys)
					ObjectRepositoryCaches.Remove(key);

				userCacheKeys.Remove(versionId, out var _);
			}

			Logger.LogDebug("Cache for version {VersionId} disposed", versionId);
		}
		public virtual void TransferVersionCache(ConfigurationVersion previousVersion, ConfigurationUser user, ConfigurationVersion newVersion)
		{
			ObjectDisposedException.ThrowIf(disposed, this);

			var cachedUserVersion = UseUserCache(previousVersion, user);
			// The key is cast to object so both branches give the same type, while the int key and
			// the string key stay distinct.
			var cachedKey = cachedUserVersion ? $"{previousVersion.Id}_{user.UserId}" : (object)previousVersion.Id;
			// Entities are read with the auto-configuration flag false, from the user entry when
			// the user edits and from the shared entry otherwise.
			var entities = ObjectRepositoryCaches.Get<IObjectRepositoryCache>(cachedKey)
				.Find(new ObjectCriteria(), false, user);

			if (cachedUserVersion)
			{
				// Put back the previous version with the user content (otherwise it will give the new version of the configuration)
				var previousUserVersion = ObjectRepositoryCacheFactory.Create(PhysicalConfigurationRepositoryFactory, previousVersion, entities);
				this.SetObjectRepositoryCache(previousVersion.Id, previousUserVersion);
			}

			// Move to the new version the initial cache part
			var updatedContainer = ObjectRepositoryCacheFactory.Create(PhysicalConfigurationRepositoryFactory, newVersion, entities.DeepCloneByPreservingReferences());
			SetObjectRepositoryCache(newVersion.Id, updatedContainer);
			Logger.LogDebug("Cache for version {VersionId} transferred to {NewVersionId}", previousVersion.Id, newVersion.Id);

			if (cachedUserVersion)
			{
				// Cached the update content still belonging to the user
				var updateUserRepo = ObjectRepositoryCacheFactory.Create(PhysicalConfigurationRepositoryFactory, newVersion, entities.DeepCloneByPreservingReferences());
				// The user also gets a separately cloned copy under the new version, and the key
				// is recorded so later disposal finds it.
				SetObjectRepositoryCache($"{newVersion.Id}_{user.UserId}", updateUserRepo);
				userCacheKeys.GetOrAdd(newVersion.Id, _ => new ConcurrentDictionary<string, bool>())[$"{newVersion.Id}_{user.UserId}"] = true;

				Logger.LogDebug("Cache for version {VersionId} of user {UserId} transferred to {NewVersionId}", previousVersion.Id, user.UserId, newVersion.Id);
			}

			// Remove the user caches of the previous version
			if (userCacheKeys.TryGetValue(previousVersion.Id, out ConcurrentDictionary<string, bool> userVersionKeys))
			{
				// Every recorded user entry of the previous version is removed; the previous
				// version keeps only its shared entry, which for an editing user now holds that
				// user's content.
				foreach (var key in userVersionKeys.Keys)
					ObjectRepositoryCaches.Remove(key);

				userCacheKeys.Remove(previousVersion.Id, out var _);
			}

			Logger.LogDebug("All user caches for version {VersionId} have been deleted", previousVersion.Id);
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected LoadVersionResult WarmConfigurationVersion(ConfigurationRepositoryCacheWarmContext context,
			out bool fromCache, out IObjectRepositoryCache cache)
		{
			LoadVersionResult result = null;

			// Check if the version has already be cached
			fromCache = true;
			// A hit returns a null result with fromCache true, meaning no load happened on this
			// call.
			if (ObjectRepositoryCaches.TryGetValue(context.Version.Id, out cache))
				return result;

			// Someone else is already loading the previous version
			try
			{
				globalCacheSemaphore.Wait();
				if (!ObjectRepositoryCaches.TryGetValue(context.Version.Id, out cache))
				{
					// Loads with a null user so the shared entry holds the version's common
					// content, not one user's edits.
					result = WarmConfigurationVersion(new ConfigurationRepositoryCacheWarmContext(context.Version, null));
					cache = result.Cache;
					fromCache = false;
				}
			}
			finally
			{
				globalCacheSemaphore.Release();
			}

			return result;
		}

		protected static bool UseUserCache(ConfigurationVersion version, ConfigurationUser user)
		{
			// Only defined users who access the configuration in edition get a separate user cache
			// entry.
			return user is not null
			&& user.IsDefined
			&& user.AccessConfigurationInEdition;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			// When called from the finalizer, disposing is false and only the flag is set; the
			// memory cache is left alone.
			if (disposing)
			{
				// Free any managed and unmanaged objects here.
				this.ObjectRepositoryCaches.Dispose();
			}

			disposed = true;
		}
		protected LoadVersionResult WarmConfigurationVersion(ConfigurationRepositoryCacheWarmContext context)
		{
			// IsLoaded stays false while any load runs and turns true when it finishes.
			IsLoaded = false;

			Logger.LogInformation("Warming configuration cache for version {VersionId}...", context.Version.Id);
			var chrono = Stopwatch.StartNew();
			var criteria = new ObjectCriteria { IncludeEntityReferencesName = true };
			// The physical repository is created for this load only and disposed when the method
			// returns.
			using var physicalRepository = this.GetPhysicalConfigurationRepository(context.Version, false, context.User);
			var entities = physicalRepository.Get(criteria);
			var versionCache = this.ObjectRepositoryCacheFactory.Create(PhysicalConfigurationRepositoryFactory, context.Version, entities);

			this.SetObjectRepositoryCache(context.Version.Id, versionCache);

			IsLoaded = true;
			chrono.Stop();

			Logger.LogInformation("Cache for version {VersionId} loaded in {DurationInMs} ms. Total entities loaded: {TotalEntities}",
				context.Version.Id, chrono.ElapsedMilliseconds, entities.Length);

			return new LoadVersionResult(versionCache, entities, chrono.Elapsed);
		}
		protected void SetObjectRepositoryCache(object key, IObjectRepositoryCache cache)
		{
			var options = new MemoryCacheEntryOptions()
			{
				AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheOptions.Value.CachedVersionTimeToLive)
			};

			ObjectRepositoryCaches.Set(key, cache, options);
		}
		private LoadVersionResult LoadUserVersion(IObjectRepositoryCache repositoryCache, ConfigurationRepositoryCacheWarmContext context)
		{
			IsLoaded = false;

			Logger.LogInformation("Warming configuration cache for version {VersionId} of user {UserId}...",
				context.Version.Id, context.User.UserId);
			var chrono = Stopwatch.StartNew();
			Logger.LogDebug("Retrieve all entities from cached version {VersionId}...",
				context.Version.Id);
			var retrieveChrono = Stopwatch.StartNew();
			// Starts from the shared entry's entities, read with the auto-configuration flag false
			// and the given user.
			var entities = repositoryCache.Find(new ObjectCriteria(), false, context.User);
			retrieveChrono.Stop();

			Logger.LogDebug("Entities retrieved in {Elapsed}...", retrieveChrono.Elapsed);
			Logger.LogDebug("Cloning entities...");
			retrieveChrono.Restart();
			// Deep clones leave the shared entry untouched when the user's modifications are
			// applied below.
			var clonedEntities = entities
				.Cast<EntityBase>()
				.Select(e => e.DeepCloneByPreservingReferences())
				.ToArray();
			retrieveChrono.Stop();
			Logger.LogDebug("Entities cloned in {Elapsed}...", retrieveChrono.Elapsed);

			Logger.LogDebug("Retrieving {UserId} modifications of version {VersionId}...",
				context.User.UserId, context.Version.Id);
			retrieveChrono.Restart();

			UserModification userModifications = default;
			// The provider is resolved inside a service scope from the root provider and is used
			// only for this call.
			this.serviceProvider.RunUnderServiceScope<IUserModificationsProvider>(userModificationsProvider =>
			{
				userModifications = userModificationsProvider.GetUserModifications(context.User.UserId);
			});
			retrieveChrono.Stop();
			Logger.LogDebug("Modification retrieved in {Elapsed}...", retrieveChrono.Elapsed);

			Logger.LogDebug("Retrieving {UserId} modified entities of version {VersionId}...",
				context.User.UserId, context.Version.Id);
			retrieveChrono.Restart();

			Dictionary<Guid, IEntityBase> modifiedEntities;
			using var physicalRepository = this.GetPhysicalConfigurationRepository(context.Version, false, context.User);
			// Only the modified Ids are fetched from the physical repository; if there are none,
			// the dictionary is empty.
			if (userModifications.IdsOfModifiedEntities.Count > 0)
			{
				var modifiedCriteria = new ObjectCriteria();
				modifiedCriteria.ObjectIds.AddRange(userModifications.IdsOfModifiedEntities);
				modifiedEntities = physicalRepository.Get(modifiedCriteria)
					.ToDictionary(e => e.Id);
			}
			else
			{
				modifiedEntities = [];
			}

			HashSet<Guid> existingEntitiesId = new(clonedEntities.Select(e => e.Id));
			// Modified entities whose Id already exists in the shared copy count as updates; the
			// rest, below, count as additions.
			Dictionary<Guid, IEntityBase> updatedEntities = existingEntitiesId
				.Join(modifiedEntities.Values, id => id, e => e.Id, (id, u) => u)
				.ToDictionary(e => e.Id);

			IEntityBase[] addedEntities = modifiedEntities.Values
				.Where(e => !existingEntitiesId.Contains(e.Id))
				.ToArray();

			retrieveChrono.Stop();
			Logger.LogDebug("Modified entities retrieved in {Elapsed}...", retrieveChrono.Elapsed);
			Logger.LogDebug("Generate {UserId} entities collection...", context.User.UserId);
			retrieveChrono.Restart();

			// Example: shared {A, B, C}, modified {B', D} and removed {C} yield {A, B', D}, so C
			// is dropped, B is replaced and D is appended.
			clonedEntities = clonedEntities
				.Where(entity => !userModifications.IdsOfRemovedEntities.Contains(entity.Id))
				.Select(e => updatedEntities.TryGetValue(e.Id, out IEntityBase updatedItem) ? updatedItem : e)
				.Concat(addedEntities)
				.OfType<EntityBase>().ToArray();

			// EntityReferenceUpdater runs on the final merged array, after removals, replacements
			// and additions are all applied.
			new EntityReferenceUpdater(DataMemberObjectVisitorContext.Instance)
				.UpdateEntityReferences(clonedEntities);

			retrieveChrono.Stop();
			Logger.LogDebug("Entities of user {UserId} generated in {Elapsed}...",
				context.User.UserId, retrieveChrono.Elapsed);

			var versionCache = ObjectRepositoryCacheFactory.Create(PhysicalConfigurationRepositoryFactory, context.Version, clonedEntities);

			string userCachedPartKey = $"{context.Version.Id}_{context.User.UserId}";
			SetObjectRepositoryCache(userCachedPartKey, versionCache);
			IsLoaded = true;
			// The key is recorded under the version so DisposeVersionCache and
			// TransferVersionCache can remove it later.
			userCacheKeys.GetOrAdd(context.Version.Id, _ => new ConcurrentDictionary<string, bool>())[userCachedPartKey] = true;
			chrono.Stop();

			Logger.LogInformation("Cache for version {VersionId} of user {UserId} loaded in {DurationInMs} ms. Total entities loaded: {TotalEntities}",
				context.Version.Id, context.User.UserId, chrono.ElapsedMilliseconds, clonedEntities.Length);

			return new LoadVersionResult(versionCache, clonedEntities, chrono.Elapsed);
		}
		/// <summary>
		/// Holds the result of one load: the new cache, the entities it was built from and the time
		/// taken. Warm turns it into an entity count and an elapsed time.
		/// </summary>
		protected class LoadVersionResult
		{
			public LoadVersionResult(IObjectRepositoryCache cache, IEntityBase[] entities, TimeSpan elapsed)
			{
				Cache = cache;
				Entities = entities;
				Elapsed = elapsed;
			}

			public IObjectRepositoryCache Cache { get; }
			public IEntityBase[] Entities { get; }
			public TimeSpan Elapsed { get; }
		}
	}
}
