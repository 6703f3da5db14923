/*
 * Returns one user's modifications by user id. The host services register the in-memory store for
 * this interface.
 */
namespace FendaVia.Em2s.Configuration.MultiUser
{
    public interface IUserModificationsProvider
    {
        UserModification GetUserModifications(string userId);
    }
}
