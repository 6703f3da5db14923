/*
 * Carries the added, updated and deleted entities of one save into IObjectRepositoryCache.Update.
 * Each With method replaces one sequence and returns the same instance so the calls chain. A kind
 * that is never set stays an empty sequence, and the sequences are kept exactly as passed in.
 */
namespace FendaVia.Em2s
{
	/// <summary>
	/// The saved changes to mirror into a cache.
	/// </summary>
	public class CacheUpdateOptions
	{
		public IEnumerable<IEntityBase> AddedEntities { get; private set; } = [];
		public IEnumerable<IEntityBase> UpdatedEntities { get; private set; } = [];
		public IEnumerable<IEntityBase> DeletedEntities { get; private set; } = [];

		public CacheUpdateOptions WithAddedEntities(IEnumerable<IEntityBase> entities)
		{
			AddedEntities = entities;
			return this;
		}

		public CacheUpdateOptions WithUpdatedEntities(IEnumerable<IEntityBase> entities)
		{
			UpdatedEntities = entities;
			return this;
		}

		public CacheUpdateOptions WithDeletedEntities(IEnumerable<IEntityBase> entities)
		{
			DeletedEntities = entities;
			return this;
		}
	}
}
