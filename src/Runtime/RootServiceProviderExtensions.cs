using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime
{
	public static class RootServiceProviderExtensions
	{
		/// <summary>
		/// Runs the action with a T resolved from a new scope, released afterwards.
		/// </summary>
		public static void RunUnderServiceScope<T>(this IRootServiceProvider serviceProvider, Action<T> action)
		{
			using var scope = serviceProvider.CreateScope();
			action(scope.ServiceProvider.GetRequiredService<T>());
		}
	}
}
