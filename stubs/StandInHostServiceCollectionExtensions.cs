// Registers the stand-ins for the host's services, as the host would register its own.
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Configuration.MultiUser;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Configuration
{
	/// <summary>
	/// Registers the in-memory store as a singleton that also serves as IUserModificationsProvider.
	/// </summary>
	public static class StandInHostServiceCollectionExtensions
	{
		public static IServiceCollection AddStandInHostServices(this IServiceCollection services)
		{
			services.AddSingleton<InMemoryConfigurationStore>();
			services.AddSingleton<IUserModificationsProvider>(sp => sp.GetRequiredService<InMemoryConfigurationStore>());
			services.AddSingleton<IConfigurationApplication, ConfigurationApplication>();
			services.AddSingleton<IRootServiceProvider, RootServiceProvider>();
			services.AddSingleton<IEntityExtensionService, EntityExtensionService>();
			services.AddSingleton<IConfigurationRepositoryEntityCreationContextFactory, EntityCreationContextFactory>();

			return services;
		}
	}
}
