/*
 * Returns the current configuration user. Where that user comes from is up to the implementation.
 */
namespace FendaVia.Em2s.Configuration
{
    public interface IConfigurationUserIdentityProvider
    {
        ConfigurationUser GetUser();
    }
}
