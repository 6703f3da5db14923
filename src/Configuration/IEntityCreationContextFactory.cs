/*
 * Builds the EntityCreationContext for a given entity.
 */
namespace FendaVia.Em2s.Configuration
{
    public interface IEntityCreationContextFactory
    {
        EntityCreationContext CreateContext(IEntityBase entity);
    }
}
