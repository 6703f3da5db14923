namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// A save, whose events tell each stored change in the order it was made.
    /// </summary>
    public class ConfigurationRepositorySaveChangesOptions
    {
        public object Context { get; set; }
        public IProgress<int> Progress { get; set; }

        public event EventHandler<IEntityBase> EntityAdded;
        public event EventHandler<IEntityBase> EntityUpdated;
        public event EventHandler<IEntityBase> EntityDeleted;

        public void OnEntityAdded(object sender, IEntityBase entity) => EntityAdded?.Invoke(sender, entity);
        public void OnEntityUpdated(object sender, IEntityBase entity) => EntityUpdated?.Invoke(sender, entity);
        public void OnEntityDeleted(object sender, IEntityBase entity) => EntityDeleted?.Invoke(sender, entity);
    }
}
