/*
 * Gives access to a user token and a way to store a new one.
 */
namespace JALTERO.DataAccess
{
    public interface IAuthorizationStorage
    {
        string UserToken { get; }

        void SaveCredentials(string userToken);
    }
}
