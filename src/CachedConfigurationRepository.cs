/*
 * Presents one configuration version to callers, serving reads from an in-memory object cache and
 * sending writes to a physical repository. Add and Update go straight to the physical repository
 * and then run entity extension. The cache only learns of changes when SaveChanges raises its
 * added, deleted and updated events, which this class wires to cache updates before passing them
 * on. The cache for the version and user must already be warmed when the constructor runs.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Entities;


namespace FendaVia.Em2s
{
	internal class CachedConfigurationRepository : IConfigurationRepository, IDisposable
	{
		private readonly IObjectRepositoryCache inMemoryObjectRepositoryCache;
		private readonly IConfigurationRepository physicalConfigurationRepository;
		private readonly bool fromAutoConfiguration;
		private readonly ConfigurationUser user;
		private readonly IConfigurationRepositoryEntityCreationContextFactory contextFactory;
		private readonly IEntityExtensionService entityExtensionService;
		private readonly IEntityAdditionalInformationProvider entityAdditionalInformationProvider;

		public CachedConfigurationRepository(
			IConfigurationApplication application,
			ConfigurationVersion version,
			IConfigurationRepository physicalConfigurationRepository,
			bool fromAutoConfiguration = false,
			ConfigurationUser user = null)
		{
			var cacheManager = application.GetService<IConfigurationRepositoryCacheManager>();

			this.physicalConfigurationRepository = physicalConfigurationRepository;
			this.fromAutoConfiguration = fromAutoConfiguration;
			this.user = user;

			// Throws InvalidOperationException if the manager has not been warmed for this version
			// and user, so construction goes through a factory that warms first.
			inMemoryObjectRepositoryCache = cacheManager.Get(new ObjectRepositoryCacheRequest(version, user));
			contextFactory = application.GetService<IConfigurationRepositoryEntityCreationContextFactory>();
			entityExtensionService = application.GetService<IEntityExtensionService>();
			// Optional and may be null, which Get handles with a null-conditional call.
			entityAdditionalInformationProvider = application.TryGetService<IEntityAdditionalInformationProvider>();
		}

		public void Add(IEntityBase entity)
		{
			physicalConfigurationRepository.Add(entity);
			entityExtensionService.ExtendEntities(this, [entity]);
		}
		public TEntity ApplyCurrentValues<TEntity>(TEntity entity) where TEntity : EntityBase
		{
			return physicalConfigurationRepository.ApplyCurrentValues(entity);
		}
		public IEntityBase CreateEntity(CreateEntityObjectCriteria criteria)
		{
			var entity = (EntityBase)ReflectionHelper
				.InstantiateOrGetUninitialized(criteria.EntityType);
			// The parent is looked up through Get, so it comes from the cache rather than the
			// physical store.
			if (criteria.ParentId.HasValue)
				entity.Parent = this.Get(criteria.ParentId.Value);
			if (!string.IsNullOrEmpty(criteria.EntityName))
				entity.Name = criteria.EntityName;

			// Attached properties are filled in before the creation context is built and before
			// Create runs on the entity.
			entityExtensionService.CompleteAttachedProperties([entity]);
			var context = contextFactory.Create(this).CreateContext(entity);

			entity.Create(context);

			return entity;
		}
		public void Delete(EntityBase entity)
		{
			// The entity is fetched again by Id from the physical repository, so that repository
			// deletes its own instance instead of the cached copy passed in.
			var request = new ObjectCriteria();
			request.ObjectIds.Add(entity.Id);
			// Use database entity
			entity = (EntityBase)physicalConfigurationRepository.Get(request).SingleOrDefault();
			physicalConfigurationRepository.Delete(entity);
		}
		[Obsolete("Dot not use. Use the Get() method and for each retrieved entity call the Delete() method")]
		public void DeleteAll()
		{
			foreach (var entity in Get(new ObjectCriteria()).OfType<EntityBase>())
			{
				Delete(entity);
			}
		}
		public void Dispose()
		{
			((IDisposable)physicalConfigurationRepository).Dispose();
		}
		public IEntityBase[] Get(ObjectCriteria criteria)
		{
			// Reads only the in-memory cache, filtered by the auto-configuration flag and user
			// given at construction; the physical repository is not queried here.
			var entities = inMemoryObjectRepositoryCache.Find(criteria, fromAutoConfiguration, user);
			entityAdditionalInformationProvider?.CompleteAdditionalInformation(this, criteria, entities);

			return entities;
		}
		public void SaveChanges(ConfigurationRepositorySaveChangesOptions options)
		{
			// A fresh options object carries Context and Progress; the caller's handlers hear each
			// change after the cache updates below.
			var callerOptions = options;
			options = new ConfigurationRepositorySaveChangesOptions
			{
				Context = options.Context,
				Progress = options.Progress
			};

			options.EntityAdded += (_, e) => this.inMemoryObjectRepositoryCache.Update(
				new CacheUpdateOptions().WithAddedEntities([e]), user);

			options.EntityDeleted += (_, e) => this.inMemoryObjectRepositoryCache.Update(
				new CacheUpdateOptions().WithDeletedEntities([e]), user);

			options.EntityUpdated += (_, e) => this.inMemoryObjectRepositoryCache.Update(
				new CacheUpdateOptions().WithUpdatedEntities([e]), user);

			// The physical repository only sees this new options object, so the caller's handlers
			// receive events through these forwarders.
			options.EntityAdded += callerOptions.OnEntityAdded;
			options.EntityDeleted += callerOptions.OnEntityDeleted;
			options.EntityUpdated += callerOptions.OnEntityUpdated;

			physicalConfigurationRepository.SaveChanges(options);
		}

		public void Update(IEntityBase entity)
		{
			physicalConfigurationRepository.Update(entity);
			entityExtensionService.ExtendEntities(this, [entity]);
		}
	}
}
