namespace FendaVia.Em2s.Configuration.MultiUser
{
    /// <summary>
    /// An entity a user changed while its stored version changed too; UserVersion is null when the
    /// user removed it.
    /// </summary>
    public record EntityConflict(IEntityBase UserVersion);
}
