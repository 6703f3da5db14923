using FendaVia.Em2s.Configuration.MultiUser;

namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// Reads and writes the entities of one configuration version; writes are kept until SaveChanges.
    /// </summary>
    public interface IConfigurationRepository : IDisposable
    {
        void Add(IEntityBase entity);
        TEntity ApplyCurrentValues<TEntity>(TEntity entity) where TEntity : EntityBase;
        IEntityBase CreateEntity(CreateEntityObjectCriteria criteria);
        void Delete(EntityBase entity);
        [Obsolete("Dot not use. Use the Get() method and for each retrieved entity call the Delete() method")]
        void DeleteAll();
        IEntityBase[] Get(ObjectCriteria criteria);
        void SaveChanges(ConfigurationRepositorySaveChangesOptions options);
        void Update(IEntityBase entity);

        /// <summary>
        /// The user's entities whose stored version changed since the user took them; only a
        /// physical repository holds them.
        /// </summary>
        IReadOnlyList<EntityConflict> GetAllConflictedEntities(bool fromAutoConfiguration) => throw new NotSupportedException();
    }
}
