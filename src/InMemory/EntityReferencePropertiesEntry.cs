/*
 * Holds the reference properties of one entity keyed by Path. Undefined users edit a shared map,
 * while defined users get per-user replacements and deleted paths keyed by UserId. GetProperties
 * merges these for a caller, and adding or removing a path for a user cancels that user's opposite
 * change to the same path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace FendaVia.Em2s.InMemory;

internal class EntityReferencePropertiesEntry
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, EntityReferenceProperty>> userUpdates = new();
    private readonly ConcurrentDictionary<string, HashSet<string>> userDeletion = new();
    private readonly ConcurrentDictionary<string, EntityReferenceProperty> properties = new();

    public IEnumerable<EntityReferenceProperty> GetProperties(ConfigurationUser user)
    {
        // Copies the shared map, lets the user's replacements overwrite by path, then drops the
        // user's deleted paths. Example: shared {x, y}, with a user update for y and a deletion of
        // x, leaves only the user's y.
        var result = new ConcurrentDictionary<string, EntityReferenceProperty>(properties);

        if (userUpdates.TryGetValue(user.UserId, out var updates))
        {
            foreach (var update in updates)
            {
                result[update.Key] = update.Value;
            }
        }

        if (!userDeletion.TryGetValue(user.UserId, out var deletions))
        {
            return result.Values;
        }

        foreach (var deletion in deletions)
        {
            _ = result.TryRemove(deletion, out _);
        }

        return result.Values;
    }

    public void AddProperty(EntityReferenceProperty property, ConfigurationUser user)
    {
        if (user.IsDefined is false)
        {
            // Shared writes replace any existing property with the same Path.
            properties[property.Path] = property;
            return;
        }

        if (userDeletion.TryGetValue(user.UserId, out var deletions))
        {
            _ = deletions.Remove(property.Path);
        }

        if (!userUpdates.TryGetValue(user.UserId, out var updates))
        {
            userUpdates[user.UserId] = updates = new ConcurrentDictionary<string, EntityReferenceProperty>();
        }

        updates[property.Path] = property;
    }

    public void RemoveProperty(EntityReferenceProperty property, ConfigurationUser user)
    {
        if (user.IsDefined is false)
        {
            // Only the Path of the given property is used to find what to remove.
            _ = properties.TryRemove(property.Path, out _);
            return;
        }

        if (userUpdates.TryGetValue(user.UserId, out var updates))
        {
            _ = updates.TryRemove(property.Path, out _);
        }

        if (!userDeletion.TryGetValue(user.UserId, out var deletions))
        {
            userDeletion[user.UserId] = deletions = new HashSet<string>();
        }

        _ = deletions.Add(property.Path);
    }

    public void RemoveUserModifications(string userId)
    {
        _ = userUpdates.TryRemove(userId, out _);
        _ = userDeletion.TryRemove(userId, out _);
    }

    public void CopyUserModificationsFromOtherCache(EntityReferencePropertiesEntry entry)
    {
        // Replaces the per-user overlays rather than merging them; the shared map stays as it is.
        userUpdates.Clear();
        userUpdates.AddRange(entry.userUpdates);

        userDeletion.Clear();
        userDeletion.AddRange(entry.userDeletion);
    }
}
