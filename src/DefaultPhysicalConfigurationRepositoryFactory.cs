/*
 * Creates a new ConfigurationRepository on every call for the given version, auto-configuration
 * flag and user, passing null as the last constructor argument.
 */
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s
{
	internal class DefaultPhysicalConfigurationRepositoryFactory(IConfigurationApplication application) : IPhysicalConfigurationRepositoryFactory
	{
		private readonly IConfigurationApplication application = application;

		public IConfigurationRepository GetRepository(ConfigurationVersion version, bool fromAutoConfiguration = false, ConfigurationUser user = null)
		{
			return new ConfigurationRepository(this.application, version, fromAutoConfiguration, user, null);
		}
	}
}
