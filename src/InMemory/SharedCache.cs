/*
 * Keeps one in-memory set of configuration entities for all users, plus two indexes: the reference
 * properties each entity holds, and, for each referenced id, the entities that depend on it. Each
 * entry stores a base entity owned by one user (ConfigurationUser.Undefined when it is shared) and
 * can carry other users' changes, and reads go through EntityForUser so each user gets their own
 * view. Add, update and remove keep the two indexes in step with the entries. ResetUserVersion and
 * CopyUserModificationsFromOtherCache drop one user's changes, or carry all users' changes over,
 * across the three dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.InMemory
{
    internal class SharedCache
    {
        /// <summary>
        /// Entries keyed by entity id; each holds the stored entity and the per-user changes
        /// layered on it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, EntityCacheEntry> cachedEntityEntries;
        /// <summary>
        /// Reverse index keyed by the referenced entity's id, recording per user which entity ids
        /// reference it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, EntityDependenciesEntry> cacheEntityDependencies;
        /// <summary>
        /// Forward index keyed by the referencing entity's id, recording per user the reference
        /// properties it holds.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, EntityReferencePropertiesEntry> cacheEntityReferenceProperties;

        /// <summary>
        /// Seeds every entity as a shared entry owned by ConfigurationUser.Undefined; ToDictionary
        /// throws on a repeated id, so the input must hold each id once. The dictionary is filled
        /// before the loop so that references to entities later in the list can already be resolved
        /// to cached instances.
        /// </summary>
        public SharedCache(IReadOnlyCollection<IEntityBase> entities)
        {
            this.cacheEntityDependencies = new ConcurrentDictionary<Guid, EntityDependenciesEntry>();
            this.cacheEntityReferenceProperties = new ConcurrentDictionary<Guid, EntityReferencePropertiesEntry>();

            this.cachedEntityEntries = new ConcurrentDictionary<Guid, EntityCacheEntry>(
                entities.ToDictionary(
                    (e) => e.Id,
                    (e) => new EntityCacheEntry(e, ConfigurationUser.Undefined)
                )
            );

            foreach (var entity in entities)
            {
                this.AddReferencesAndDependencies(entity, ConfigurationUser.Undefined);
            }
        }

        public int EntitiesCount => this.cachedEntityEntries.Count;

        /// <summary>
        /// TryAdd keeps an existing entry with the same id and indexing is then skipped, so adding
        /// an id again neither replaces the entity nor doubles its references.
        /// </summary>
        public void AddEntity(IEntityBase entity, ConfigurationUser user)
        {
            if (this.cachedEntityEntries.TryAdd(entity.Id, new EntityCacheEntry(entity, user)))
            {
                this.AddReferencesAndDependencies(entity, user);
            }
        }

        /// <summary>
        /// Each entry yields this user's view through EntityForUser, and entries that return null
        /// are dropped; the sequence is lazy and reads the live dictionary when it is enumerated.
        /// </summary>
        public IEnumerable<IEntityBase> GetEntities(bool fromAutoConfiguration, ConfigurationUser user, HashSet<Guid> entitiesIds = null)
        {
            return this.cachedEntityEntries.Values.Select((en) => en.EntityForUser(user, fromAutoConfiguration, entitiesIds)).Where((en) => en != null);
        }

        public void RemoveEntity(IEntityBase entity, ConfigurationUser user)
        {
            EntityCacheEntry existingEntityEntry;

            // For a defined user, the entry is removed only when that user owns the base entity;
            // otherwise only that user's view is removed. Without a user the entry is removed for
            // everyone, and an unknown id is ignored.
            if (user.IsDefined)
            {
                if (this.cachedEntityEntries.TryGetValue(entity.Id, out existingEntityEntry))
                {
                    if (existingEntityEntry.User.UserId == user.UserId)
                    {
                        this.cachedEntityEntries.TryRemove(entity.Id, out _);
                    }
                    else
                    {
                        existingEntityEntry.RemoveForUser(user);
                    }
                }
            }
            else
            {
                this.cachedEntityEntries.TryRemove(entity.Id, out _);
            }

            // First clears the references to the removed entity that its dependents hold, then
            // drops the removed entity's own outgoing references from both indexes for this user.
            this.UpdateReferencesOfDependentEntities(entity, user);
            this.DeleteReferencesAndDependencies(entity, user);
        }

        public void UpdateEntity(IEntityBase entity, ConfigurationUser user)
        {
            EntityCacheEntry existingEntityEntry;

            // Ids that are not cached are ignored here, so new entities have to go through
            // AddEntity.
            if (!this.cachedEntityEntries.TryGetValue(entity.Id, out existingEntityEntry))
            {
                return;
            }

            if (user.IsDefined)
            {
                // The owner replaces the base entity, while any other user only gets an overlay
                // through AddUserUpdate.
                if (existingEntityEntry.User.UserId == user.UserId)
                {
                    existingEntityEntry.SetEntity(entity);
                }
                else
                {
                    existingEntityEntry.AddUserUpdate(user, entity);
                }
            }
            else
            {
                // A shared update replaces the entry's entity and keeps the user overlays held on
                // it.
                existingEntityEntry.SetEntity(entity);
            }

            // Old index entries are read from the forward index and deleted before the new
            // entity's references are added, so dropped references disappear and kept ones are not
            // recorded twice.
            this.DeleteReferencesAndDependencies(entity, user);
            this.AddReferencesAndDependencies(entity, user);
        }

        public void ResetUserVersion(ConfigurationUser user)
        {
            // The undefined user owns the shared entries, so there is nothing per-user to reset.
            if (!user.IsDefined)
            {
                return;
            }

            // ToArray loops over a fixed copy while entries owned by the user are removed from the
            // dictionary.
            foreach (var value in this.cachedEntityEntries.Values.ToArray())
            {
                if (value.User.UserId == user.UserId)
                {
                    this.cachedEntityEntries.Remove(value.Entity.Id, out _);
                }
                else
                {
                    value.RemoveUserModifications(user.UserId);
                }
            }

            foreach (var entityReferencePropertiesEntry in this.cacheEntityReferenceProperties.Values.ToArray())
            {
                entityReferencePropertiesEntry.RemoveUserModifications(user.UserId);
            }

            foreach (var dependenciesEntry in this.cacheEntityDependencies.Values.ToArray())
            {
                dependenciesEntry.RemoveUserModifications(user.UserId);
            }
        }

        public void IncludeReferencesProperties(ObjectCriteria criteria, IEntityBase[] entities, ConfigurationUser user)
        {
            // The helper gets a resolver that reads this user's references from the forward index.
            EntityCacheHelper.IncludeReferencesProperties(criteria, entities, e => this.GetEntityReferences(e, user));
        }

        public IEnumerable<Guid> GetEntityReferenceIds(IEntityBase entity, ConfigurationUser user)
        {
            // Only non-embedded references that carry an id count. Example: references {A with id
            // 1, embedded B, C with null id} yield just 1.
            return this.GetEntityReferences(entity, user).Where((r) => r != null && !r.IsEmbedded && r.Id != null).Select((r) => r.Id.Value);
        }

        public bool IsReferencedBy(IEntityBase entity, IEnumerable<IEntityBase> references, ConfigurationUser user)
        {
            ValidationHelper.IsNotNull(entity, nameof(entity));

            // True when at least one of the given entities has entity's id among its reference ids
            // for this user.
            return references.Any((reference) => this.GetEntityReferenceIds(reference, user).Contains(entity.Id));
        }

        public void CopyUserModificationsFromOtherCache(SharedCache otherSharedCache)
        {
            // The inner join pairs entries by id, so only ids cached in both receive the other
            // cache's user changes; ids found only in the other cache are left out.
            foreach (var pair in otherSharedCache.cachedEntityEntries.Join(
                         this.cachedEntityEntries,
                         other => other.Key,
                         current => current.Key,
                         (other, current) => (Other: other.Value, Current: current.Value)
                     ))
            {
                pair.Current.CopyUserModificationsFromOtherCache(pair.Other);
            }

            foreach (var pair in otherSharedCache.cacheEntityDependencies.Join(
                         this.cacheEntityDependencies,
                         other => other.Key,
                         current => current.Key,
                         (other, current) => (Other: other.Value, Current: current.Value)
                     ))
            {
                pair.Current.CopyUserModificationsFromOtherCache(pair.Other);
            }

            foreach (var pair in otherSharedCache.cacheEntityReferenceProperties.Join(
                         this.cacheEntityReferenceProperties,
                         other => other.Key,
                         current => current.Key,
                         (other, current) => (Other: other.Value, Current: current.Value)
                     ))
            {
                pair.Current.CopyUserModificationsFromOtherCache(pair.Other);
            }
        }

        /// <summary>
        /// Uses the dependency index to find entities that reference the removed one. For each such
        /// entity that has matching reference properties and is visible to this user, it edits a
        /// deep clone and stores that clone through UpdateEntity.
        /// </summary>
        private void UpdateReferencesOfDependentEntities(IEntityBase entity, ConfigurationUser user)
        {
            EntityDependenciesEntry dependenciesEntry;
            if (!this.cacheEntityDependencies.TryGetValue(entity.Id, out dependenciesEntry))
            {
                return;
            }

            foreach (var dependentEntityId in dependenciesEntry.GetDependentEntities(user))
            {
                EntityReferencePropertiesEntry referencePropertiesEntry;
                if (this.cacheEntityReferenceProperties.TryGetValue(dependentEntityId, out referencePropertiesEntry))
                {
                    // Only properties that point at the removed entity are kept; a dependent with
                    // none is skipped.
                    var referenceProperties = referencePropertiesEntry.GetProperties(user).Where((p) => p.Reference.Id == entity.Id).ToArray();
                    if (referenceProperties.Length == 0)
                    {
                        continue;
                    }

                    if (!this.TryGetEntity(dependentEntityId, user, out var dependentEntity))
                    {
                        continue;
                    }

                    // The clone is made once per dependent and shared by all its matching
                    // properties, and each property then passes it to UpdateEntity.
                    var cloneOfDependentEntity = EntityCloner.DeepCloneByPreservingReferences(dependentEntity);
                    foreach (var referenceProperty in referenceProperties)
                    {
                        this.UpdateReferenceProperty(entity, user, referenceProperty, cloneOfDependentEntity);
                    }
                }
            }
        }

        private void UpdateReferenceProperty(IEntityBase entity, ConfigurationUser user, EntityReferenceProperty entityReferenceProperty, IEntityBase cloneOfDependentEntity)
        {
            // A single reference is cleared by nulling both its Instance and its Id.
            if (!TypeHelper.IsEntityCollection(entityReferenceProperty.Property.PropertyType))
            {
                var reference = (IEntityReference)ObjectHelper.GetPropertyValue(entityReferenceProperty, cloneOfDependentEntity);
                reference.Instance = null;
                reference.Id = null;
                this.UpdateEntity(cloneOfDependentEntity, user);
            }
            else
            {
                var entityCollection = (IEntityCollection)ObjectHelper.GetPropertyValue(entityReferenceProperty, cloneOfDependentEntity, true);
                // A collection instead loses the element whose id matches, and nothing is updated
                // when no element matches.
                var embeddedEntityInCollection = entityCollection.Collection.OfType<IEntityBase>().FirstOrDefault((e) => e.Id == entity.Id);
                if (embeddedEntityInCollection == null)
                {
                    return;
                }

                entityCollection.Collection.Remove(embeddedEntityInCollection);
                this.UpdateEntity(cloneOfDependentEntity, user);
            }
        }

        private void AddReferencesAndDependencies(IEntityBase entity, ConfigurationUser user)
        {
            // Indexes each reference that has a non-empty id. A reference to an entity that is not
            // cached gets no instance but is still recorded in both indexes.
            var entityReferences = ObjectHelper.GetEntityReferences(entity, ConfigurationPersistableObjectVisitorContext.Instance);
            foreach (var propertyReference in entityReferences)
            {
                var reference = propertyReference.Reference;
                if (reference == null || reference.Id == null || propertyReference.Reference.Id.Value == Guid.Empty)
                {
                    continue;
                }

                if (this.TryGetEntity(propertyReference.Reference.Id.Value, user, out var referenceEntity))
                {
                    // Attaches this user's cached instance so that reads see the resolved entity.
                    propertyReference.Reference.Instance = referenceEntity;
                }

                EntityReferencePropertiesEntry referencePropertiesEntry;
                // TryGetValue avoids building a new entry when one exists, and GetOrAdd returns
                // whichever entry is in the dictionary if another thread added one in between.
                if (!this.cacheEntityReferenceProperties.TryGetValue(entity.Id, out referencePropertiesEntry))
                {
                    referencePropertiesEntry = this.cacheEntityReferenceProperties.GetOrAdd(entity.Id, new EntityReferencePropertiesEntry());
                }

                referencePropertiesEntry.AddProperty(propertyReference, user);

                EntityDependenciesEntry dependenciesEntry;
                if (!this.cacheEntityDependencies.TryGetValue(propertyReference.Reference.Id.Value, out dependenciesEntry))
                {
                    dependenciesEntry = this.cacheEntityDependencies.GetOrAdd(propertyReference.Reference.Id.Value, new EntityDependenciesEntry());
                }

                // Records, under the referenced id, that this entity depends on it for this user.
                dependenciesEntry.AddDependentEntity(entity.Id, user);
            }
        }

        private bool TryGetEntity(Guid entityId, ConfigurationUser user, out IEntityBase entity)
        {
            if (this.cachedEntityEntries.TryGetValue(entityId, out var entityEntry))
            {
                // Filters by the entity's own id and passes false for auto-configuration; a null
                // view counts as not found.
                entity = entityEntry.EntityForUser(user, false, new HashSet<Guid> { entityId });
                return entity != null;
            }

            entity = null;
            return false;
        }

        private IEnumerable<IEntityReference> GetEntityReferences(IEntityBase entity, ConfigurationUser user)
        {
            ValidationHelper.IsNotNull(entity, nameof(entity));

            // An entity with no forward entry has no references, so an empty array is returned.
            if (!this.cacheEntityReferenceProperties.TryGetValue(entity.Id, out var entry))
            {
                return Array.Empty<IEntityReference>();
            }

            return entry.GetProperties(user).Where((propertyReference) => propertyReference.Reference != null).Select((p) => p.Reference);
        }

        private void DeleteReferencesAndDependencies(IEntityBase entity, ConfigurationUser user)
        {
            if (!this.cacheEntityReferenceProperties.TryGetValue(entity.Id, out var entry))
            {
                return;
            }

            // For each of this user's reference properties, removes the property from the forward
            // entry and removes the entity from the referenced id's dependency entry.
            foreach (var propertyReference in entry.GetProperties(user))
            {
                if (this.cacheEntityReferenceProperties.TryGetValue(entity.Id, out var referencePropertiesEntry))
                {
                    referencePropertiesEntry.RemoveProperty(propertyReference, user);
                }

                // A reference without an id was never put into the dependency index.
                if (propertyReference.Reference.Id != null)
                {
                    if (this.cacheEntityDependencies.TryGetValue(propertyReference.Reference.Id.Value, out var dependenciesEntry))
                    {
                        dependenciesEntry.RemoveDependentEntity(entity.Id, user);
                    }
                }
            }
        }
    }
}
