namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// What a new entity is created in.
    /// </summary>
    public record EntityCreationContext(IConfigurationRepository Repository);
}
