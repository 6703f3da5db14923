/*
 * Registers the configuration-repository caching services in the dependency-injection container
 * and returns the same collection for chaining. The sharedCache flag picks the shared or the
 * per-instance pair of singleton cache manager and cache factory. The repository factories are
 * registered as transient, and the entity extension service is wrapped in a caching decorator.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.InMemory;

namespace FendaVia.Em2s.Configuration
{
    public static class ConfigurationCachingExtension
    {
        public static IServiceCollection AddConfigurationRepositoryCache(this IServiceCollection services, bool sharedCache = false)
        {
            // The manager and the factory are switched together, so both singletons always belong
            // to the same cache kind.
            if (sharedCache)
            {
                services.AddSingleton<IConfigurationRepositoryCacheManager, SharedConfigurationRepositoryCacheManager>();
                services.AddSingleton<IObjectRepositoryCacheFactory, SharedInMemoryObjectRepositoryCacheFactory>();
            }
            else
            {
                services.AddSingleton<IConfigurationRepositoryCacheManager, ConfigurationRepositoryCacheManager>();
                services.AddSingleton<IObjectRepositoryCacheFactory, InMemoryObjectRepositoryCacheFactory>();
            }

            services.AddTransient<IPhysicalConfigurationRepositoryFactory, DefaultPhysicalConfigurationRepositoryFactory>();
            services.AddTransient<IConfigurationRepositoriesFactory, CachedConfigurationRepositoriesFactory>();
            services.Decorate<IEntityExtensionService, CachedEntityExtensionServiceDecorator>();

            return services;
        }
    }
}
