/*
 * Signs a user in to Azure AD B2C through MSAL, then passes the access token to the mobile-service
 * clients of the app's item managers, and later signs them all out. LoginAsync gets a token either
 * silently or through the sign-up/sign-in page. Only while the static User is null does it pass
 * the token to LoginCloudManagers, which logs in each manager's client in turn and syncs its data.
 * LogoutAsync clears the MSAL token cache and then calls LogoutCloudManagers. The MSAL client and
 * User are static, so every instance shares them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace JALTERO.Authentication
{
    public class AuthenticationProvider: IAuthenticate
    {
        /// <summary>
        /// Unique account id taken from the token whenever the cloud-login path runs; it is handed
        /// to each manager's SetUserAuthId.
        /// </summary>
        private string uniqueUserId;

        /// <summary>
        /// Shared by all instances, and each constructor call replaces it, which drops any platform
        /// parameters that Initialize set on the earlier client.
        /// </summary>
        public static PublicClientApplication ActiveDirectoryB2CAuthenticationClient { get; private set; }

        /// <summary>
        /// Set only from the panel item manager's client login. While it is non-null, LoginAsync
        /// skips the cloud login and sync step. It is cleared on logout and whenever any cloud
        /// login throws.
        /// </summary>
        public static Microsoft.WindowsAzure.MobileServices.MobileServiceUser User { get; private set; }

        /// <summary>
        /// Set true by a successful LoginAsync, and false by a failed login or a completed
        /// LogoutAsync.
        /// </summary>
        private bool authenticated;
        public bool IsAuthenticated { get { return authenticated; } private set { authenticated = value; } }

        /// <summary>
        /// Account name from the token, set only when the cloud-login path runs and cleared on
        /// logout.
        /// </summary>
        public string UserScreenName;


       //initial login process
        public AuthenticationProvider()
        {
            ActiveDirectoryB2CAuthenticationClient = new Microsoft.Identity.Client.PublicClientApplication(AppConstants.ApplicationID);
        }

        /// <summary>
        /// Must run after the constructor, because constructing a new instance creates a fresh
        /// client without these parameters, and before interactive sign-in.
        /// </summary>
        public void Initialize(IPlatformParameters parameters)
        {
            //app-wide platform parameters required for azure authentication
            ActiveDirectoryB2CAuthenticationClient.PlatformParameters = parameters;
        }

         /// <summary>
         /// Returns true once a token is obtained and, if User was null, every available cloud
         /// client has logged in and synced. Any exception from either step is caught, empties the
         /// saved display name and returns false.
         /// </summary>
         public async Task<bool> LoginAsync(bool useSilent = false)
        {
            try
            {
                //use silent login - can log in without user manually entering credentials; use stored credentials
                AuthenticationResult authResult;
                if (useSilent)
                    authResult = await ActiveDirectoryB2CAuthenticationClient.AcquireTokenSilentAsync(AppConstants.Scopes);
                else //user must login manually - account page
                    authResult = await  ActiveDirectoryB2CAuthenticationClient
                                                           .AcquireTokenAsync(AppConstants.Scopes,
                                                                               string.Empty,
                                                                               UiOptions.SelectAccount,
                                                                               string.Empty, null,
                                                                               AppConstants.Authority,
                                                                               AppConstants.AzureB2CSignUpSignInPolicy);
                // On a repeat call after User is set, only the token is fetched, with no cloud
                // login or sync. User stays null when the panel item manager or its client is
                // missing, so in that case every call repeats this block.
                if (User == null) //user profile does not exist in local app data
                {
                    //save authentication information from azure
                    var payload = new JObject();
                    // With no token the payload stays empty but is still sent to every cloud
                    // login.
                    if (authResult != null && !string.IsNullOrWhiteSpace(authResult.Token))
                        payload["access_token"] = authResult.Token;
                    // If authResult is null this line throws, and the catch below returns false.
                    uniqueUserId = authResult.User.UniqueId;
                    await LoginCloudManagers(payload, uniqueUserId);
                    //users username and database used through the app
                    UserScreenName = authResult.User.Name;
                    Helpers.Settings.UserDisplayName = UserScreenName;
                    authenticated = true;
                }
                else
                    authenticated = true;
             }
             catch (Exception) 
            {
                Helpers.Settings.UserDisplayName = string.Empty;
                authenticated = false;
                return false;
            }
            return authenticated;
        }

        //saving login and cloud database credentials
        private async Task LoginCloudManagers(JObject payload, string uniqueUserId)
        {
            // Managers are handled one at a time in a fixed order, and any manager is skipped when
            // it or its client is null. If a step throws, User is reset to null and the exception
            // is rethrown, so LoginAsync returns false while managers earlier in the order stay
            // logged in.
            try
            {
                if (App.PanelItemManager != null && App.PanelItemManager.client != null)
                {
                    var cloudClient = App.PanelItemManager.client;
                    // Exchanges the B2C access token for a mobile-service user through the Azure
                    // Active Directory provider and stores it on this client.
                    cloudClient.CurrentUser = await cloudClient.LoginAsync (Microsoft.WindowsAzure.MobileServices.MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory, payload);
                    // Only this first manager's user is kept in the static User, which LoginAsync
                    // and LogoutAsync test.
                    User = cloudClient.CurrentUser;
                    // Drops only the local reference; the manager's client keeps its CurrentUser.
                    cloudClient = null;

                    App.PanelItemManager.SetUserAuthId(uniqueUserId);

                    // The id is set first, then the logged-in database update, then a full sync;
                    // the same three steps repeat for each manager below.
                    await App.PanelItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.PanelItemManager.SyncAsync();
                }

                if (App.PainItemManager != null && App.PainItemManager.client != null)
                {
                    var cloudClient = App.PainItemManager.client;
                    cloudClient.CurrentUser = await cloudClient.LoginAsync(Microsoft.WindowsAzure.MobileServices.MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory, payload);
                    cloudClient = null;

                    App.PainItemManager.SetUserAuthId(uniqueUserId);

                    await App.PainItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.PainItemManager.SyncAsync();
                }

                if (App.AlertItemManager != null && App.AlertItemManager.client != null)
                {
                    var cloudClient = App.AlertItemManager.client;
                    cloudClient.CurrentUser = await cloudClient.LoginAsync(Microsoft.WindowsAzure.MobileServices.MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory, payload);
                    cloudClient = null;

                    App.AlertItemManager.SetUserAuthId(uniqueUserId);

                    await App.AlertItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.AlertItemManager.SyncAsync();
                }

                if (App.DeviceItemManager != null && App.DeviceItemManager.client != null)
                {
                    var cloudClient = App.DeviceItemManager.client;
                    cloudClient.CurrentUser = await cloudClient.LoginAsync(Microsoft.WindowsAzure.MobileServices.MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory, payload);
                    cloudClient = null;

                    App.DeviceItemManager.SetUserAuthId(uniqueUserId);

                    await App.DeviceItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.DeviceItemManager.SyncAsync();
                }

                if (App.DeviceUseManager != null && App.DeviceUseManager.client != null)
                {
                    var cloudClient = App.DeviceUseManager.client;
                    cloudClient.CurrentUser = await cloudClient.LoginAsync(Microsoft.WindowsAzure.MobileServices.MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory, payload);
                    cloudClient = null;

                    App.DeviceUseManager.SetUserAuthId(uniqueUserId);

                    await App.DeviceUseManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.DeviceUseManager.SyncAsync();
                }
            }
            catch (Exception) { User = null; throw; }
        }

       /// <summary>
       /// Signs out each available client in the same order as login, but only the panel item
       /// manager also gets its logged-out database update and sync. An exception stops the
       /// remaining sign-outs and propagates to LogoutAsync.
       /// </summary>
       private async Task LogoutCloudManagers()
        {
            try
            {
                if (App.PanelItemManager != null && App.PanelItemManager.client != null)
                {
                    var cloudClient = App.PanelItemManager.client;
                    await cloudClient.LogoutAsync();
                    await App.PanelItemManager.UserLoggedOutUpdateDbAndSync();
                }
                if (App.PainItemManager != null && App.PainItemManager.client != null)
                {
                    var cloudClient = App.PainItemManager.client;
                    await cloudClient.LogoutAsync();
                }
                if (App.AlertItemManager != null && App.AlertItemManager.client != null)
                {
                    var cloudClient = App.AlertItemManager.client;
                    await cloudClient.LogoutAsync();
                }
                if (App.DeviceItemManager != null && App.DeviceItemManager.client != null)
                {
                    var cloudClient = App.DeviceItemManager.client;
                    await cloudClient.LogoutAsync();
                }
                if (App.DeviceUseManager != null && App.DeviceUseManager.client != null)
                {
                    var cloudClient = App.DeviceUseManager.client;
                    await cloudClient.LogoutAsync();
                }
            }
            catch (Exception e)
            {
               throw e;
            }
        }

        /// <summary>
        /// Null before the cloud-login path has run and after logout.
        /// </summary>
        public string GetUserName()
        {
            return UserScreenName;
        }

        /// <summary>
        /// Returns true only when a session existed, meaning User was set or authenticated was
        /// true. With no session it still signs out the cloud clients but returns false. If the
        /// cloud sign-out throws, it returns false with User already null but authenticated
        /// unchanged.
        /// </summary>
        public async Task<bool> LogoutAsync()
        {

            try
            {
                bool loggedOut = false;
                if (User != null || authenticated)
                {
                    // Empties MSAL's cached tokens for this application id, so a later silent
                    // LoginAsync has nothing stored to reuse.
                    ActiveDirectoryB2CAuthenticationClient.UserTokenCache.Clear(AppConstants.ApplicationID);
                    User = null;
                    loggedOut = true;
                    UserScreenName = null;
                }

                // Runs even when no session was found, because each client is checked on its own.
                await LogoutCloudManagers();

                authenticated = false;
                return loggedOut;
            }
            catch (Exception) { return false; }
        }

        //user interaction winodws to change password with azure, if forgotten password only--------
        async Task OnForgotPassword()
        {
            // Opens the account page under the password-reset policy. The token result is
            // discarded and MSAL errors are ignored.
            try
            {
                await ActiveDirectoryB2CAuthenticationClient
                                                       .AcquireTokenAsync(AppConstants.Scopes,
                                                                           string.Empty,
                                                                           UiOptions.SelectAccount,
                                                                           string.Empty, null,
                                                                           AppConstants.Authority,
                                                                           AppConstants.AzureB2CResetPolicy);
            }
            catch (MsalException) { }
        }
    }
}
