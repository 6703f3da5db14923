// Stand-in for the host's root service provider.
namespace FendaVia.Em2s.Runtime
{
	public class RootServiceProvider(IServiceProvider serviceProvider) : IRootServiceProvider
	{
		private readonly IServiceProvider serviceProvider = serviceProvider;

		public object GetService(Type serviceType)
		{
			return serviceProvider.GetService(serviceType);
		}
	}
}
