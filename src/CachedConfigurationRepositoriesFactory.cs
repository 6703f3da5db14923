/*
 * Builds cached configuration repositories for a version. It resolves the current user, warms the
 * shared cache manager for that version and user, then wraps a fresh physical repository in a
 * CachedConfigurationRepository that reads from the warmed cache. Regular and auto-configuration
 * requests share one path and differ only in the flag passed along.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Configuration;
using System.Diagnostics.CodeAnalysis;


namespace FendaVia.Em2s
{
	[ExcludeFromCodeCoverage]
	internal class CachedConfigurationRepositoriesFactory(
		IHttpContextAccessor contextAccessor,
		IConfigurationApplication application,
		IServiceProvider serviceProvider,
		IConfigurationRepositoryCacheManager repositoryCacheManager) : IConfigurationRepositoriesFactory
	{
		private readonly IServiceProvider serviceProvider = serviceProvider;
		private readonly IConfigurationRepositoryCacheManager repositoryCacheManager = repositoryCacheManager;

		public IConfigurationApplication Application { get; } = application;

		public IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version)
		{
			return CreateConfigurationRepository(version, false);
		}

		IConfigurationRepository IConfigurationRepositoriesFactory.CreateConfigurationRepositoryForAutoConfiguration(ConfigurationVersion version)
		{
			return CreateConfigurationRepository(version, true);
		}

		private IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version, bool fromAutoConfiguration)
		{
			// A registered identity provider takes precedence; without one, the user is read from
			// the current HTTP context.
			var userIdentityProvider = serviceProvider.GetService<IConfigurationUserIdentityProvider>() ?? new DefaultConfigurationUserIdentityProvider(contextAccessor);
			var user = userIdentityProvider.GetUser();

			// Load the cache if not resident
			repositoryCacheManager.Warm(new ConfigurationRepositoryCacheWarmContext(version, user));

			var physicalRepository = repositoryCacheManager.GetPhysicalConfigurationRepository(version, fromAutoConfiguration, user);
			// Warming must happen before this line, because the CachedConfigurationRepository
			// constructor asks the manager for the cache and that call throws when nothing is
			// resident.
			return new CachedConfigurationRepository(Application, version, physicalRepository, fromAutoConfiguration, user);
		}
	}
}
