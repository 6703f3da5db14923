// Stand-in for the product's physical (database) configuration repository, over the
// InMemoryConfigurationStore of the application. Changes wait until SaveChanges, which stores them
// in the order made and raises an event for each.
using FendaVia.Em2s.Configuration.MultiUser;

namespace FendaVia.Em2s.Configuration
{
	/// <summary>
	/// Holds changes in a list until SaveChanges stores them in order and raises the matching event
	/// for each one. Dispose drops unsaved changes, CreateEntity always throws, and Get passes on
	/// only the criteria's ObjectIds.
	/// </summary>
	public class ConfigurationRepository : IConfigurationRepository
	{
		private readonly InMemoryConfigurationStore store;
		private readonly ConfigurationVersion version;
		private readonly ConfigurationUser user;
		private readonly List<(IEntityBase Entity, ChangeKind Kind)> pendingChanges = [];

		/// <summary>
		/// The last argument, the product's database session, has no use here.
		/// </summary>
		public ConfigurationRepository(IConfigurationApplication application, ConfigurationVersion version, bool fromAutoConfiguration, ConfigurationUser user, object session)
		{
			this.store = application.GetService<InMemoryConfigurationStore>();
			this.version = version;
			this.user = user ?? ConfigurationUser.Undefined;
		}

		private enum ChangeKind
		{
			Added,
			Updated,
			Deleted
		}

		public void Add(IEntityBase entity)
		{
			pendingChanges.Add((entity, ChangeKind.Added));
		}

		public TEntity ApplyCurrentValues<TEntity>(TEntity entity) where TEntity : EntityBase
		{
			Update(entity);
			return entity;
		}

		public IEntityBase CreateEntity(CreateEntityObjectCriteria criteria)
		{
			throw new NotSupportedException();
		}

		public void Delete(EntityBase entity)
		{
			pendingChanges.Add((entity, ChangeKind.Deleted));
		}

		[Obsolete("Dot not use. Use the Get() method and for each retrieved entity call the Delete() method")]
		public void DeleteAll()
		{
			foreach (var entity in Get(new ObjectCriteria()).OfType<EntityBase>())
				Delete(entity);
		}

		public IEntityBase[] Get(ObjectCriteria criteria)
		{
			return store.Get(version.Id, user, criteria.ObjectIds);
		}

		public IReadOnlyList<EntityConflict> GetAllConflictedEntities(bool fromAutoConfiguration)
		{
			return store.GetConflicts(version.Id, user);
		}

		public void SaveChanges(ConfigurationRepositorySaveChangesOptions options)
		{
			foreach (var (entity, kind) in pendingChanges)
			{
				store.Save(version.Id, user, entity, kind == ChangeKind.Deleted);
				if (kind == ChangeKind.Added)
					options.OnEntityAdded(this, entity);
				else if (kind == ChangeKind.Updated)
					options.OnEntityUpdated(this, entity);
				else
					options.OnEntityDeleted(this, entity);
			}

			pendingChanges.Clear();
		}

		public void Update(IEntityBase entity)
		{
			pendingChanges.Add((entity, ChangeKind.Updated));
		}

		public void Dispose()
		{
			pendingChanges.Clear();
		}
	}
}
