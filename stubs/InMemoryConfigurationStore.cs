// Stand-in for the product's configuration database: an in-memory store, one per application,
// holding the entities of each version and, for each user who edits, that user's saved changes,
// which only that user sees. It hands out copies, as a database would.
using FendaVia.Em2s.Configuration.MultiUser;

namespace FendaVia.Em2s.Configuration
{
	public class InMemoryConfigurationStore : IUserModificationsProvider
	{
		private readonly object sync = new();
		private readonly Dictionary<int, Dictionary<Guid, StoredEntity>> versions = [];
		private readonly Dictionary<(int VersionId, string UserId), UserLayer> userLayers = [];

		/// <summary>
		/// The version's entities, overlaid by the changes of a user in edition; all, or those ids.
		/// </summary>
		public IEntityBase[] Get(int versionId, ConfigurationUser user, ICollection<Guid> ids)
		{
			lock (sync)
			{
				var entities = GetVersion(versionId).ToDictionary(e => e.Key, e => e.Value.Entity);
				if (IsInEdition(user) && userLayers.TryGetValue((versionId, user.UserId), out var layer))
				{
					foreach (var (id, entity) in layer.Changes)
					{
						if (entity is null)
							entities.Remove(id);
						else
							entities[id] = entity;
					}
				}

				return entities.Values.Where(e => ids.Count == 0 || ids.Contains(e.Id)).Select(Copy).ToArray();
			}
		}

		/// <summary>
		/// Stores one change: in the user's layer for a user in edition, else in the version.
		/// </summary>
		public void Save(int versionId, ConfigurationUser user, IEntityBase entity, bool removed)
		{
			lock (sync)
			{
				var version = GetVersion(versionId);
				if (IsInEdition(user))
				{
					if (!userLayers.TryGetValue((versionId, user.UserId), out var layer))
						userLayers[(versionId, user.UserId)] = layer = new UserLayer();

					if (version.TryGetValue(entity.Id, out var stored))
						layer.TakenRevisions.TryAdd(entity.Id, stored.Revision);
					layer.Changes[entity.Id] = removed ? null : Copy(entity);
				}
				else if (removed)
				{
					version.Remove(entity.Id);
				}
				else
				{
					var revision = version.TryGetValue(entity.Id, out var stored) ? stored.Revision + 1 : 0;
					version[entity.Id] = new StoredEntity(Copy(entity), revision);
				}
			}
		}

		/// <summary>
		/// The user's changed entities whose stored version changed since the user took them.
		/// </summary>
		public List<EntityConflict> GetConflicts(int versionId, ConfigurationUser user)
		{
			lock (sync)
			{
				if (!IsInEdition(user) || !userLayers.TryGetValue((versionId, user.UserId), out var layer))
					return [];

				var version = GetVersion(versionId);
				return layer.TakenRevisions
					.Where(t => !version.TryGetValue(t.Key, out var stored) || stored.Revision != t.Value)
					.Select(t => new EntityConflict(layer.Changes[t.Key] is { } entity ? Copy(entity) : null))
					.ToList();
			}
		}

		public UserModification GetUserModifications(string userId)
		{
			lock (sync)
			{
				var changes = userLayers.Where(l => l.Key.UserId == userId).SelectMany(l => l.Value.Changes).ToArray();
				return new UserModification(
					changes.Where(c => c.Value is not null).Select(c => c.Key).ToHashSet(),
					changes.Where(c => c.Value is null).Select(c => c.Key).ToHashSet());
			}
		}

		private static bool IsInEdition(ConfigurationUser user)
		{
			return user is { IsDefined: true, AccessConfigurationInEdition: true };
		}

		/// <summary>
		/// A detached copy: references keep their ids only.
		/// </summary>
		private static IEntityBase Copy(IEntityBase entity)
		{
			var copy = entity.DeepCloneByPreservingReferences();
			foreach (var property in ObjectHelper.GetEntityReferences(copy, ConfigurationPersistableObjectVisitorContext.Instance))
			{
				if (property.Reference is { IsEmbedded: false } reference)
					reference.Instance = null;
			}

			return copy;
		}

		private Dictionary<Guid, StoredEntity> GetVersion(int versionId)
		{
			if (!versions.TryGetValue(versionId, out var version))
				versions[versionId] = version = [];

			return version;
		}

		private record StoredEntity(IEntityBase Entity, int Revision);

		private class UserLayer
		{
			/// <summary>
			/// The user's copy of each entity they changed; null when removed.
			/// </summary>
			public Dictionary<Guid, IEntityBase> Changes { get; } = [];

			/// <summary>
			/// The stored revision of each version entity when the user first changed it.
			/// </summary>
			public Dictionary<Guid, int> TakenRevisions { get; } = [];
		}
	}
}
