namespace FendaVia.Em2s.Runtime
{
	/// <summary>
	/// The application's root service provider.
	/// </summary>
	public interface IRootServiceProvider : IServiceProvider
	{
	}
}
