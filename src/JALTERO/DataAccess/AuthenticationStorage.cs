/*
 * Implements IAuthorizationStorage with fixed results: an empty token, credentials reported
 * absent, and save and delete doing nothing.
 */
using JALTERO.Helpers;
using JALTERO.Model;

namespace JALTERO.DataAccess
{
	internal class AuthenticationStorage : IAuthorizationStorage
	{
		public string UserToken
		{
			get 
			{
				return "";
			}
		}

		public void DeleteCredentials()
		{
		}

		public bool DoCredentialsExist()
		{
			return false;
		}
		public void SaveCredentials(string userToken)
		{
		}
    }
}
