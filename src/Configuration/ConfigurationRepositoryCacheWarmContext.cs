/*
 * Names the version and user whose cache is warmed or reset. The tests pass a null user for the
 * version itself.
 */
namespace FendaVia.Em2s.Configuration
{
    public record ConfigurationRepositoryCacheWarmContext(ConfigurationVersion Version, ConfigurationUser User);
}
