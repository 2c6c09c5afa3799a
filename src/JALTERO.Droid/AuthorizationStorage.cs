/*
 * Android implementation of IAuthorizationStorage, whose SaveCredentials wraps the given user
 * token in an Android Account.
 */
using Android.Accounts;
using JALTERO.DataAccess;

namespace JALTERO.Droid
{
	internal class AuthorizationStorage : IAuthorizationStorage
    {
		public void SaveCredentials(string userToken)
		{
			Account newAccount = new Account("accountUserToken", userToken);
		}

		public string UserToken
		{
			get
			{
				return "";
			}
		}
    }
}
