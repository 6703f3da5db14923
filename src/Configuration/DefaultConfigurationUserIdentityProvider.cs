using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace FendaVia.Em2s.Configuration
{
    /// <summary>
    /// The signed-in user of the current HTTP request, who works in edition; without a request or a
    /// signed-in user, ConfigurationUser.Undefined.
    /// </summary>
    public class DefaultConfigurationUserIdentityProvider(IHttpContextAccessor contextAccessor) : IConfigurationUserIdentityProvider
    {
        private readonly IHttpContextAccessor contextAccessor = contextAccessor;

        public ConfigurationUser GetUser()
        {
            var principal = contextAccessor.HttpContext?.User;
            if (principal?.Identity?.IsAuthenticated is not true)
                return ConfigurationUser.Undefined;

            var userId = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? principal.Identity.Name;
            return new ConfigurationUser(userId, true, ConfigurationUserContext.Interactive);
        }
    }
}
