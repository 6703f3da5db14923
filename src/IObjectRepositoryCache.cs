/*
 * Holds one version's entities in memory. Find queries them, and Update keeps them in step after
 * saves. The user argument picks a user's layer when an implementation keeps one, and the
 * warm-tag, reset and carry-over members manage that layer.
 */
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s
{
	/// <summary>
	/// The entities of one configuration version held in memory.
	/// </summary>
	public interface IObjectRepositoryCache
	{
		IEntityBase[] Find(ObjectCriteria criteria, bool fromAutoConfiguration = false, ConfigurationUser user = null);
		void Update(CacheUpdateOptions options, ConfigurationUser user = null);
		bool IsCacheWarmedForUser(ConfigurationUser user);
		void TagCacheAsWarmedForUser(ConfigurationUser user);
		void ResetUserVersion(ConfigurationUser user);
		void ApplyUserModificationsFromPreviousCache(IObjectRepositoryCache cache);
	}
}
