/*
 * Serves the object repository cache contract from a single SharedCache, applying change batches
 * and answering criteria queries per user, where a null user means ConfigurationUser.Undefined.
 * Find builds a lazy query from the criteria, materializes it, then fills in reference properties.
 * A query for conflicted entities replaces the cached set with user versions read from the
 * physical repository. The class also records which users were tagged as warmed and can take over
 * user changes from a previous cache of the same type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.InMemory
{
    internal sealed class SharedInMemoryObjectRepositoryCache : IObjectRepositoryCache
    {
        private readonly SharedCache sharedCache;
        private readonly IPhysicalConfigurationRepositoryFactory sqlConfigurationRepositoryFactory;
        private readonly ConfigurationVersion configurationVersion;
        /// <summary>
        /// User ids that TagCacheAsWarmedForUser has marked; undefined users are never added.
        /// </summary>
        private readonly HashSet<string> usersWhoModifiedEntities;


        public SharedInMemoryObjectRepositoryCache(IPhysicalConfigurationRepositoryFactory sqlConfigurationRepositoryFactory, ConfigurationVersion configurationVersion, IEnumerable<IEntityBase> entities)
        {
            this.sqlConfigurationRepositoryFactory = sqlConfigurationRepositoryFactory;
            this.configurationVersion = configurationVersion;
            this.sharedCache = new SharedCache(entities.ToArray());
            this.usersWhoModifiedEntities = new HashSet<string>();
        }

        public int EntitiesCount => this.sharedCache.EntitiesCount;

        public void Update(CacheUpdateOptions options, ConfigurationUser user = null)
        {
            if (user == null)
            {
                user = ConfigurationUser.Undefined;
            }

            // Adds run before updates and deletes, so an entity that is added and updated in the
            // same batch ends with the update applied.
            foreach (var entity in options.AddedEntities)
            {
                this.sharedCache.AddEntity(entity, user);
            }

            foreach (var entity in options.UpdatedEntities)
            {
                this.sharedCache.UpdateEntity(entity, user);
            }

            foreach (var entity in options.DeletedEntities)
            {
                this.sharedCache.RemoveEntity(entity, user);
            }
        }

        public IEntityBase[] Find(ObjectCriteria criteria, bool fromAutoConfiguration = false, ConfigurationUser user = null)
        {
            if (user == null)
            {
                user = ConfigurationUser.Undefined;
            }

            var entities = this.BuildQuery(criteria, fromAutoConfiguration, user).ToArray();
            this.sharedCache.IncludeReferencesProperties(criteria, entities, user);

            return entities;
        }

        public bool IsCacheWarmedForUser(ConfigurationUser user)
        {
            return user.IsDefined && this.usersWhoModifiedEntities.Contains(user.UserId);
        }

        public void TagCacheAsWarmedForUser(ConfigurationUser user)
        {
            if (user.IsDefined)
            {
                this.usersWhoModifiedEntities.Add(user.UserId);
            }
        }

        public void ResetUserVersion(ConfigurationUser user)
        {
            this.sharedCache.ResetUserVersion(user);
        }

        public void ApplyUserModificationsFromPreviousCache(IObjectRepositoryCache cache)
        {
            // User changes can only be copied between caches of this type, because their
            // SharedCache instances are paired directly.
            if (!(cache is SharedInMemoryObjectRepositoryCache otherSharedCache))
            {
                throw new NotSupportedException("Can only apply user modifications from a SharedInMemoryObjectRepositoryCache");
            }

            this.sharedCache.CopyUserModificationsFromOtherCache(otherSharedCache.sharedCache);
        }

        private IEnumerable<IEntityBase> BuildQuery(ObjectCriteria criteria, bool fromAutoConfiguration, ConfigurationUser user)
        {
            ValidationHelper.IsNotNull(criteria, nameof(criteria));

            // The ids become a HashSet that each entry uses as a filter; null means no id filter.
            var entitiesIds = criteria.ObjectIds.Count > 0 ? criteria.ObjectIds.ToHashSet() : null;
            var allEntities = this.sharedCache.GetEntities(fromAutoConfiguration, user, entitiesIds);

            if (criteria.Conflicted == true)
            {
                // Conflicted queries discard the cached result and take the user versions of
                // conflicted entities, skipping conflicts that have none; the filters below still
                // apply to them.
                using (var repository = this.sqlConfigurationRepositoryFactory.GetRepository(this.configurationVersion, false, user))
                {
                    allEntities = repository.GetAllConflictedEntities(criteria.FromAutoConfiguration).Select((c) => c.UserVersion).Where((e) => e != null);
                }
            }

            if (criteria.ObjectIds.Count > 0)
            {
                // The join follows the order of the requested ids, and Distinct keeps a repeated
                // id from yielding its entity twice. Example: ids [B, A, B] give entities B then
                // A.
                allEntities = criteria.ObjectIds.Distinct().Join(allEntities, (id) => id, (e) => e.Id, (id, e) => e);
            }

            if (criteria.Types.Count > 0)
            {
                // An entity is kept when it is an instance of at least one of the listed types.
                allEntities = allEntities.Where((entity) => criteria.Types.Any((type) => type.IsInstanceOfType(entity)));
            }

            foreach (var propertyCriteria in criteria.Properties)
            {
                // Each property criterion adds one more filter, so an entity must match all of
                // them.
                allEntities = allEntities.Where((entity) =>
                    EntityCacheHelper.IsPropertyValueMatch(entity, propertyCriteria));
            }

            if (criteria.ReferenceId != null)
            {
                allEntities = allEntities.Where((entity) => this.sharedCache.GetEntityReferenceIds(entity, user).Contains(criteria.ReferenceId.Value));
            }

            if (!criteria.References.IsNotFilled())
            {
                // The nested criteria are evaluated recursively and materialized once, and an
                // entity is kept when one of those results references it.
                var references = this.BuildQuery(criteria.References, fromAutoConfiguration, user).ToArray();
                allEntities = allEntities.Where((entity) => this.sharedCache.IsReferencedBy(entity, references, user));
            }

            return allEntities;
        }
    }
}
