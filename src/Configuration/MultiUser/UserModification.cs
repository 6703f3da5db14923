namespace FendaVia.Em2s.Configuration.MultiUser
{
    /// <summary>
    /// The ids of the entities a user added or updated, and of those the user removed.
    /// </summary>
    public record UserModification(HashSet<Guid> IdsOfModifiedEntities, HashSet<Guid> IdsOfRemovedEntities);
}
