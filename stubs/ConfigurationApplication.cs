// Stand-in for the host application: hands out the services of its service provider.
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Configuration
{
	public class ConfigurationApplication(IServiceProvider serviceProvider) : IConfigurationApplication
	{
		private readonly IServiceProvider serviceProvider = serviceProvider;

		public T GetService<T>()
		{
			return serviceProvider.GetRequiredService<T>();
		}

		public T TryGetService<T>()
		{
			return serviceProvider.GetService<T>();
		}
	}
}
