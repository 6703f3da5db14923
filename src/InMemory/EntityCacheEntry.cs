/*
 * Keeps one cached entity plus per-user overlays keyed by UserId: a replacement entity per user
 * and a removal marker per user. EntityForUser resolves what a caller sees from these, the add,
 * remove and copy methods maintain the overlays, and only SetEntity replaces the shared entity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace FendaVia.Em2s.InMemory;

internal record EntityCacheEntry(IEntityBase Entity, ConfigurationUser User)
{
    private readonly ConcurrentDictionary<string, bool> removedByUsers = [];
    private readonly ConcurrentDictionary<string, IEntityBase> userUpdates = [];
    private IEntityBase entity = Entity;

    public ConfigurationUser User { get; init; } = User;
    public IEntityBase Entity { get => entity; private set => entity = value; }

    /// <summary>
    /// Any removal marker for this user stays in place, but EntityForUser checks overrides before
    /// removals, so the override still wins for that user.
    /// </summary>
    public void AddUserUpdate(ConfigurationUser user, IEntityBase entity)
    {
        userUpdates[user.UserId] = entity;
    }

    /// <summary>
    /// Precedence: a user-owned entry is visible only to its owner; undefined caller gets the
    /// shared entity; then the user's override, then the user's removal, then the shared entity.
    /// </summary>
    public IEntityBase? EntityForUser(ConfigurationUser user, bool fromAutoConfiguration = false, HashSet<Guid>? entitiesIds = null)
    {
        // A null caller is treated as undefined, so it gets the shared entity unless the entry
        // itself is user-owned.
        user ??= ConfigurationUser.Undefined;

        if(User.IsDefined)
        {
            return User.UserId == user.UserId ? Entity : null;
        }

        if(user.IsDefined is false)
        {
            return Entity;
        }

        if(HasUserUpdate(user))
        {
            return GetUserUpdate(user);
        }

        if(IsRemovedForUser(user))
        {
            return null;
        }

        // Service callers and auto-configuration get a deep clone instead of the shared instance.
        // This happens only when no id filter is given or the filter holds this entity's id.
        if ((user.Context == ConfigurationUserContext.Service) || fromAutoConfiguration)
        {
            if ((entitiesIds?.Contains(Entity.Id) ?? true))
            {
                return Entity.DeepCloneByPreservingReferences();
            }
        }

        return Entity;
    }

    public void SetEntity(IEntityBase entity)
    {
        Entity = entity;
    }

    public void RemoveForUser(ConfigurationUser user)
    {
        ValidationHelper.IsTrue<ArgumentException>(user.IsDefined);

        // The override is dropped first because HasUserUpdate is checked before the removal marker
        // and would otherwise still win.
        _ = userUpdates.TryRemove(user.UserId, out _);
        removedByUsers[user.UserId] = true;
    }

    public void RemoveUserModifications(string userId)
    {
        _ = removedByUsers.TryRemove(userId, out _);
        _ = userUpdates.TryRemove(userId, out _);
    }

    /// <summary>
    /// Replaces this entry's overlays with the other entry's rather than merging them; the shared
    /// entity is left as it is.
    /// </summary>
    public void CopyUserModificationsFromOtherCache(EntityCacheEntry entry)
    {
        removedByUsers.Clear();
        removedByUsers.AddRange(entry.removedByUsers);

        userUpdates.Clear();
        userUpdates.AddRange(entry.userUpdates);
    }

    private IEntityBase? GetUserUpdate(ConfigurationUser user)
    {
        // The indexer throws when the user has no override, so this is only reached after
        // HasUserUpdate returned true.
        return userUpdates[user.UserId];
    }

    private bool HasUserUpdate(ConfigurationUser user)
    {
        return user.IsDefined && userUpdates.ContainsKey(user.UserId);
    }

    private bool IsRemovedForUser(ConfigurationUser user)
    {
        return removedByUsers.ContainsKey(user.UserId);
    }
}
