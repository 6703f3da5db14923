/*
 * Tracks the ids of entities that depend on one entity. Undefined users edit a shared set
 * directly, while defined users edit their own added and deleted sets keyed by UserId. Reads merge
 * the three, and for each user an id sits in at most one of their two sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Em2s.InMemory;

internal class EntityDependenciesEntry
{
    private readonly HashSet<Guid> dependentEntities = new();
    private readonly ConcurrentDictionary<string, HashSet<Guid>> userUpdates = new();
    private readonly ConcurrentDictionary<string, HashSet<Guid>> userDeletion = new();

    public HashSet<Guid> GetDependentEntities(ConfigurationUser user)
    {
        // Works on a copy, so the shared set is unchanged. Example: shared {a, b}, user added {c}
        // and user deleted {a} gives {b, c}.
        var result = dependentEntities.ToHashSet();

        if (userUpdates.TryGetValue(user.UserId, out var updates))
        {
            result.AddRange(updates);
        }

        if (!userDeletion.TryGetValue(user.UserId, out var deletions))
        {
            return result;
        }

        foreach (var deletion in deletions)
        {
            _ = result.Remove(deletion);
        }

        return result;
    }

    public void AddDependentEntity(Guid dependentEntity, ConfigurationUser user)
    {
        if (user.IsDefined is false)
        {
            dependentEntities.Add(dependentEntity);
            return;
        }

        if (userDeletion.TryGetValue(user.UserId, out var deletions))
        {
            // Adding cancels this user's earlier deletion of the same id, so the id becomes
            // visible to them again.
            _ = deletions.Remove(dependentEntity);
        }

        if (!userUpdates.TryGetValue(user.UserId, out var updates))
        {
            userUpdates[user.UserId] = updates = new HashSet<Guid>();
        }

        _ = updates.Add(dependentEntity);
    }

    public void RemoveDependentEntity(Guid dependentEntity, ConfigurationUser user)
    {
        if (user.IsDefined is false)
        {
            _ = dependentEntities.Remove(dependentEntity);
            return;
        }

        if (userUpdates.TryGetValue(user.UserId, out var updates))
        {
            // Removing also withdraws this user's own addition, so no pending add contradicts the
            // deletion.
            _ = updates.Remove(dependentEntity);
        }

        if (!userDeletion.TryGetValue(user.UserId, out var deletions))
        {
            userDeletion[user.UserId] = deletions = new HashSet<Guid>();
        }

        _ = deletions.Add(dependentEntity);
    }

    public void RemoveUserModifications(string userId)
    {
        _ = userUpdates.TryRemove(userId, out _);
        _ = userDeletion.TryRemove(userId, out _);
    }

    public void CopyUserModificationsFromOtherCache(EntityDependenciesEntry entry)
    {
        // Replaces this entry's per-user overlays with the other entry's; the shared set is not
        // copied.
        userUpdates.Clear();
        userUpdates.AddRange(entry.userUpdates);

        userDeletion.Clear();
        userDeletion.AddRange(entry.userDeletion);
    }
}
