/*
 * Asks a cache manager for a version's cache for one user. The tests pass a null user for the
 * version itself.
 */
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s
{
	public record ObjectRepositoryCacheRequest(ConfigurationVersion Version, ConfigurationUser User);
}
