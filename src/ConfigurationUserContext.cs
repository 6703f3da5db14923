/*
 * Two kinds of user context: Interactive, which is the default value, and Service.
 */
namespace FendaVia.Em2s
{
	public enum ConfigurationUserContext
	{
		Interactive,
		Service
	}
}
