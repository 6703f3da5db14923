namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// The host application, which hands out its services.
    /// </summary>
    public interface IConfigurationApplication
    {
        T GetService<T>();
        T TryGetService<T>();
    }
}
