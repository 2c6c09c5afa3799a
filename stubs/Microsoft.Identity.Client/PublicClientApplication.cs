// Stand-in for Microsoft.Identity.Client (old B2C preview API): signs in the account named by JALTERO_SIGNIN_USER; no account set means the user closed the sign-in page.
// The signed-in account is kept in a file in the Personal folder, as MSAL keeps its token cache on the device.
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Microsoft.Identity.Client
{
    public class PublicClientApplication
    {
        // The account signed in before (what the real token cache holds).
        internal static string CacheFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "msal_account.txt"); }
        }

        public PublicClientApplication(string clientId)
        {
        }

        public IPlatformParameters PlatformParameters { get; set; }

        public TokenCache UserTokenCache { get; } = new TokenCache();

        // Interactive sign-in.
        public Task<AuthenticationResult> AcquireTokenAsync(string[] scope, string loginHint, UiOptions options, string extraQueryParameters,
            string[] additionalScope, string authority, string policy)
        {
            string name = Environment.GetEnvironmentVariable("JALTERO_SIGNIN_USER");
            if (string.IsNullOrEmpty(name))
                return Task.FromException<AuthenticationResult>(new MsalException("authentication_canceled", "User canceled authentication"));
            File.WriteAllText(CacheFile, name);
            return Task.FromResult(new AuthenticationResult(name));
        }

        public Task<AuthenticationResult> AcquireTokenSilentAsync(string[] scope)
        {
            if (!File.Exists(CacheFile))
                return Task.FromException<AuthenticationResult>(new MsalException("user_interaction_required", "No account signed in; interactive sign-in is needed"));
            return Task.FromResult(new AuthenticationResult(File.ReadAllText(CacheFile)));
        }
    }

    public class TokenCache
    {
        public void Clear(string clientId)
        {
            File.Delete(PublicClientApplication.CacheFile);
        }
    }

    public class AuthenticationResult
    {
        internal AuthenticationResult(string name)
        {
            User = new User(name);
            Token = Base64Url(JsonSerializer.Serialize(new { alg = "none", typ = "JWT" })) + "."
                + Base64Url(JsonSerializer.Serialize(new { oid = name, name = name })) + ".";
        }

        public string Token { get; }

        public User User { get; }

        static string Base64Url(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    public class User
    {
        internal User(string name)
        {
            UniqueId = name;
            Name = name;
        }

        public string UniqueId { get; }

        public string Name { get; }
    }

    public enum UiOptions
    {
        SelectAccount
    }

    public class MsalException : Exception
    {
        public MsalException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    public interface IPlatformParameters
    {
    }

    public class PlatformParameters : IPlatformParameters
    {
        public PlatformParameters(Activity callerActivity)
        {
        }
    }

    public static class AuthenticationAgentContinuationHelper
    {
        // The stand-in signs in without a browser activity, so there is nothing to continue.
        public static void SetAuthenticationAgentContinuationEventArgs(int requestCode, Result resultCode, Intent data)
        {
        }
    }
}
