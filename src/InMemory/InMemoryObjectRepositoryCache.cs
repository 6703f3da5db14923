/*
 * Keeps a configuration version's entities in memory, answers criteria queries over them, and
 * keeps the reference links between entities resolved. Two indexes sit beside the entity map. One
 * holds, for each entity, the reference properties it contains. The other holds, for each
 * referenced id, the set of entities that point at it. Update applies added, updated and deleted
 * entities in that order and keeps both indexes and the bound reference instances in step. Find
 * composes lazy filters over the cached values, or over conflicted user versions read from the
 * physical repository, and then fills reference properties through the index.
 */
using System.Collections.Concurrent;
using System.Linq;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.InMemory;

using System.Collections;
using System.Collections.Generic;
using System;
using FendaVia.Em2s;

internal sealed partial class InMemoryObjectRepositoryCache : IObjectRepositoryCache
{
    /// <summary>
    /// Builds the entity map before the reference index, because InitializeReferencesCache binds
    /// each reference instance from the already complete map.
    /// </summary>
    public InMemoryObjectRepositoryCache(IPhysicalConfigurationRepositoryFactory sqlConfigurationRepositoryFactory, ConfigurationVersion configurationVersion, IEnumerable<IEntityBase> entities)
    {
        this.sqlConfigurationRepositoryFactory = sqlConfigurationRepositoryFactory;
        this.configurationVersion = configurationVersion;
        // ToDictionary throws when two entities share an Id, so the input must hold unique ids.
        cachedEntities = new ConcurrentDictionary<Guid, IEntityBase>(entities.ToDictionary(en => en.Id));
        // Maps a referenced entity id to the ids of the entities that point at it.
        entityDependencies = new ConcurrentDictionary<Guid, EntityDependencies>();
        // Maps an entity id to the reference properties recorded for it; GetEntityReferences reads
        // references from here, not from the entity object.
        currentReferences = new ConcurrentDictionary<Guid, CurrentReferences>();

        InitializeReferencesCache();
    }

    public int EntitiesCount => cachedEntities.Count;

    /// <summary>
    /// Adds run before updates and updates before deletes, so an entity listed both as added and as
    /// deleted ends up removed.
    /// </summary>
    public void Update(CacheUpdateOptions options, ConfigurationUser? user = null)
    {
        foreach (IEntityBase entity in options.AddedEntities)
        {
            // An id already cached is skipped, so its references are not indexed a second time;
            // replacing a cached entity goes through UpdatedEntities.
            if (cachedEntities.TryAdd(entity.Id, entity))
            {
                AddReferences(entity);
            }
        }

        foreach (IEntityBase entity in options.UpdatedEntities)
        {
            // The indexer inserts the entity when its id is not cached yet and replaces the stored
            // object otherwise.
            cachedEntities[entity.Id] = entity;
            UpdateReferences(entity);
        }

        foreach (IEntityBase entity in options.DeletedEntities)
        {
            // Reference cleanup still runs when the id was not cached, clearing whatever the
            // indexes hold for it.
            cachedEntities.TryRemove(entity.Id, out _);
            DeleteReferences(entity);
        }
    }

    public IEntityBase[] Find(ObjectCriteria criteria, bool fromAutoConfiguration = false, ConfigurationUser? user = null)
    {
        // Materializes the lazy filter chain once, so the reference-filling step and the caller
        // work on the same array.
        IEntityBase[] result = BuildQuery(criteria, user).ToArray();
            
        IncludeReferencesProperties(criteria, result);
            
        return result;
    }
        
    private void IncludeReferencesProperties(ObjectCriteria criteria, IEntityBase[] entities)
    {
        // Hands the helper GetEntityReferences as the source of each entity's references, so they
        // come from the index.
        EntityCacheHelper.IncludeReferencesProperties(criteria, entities, GetEntityReferences);
    }
        
    private IEnumerable<Guid> GetEntityReferenceIds(IEntityBase entity)
    {
        // Embedded references and references without an id are skipped, so only links to other
        // stored entities count.
        return GetEntityReferences(entity).Where(r => r is not null && !r.IsEmbedded && r.Id.HasValue).Select(r => r.Id!.Value);
    }

    private IEnumerable<IEntityReference> GetEntityReferences(IEntityBase entity)
    {
        ValidationHelper.IsNotNull(entity);
            
        // An entity that was never indexed, or that has no usable references, yields an empty
        // sequence.
        if (!currentReferences.TryGetValue(entity.Id, out CurrentReferences? curReferences))
        {
            return Array.Empty<IEntityReference>();
        }
            
        return curReferences.Properties.Where(propertyReference => propertyReference.Reference is not null).Select(p => p.Reference!);
    }

    /// <summary>
    /// True when any entity in references points at entity through a non-embedded reference; each
    /// candidate's references are scanned in turn.
    /// </summary>
    private bool IsReferencedBy(IEntityBase entity, IEnumerable<IEntityBase> references)
    {
        ValidationHelper.IsNotNull(entity);
            
        foreach (IEntityBase reference in references)
        {
            if (GetEntityReferenceIds(reference).Contains(entity.Id))
            {
                return true;
            }
        }

        return false;
    }
        
    private IEnumerable<IEntityBase> BuildQuery(ObjectCriteria criteria, ConfigurationUser? user)
    {
        ValidationHelper.IsNotNull(criteria);

        // Each filter below wraps the previous sequence without evaluating it; nothing runs until
        // the caller enumerates.
        IEnumerable<IEntityBase> result = cachedEntities.Values;

        // A set Conflicted flag swaps the source from the cache to the user versions of conflicted
        // entities, skipping those whose user version is null.
        if (criteria.Conflicted ?? false)
        {
            using var repository = sqlConfigurationRepositoryFactory.GetRepository(configurationVersion, user: user);
            result = repository.GetAllConflictedEntities(criteria.FromAutoConfiguration).Select(c => c.UserVersion!).Where(e => e is not null);
        }

        if (criteria.ObjectIds.Count > 0)
        {
            // Distinct drops repeated ids and Join keeps the order of ObjectIds: ids [b, a, b]
            // yield entity b and then entity a, and ids missing from the source yield nothing.
            result = criteria.ObjectIds.Distinct().Join(result, id => id, e => e.Id, (_, e) => e);
        }

        if (criteria.Types.Count > 0)
        {
            // An entity matches when it is an instance of any listed type, subclasses included.
            result = result.Where(entity => criteria.Types.Any(type => type.IsInstanceOfType(entity)));
        }

        // Each property criterion adds its own filter, so an entity must match all of them.
        foreach (ObjectPropertyCriteria propertyCriteria in criteria.Properties)
        {
            result = result.Where(entity => EntityCacheHelper.IsPropertyValueMatch(entity, propertyCriteria));
        }

        if (criteria.ReferenceId is not null)
        {
            // Keeps entities that hold a non-embedded reference to the given id.
            result = result.Where(entity => GetEntityReferenceIds(entity).Contains(criteria.ReferenceId.Value));
        }

        if (!criteria.References.IsNotFilled())
        {
            // The nested criteria run recursively with the same user and are materialized once, so
            // each candidate is tested against a fixed array rather than re-running the query.
            IEntityBase[] references = BuildQuery(criteria.References, user).ToArray();
            result = result.Where(entity => IsReferencedBy(entity, references));
        }
            
        return result;
    }
        
    private void InitializeReferencesCache()
    {
        foreach (IEntityBase entity in cachedEntities.Values)
        {
            AddReferences(entity);
        }
    }

    /// <summary>
    /// References with no id or an empty Guid are not indexed. Each remaining reference is recorded
    /// under its owner, and the owner is added to the target's dependents. The instance is bound
    /// when the target is cached.
    /// </summary>
    private void AddReferences(IEntityBase entity)
    {
        foreach (EntityReferenceProperty entityReference in ObjectHelper.GetEntityReferences(entity, ConfigurationPersistableObjectVisitorContext.Instance))
        {
            if(entityReference.Reference is null || !entityReference.Reference.Id.HasValue)
                continue;

            if(entityReference.Reference.Id.Value == Guid.Empty)
                continue;

            AddReferenceToCache(entity.Id, entityReference);
            AddDependencyToCache(entityReference.Reference.Id.Value, entity.Id);

            // A target missing from the cache leaves Instance untouched.
            if (cachedEntities.TryGetValue(entityReference.Reference.Id.Value, out IEntityBase? referenceEntity))
            {
                entityReference.Reference.Instance = referenceEntity;
            }
        }
    }

    private void UpdateReferences(IEntityBase entity)
    {
        EntityReferenceProperty[] references = ObjectHelper.GetEntityReferences(entity, ConfigurationPersistableObjectVisitorContext.Instance);
        
        CurrentReferences curReferences;
        // A fresh holder is used when the entity has no recorded references. It is not stored in
        // the index; AddReferenceToCache creates its own entry when a reference gets recorded.
        if (!currentReferences.TryGetValue(entity.Id, out CurrentReferences? existingReferences))
        {
            curReferences = new CurrentReferences();
        }
        else
        {
            curReferences = existingReferences;
        }
            
        foreach (EntityReferenceProperty reference in references)
        {
            UpdateReference(entity, curReferences, reference);
        }
            
        // Runs after the entity's own references are handled, so entities that point at this
        // entity get the new object as their bound instance.
        UpdateReferenceProperties(entity);
    }
        
    private void UpdateReference(IEntityBase entity, CurrentReferences curReferences, EntityReferenceProperty reference)
    {
        // Records are matched by property path; SingleOrDefault throws if two records share one
        // path.
        EntityReferenceProperty? currentReference = curReferences.Properties.SingleOrDefault(p => p.Path.Equals(reference.Path));
        if (currentReference is { Reference.Id: not null })
        {
            UpdateExistingReference(entity, reference, currentReference);
            return;
        }

        // With no prior record holding an id, a new reference with an id is recorded and bound as
        // in AddReferences; one without an id is ignored.
        if (reference.Reference?.Id is not null)
        {
            AddReferenceToCache(entity.Id, reference);
            AddDependencyToCache(reference.Reference.Id.Value, entity.Id);
            if (cachedEntities.TryGetValue(reference.Reference.Id.Value, out IEntityBase? referenceEntity))
            {
                reference.Reference.Instance = referenceEntity;
            }
        }
    }
        
    private void UpdateExistingReference(IEntityBase entity, EntityReferenceProperty reference, EntityReferenceProperty currentReference)
    {
        if (currentReference.Reference?.Id is null)
        {
            return;
        }

        // The property was cleared in the new entity version, so the old link leaves both indexes
        // and nothing stays bound.
        if (reference.Reference?.Id is null)
        {
            RemoveDependencyInCache(currentReference.Reference.Id.Value, entity.Id);
            // Clears the indexed reference object in place and drops its record, so setting the
            // reference again adds a single record for the path.
            currentReference.Reference.Id = null;
            currentReference.Reference.Instance = null;
            RemoveReferenceInCache(entity.Id, currentReference);

            if (reference is { Reference: not null })
            {
                reference.Reference.Instance = null;
            }

            return;
        }

        // Example: a path that pointed at X now points at Y, so the owner moves from X's
        // dependents to Y's, and the new reference object replaces the old record.
        if (currentReference.Reference.Id.Value != reference.Reference.Id.Value)
        {
            RemoveDependencyInCache(currentReference.Reference.Id.Value, entity.Id);
            AddDependencyToCache(reference.Reference.Id.Value, entity.Id);
            // A target that is not cached yet leaves the instance unresolved.
            reference.Reference.Instance = cachedEntities.GetValueOrDefault(reference.Reference.Id.Value);
            RemoveReferenceInCache(entity.Id, currentReference);
            AddReferenceToCache(entity.Id, reference);
        }
        else
        {
            // Same target: only the record object is swapped for the new version's reference and
            // the dependency stays; the instance is bound if the new object lacks one.
            RemoveReferenceInCache(entity.Id, currentReference);
            AddReferenceToCache(entity.Id, reference);
            if (reference.Reference.Instance is null && cachedEntities.TryGetValue(reference.Reference.Id.Value, out IEntityBase? referenceEntity))
            {
                reference.Reference.Instance = referenceEntity;
            }
        }
    }
        
    private void UpdateReferenceProperties(IEntityBase entity)
    {
        // An entity that nothing references has no dependents entry and needs no rebinding.
        if (entityDependencies.TryGetValue(entity.Id, out EntityDependencies? dependencies))
        {
            foreach (Guid dependencyId in dependencies.DependentEntities)
            {
                if (!currentReferences.TryGetValue(dependencyId, out CurrentReferences? references))
                {
                    continue;
                }
                    
                foreach (EntityReferenceProperty reference in references.Properties)
                {
                    if (reference.Reference?.Id is null)
                    {
                        continue;
                    }

                    // A dependent may hold several references; only those whose id equals the
                    // updated entity are rebound to it.
                    if (reference.Reference.Id.Value.Equals(entity.Id))
                    {
                        reference.Reference.Instance = entity;
                    }
                }
            }
        }
    }
        
    private void DeleteReferences(IEntityBase entity)
    {
        // First detaches the deleted entity from every entity that points at it, then drops the
        // entity's own outgoing links.
        if (entityDependencies.TryRemove(entity.Id, out EntityDependencies? dependencies))
        {
            foreach (Guid id in dependencies.DependentEntities)
            {
                if (!currentReferences.TryGetValue(id, out CurrentReferences? references))
                {
                    continue;
                }
                    
                // ToArray copies the matches because DeleteReferenceProperty removes records from
                // the list being enumerated.
                foreach (EntityReferenceProperty reference in references.Properties.Where(r => r.Reference?.Id is not null && r.Reference.Id.Value.Equals(entity.Id)).ToArray())
                {
                    DeleteReferenceProperty(entity, reference, id);
                }
            }
        }

        if (!currentReferences.TryRemove(entity.Id, out CurrentReferences? current))
        {
            return;
        }
            
        foreach (EntityReferenceProperty propertyReference in current.Properties.Where(r => r.Reference?.Id is not null))
        {
            // Removes the deleted entity from the dependents set of each target it referenced.
            RemoveDependencyInCache(propertyReference.Reference!.Id!.Value, entity.Id);
        }
    }
        
    private void DeleteReferenceProperty(IEntityBase entity, EntityReferenceProperty referenceProperty, Guid dependentEntityId)
    {
        // A collection property loses only the deleted element, while a single reference is
        // cleared in place on the dependent's reference object.
        if (TypeHelper.IsEntityCollection(referenceProperty.Property.PropertyType))
        {
            RemoveEntityFromCollectionOfDependency(entity, dependentEntityId, referenceProperty);
        }
        else
        {
            referenceProperty.Reference!.Id = null;
            referenceProperty.Reference.Instance = null;
        }

        RemoveReferenceInCache(dependentEntityId, referenceProperty);
    }
        
    private void RemoveEntityFromCollectionOfDependency(IEntityBase entity, Guid dependentEntityId, EntityReferenceProperty referenceProperty)
    {
        // Fetches the dependent through Find by id, so it is read from the cache; a dependent that
        // is no longer cached is left alone.
        IEntityBase? dependentEntity = Find(new ObjectCriteria { ObjectIds = { dependentEntityId } }).FirstOrDefault();
        if (dependentEntity is null)
        {
            return;
        }
            
        var collection = (IEntityCollection?)ObjectHelper.GetPropertyValue(referenceProperty, dependentEntity, true);
            
        // Only the first element carrying the deleted entity's id is removed.
        IEntityBase? entityToRemove = collection?.Collection.OfType<IEntityBase>().FirstOrDefault(e => e.Id == entity.Id);

        if (entityToRemove is not null)
        {
            collection?.Collection.Remove(entityToRemove);
        }
    }
        
    private void AddDependencyToCache(Guid dependency, Guid dependent)
    {
        // The set holds each dependent once, however many paths link it to the target.
        if (entityDependencies.TryGetValue(dependency, out EntityDependencies? dependencies))
        {
            dependencies.DependentEntities.Add(dependent);
        }
        else
        {
            var referenceDependencies = new EntityDependencies();
            referenceDependencies.DependentEntities.Add(dependent);
            entityDependencies.TryAdd(dependency, referenceDependencies);
        }
    }
        
    private void RemoveDependencyInCache(Guid dependency, Guid dependent)
    {
        // An emptied set stays in the map.
        if (entityDependencies.TryGetValue(dependency, out EntityDependencies? dependencies))
        {
            dependencies.DependentEntities.Remove(dependent);
        }
    }
        
    private void AddReferenceToCache(Guid entityId, EntityReferenceProperty reference)
    {
        if (currentReferences.TryGetValue(entityId, out CurrentReferences? references))
        {
            // The list keeps duplicates and insertion order.
            references.Properties.Add(reference);
        }
        else
        {
            var entityReferences = new CurrentReferences();
            entityReferences.Properties.Add(reference);
            currentReferences.TryAdd(entityId, entityReferences);
        }
    }
        
    private void RemoveReferenceInCache(Guid entityId, EntityReferenceProperty reference)
    {
        if (currentReferences.TryGetValue(entityId, out CurrentReferences? references))
        {
            // Removes only the first matching entry.
            references.Properties.Remove(reference);
        }
    }
        
    private partial class EntityDependencies
    {
        public EntityDependencies()
        {
            DependentEntities = new HashSet<Guid>();
        }
    }
        
    private partial class CurrentReferences
    {
        public CurrentReferences()
        {
            Properties = new List<EntityReferenceProperty>();
        }
    }
}
