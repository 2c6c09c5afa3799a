// Stand-in for Microsoft.Azure.Mobile.Client: the client, its user, login and the REST calls to an Azure Mobile Apps backend.
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceClient
    {
        readonly string baseUrl;
        readonly HttpClient http = new HttpClient();

        public MobileServiceClient(string mobileAppUri)
        {
            baseUrl = mobileAppUri.TrimEnd('/');
            SyncContext = new MobileServiceSyncContext(this);
        }

        public MobileServiceUser CurrentUser { get; set; }

        public MobileServiceSyncContext SyncContext { get; private set; }

        public IMobileServiceSyncTable<T> GetSyncTable<T>()
        {
            return new MobileServiceSyncTable<T>(this);
        }

        public async Task<MobileServiceUser> LoginAsync(MobileServiceAuthenticationProvider provider, JObject token)
        {
            // The provider argument is ignored and the path is fixed to the aad login, while the
            // library builds the path from the provider; for WindowsAzureActiveDirectory, the only
            // member of this enum, both give the same endpoint.
            var answer = await SendAsync(HttpMethod.Post, "/.auth/login/aad", token);
            CurrentUser = new MobileServiceUser((string)answer["user"]["userId"])
            {
                MobileServiceAuthenticationToken = (string)answer["authenticationToken"]
            };
            return CurrentUser;
        }

        public Task LogoutAsync()
        {
            CurrentUser = null;
            return Task.CompletedTask;
        }

        // One call to the backend; answers the parsed JSON (null for an empty body).
        internal async Task<JToken> SendAsync(HttpMethod method, string path, JObject body = null, string version = null)
        {
            var request = new HttpRequestMessage(method, baseUrl + path);
            request.Headers.Add("ZUMO-API-VERSION", "2.0.0");
            if (CurrentUser != null && CurrentUser.MobileServiceAuthenticationToken != null)
                request.Headers.Add("X-ZUMO-AUTH", CurrentUser.MobileServiceAuthenticationToken);
            if (version != null)
                request.Headers.TryAddWithoutValidation("If-Match", "\"" + version + "\"");
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request);
            }
            catch (HttpRequestException e)
            {
                throw new MobileServiceInvalidOperationException(e.Message, e);
            }
            var text = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == HttpStatusCode.PreconditionFailed)
                throw new MobileServicePreconditionFailedException("The server's item has changed.", (JObject)MobileServiceJson.Parse(text));
            if (!response.IsSuccessStatusCode)
                throw new MobileServiceInvalidOperationException(
                    string.Format("{0} {1} answered {2} {3}", method, path, (int)response.StatusCode, text), null);
            return MobileServiceJson.Parse(text);
        }
    }

    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }

        public string MobileServiceAuthenticationToken { get; set; }
    }

    public enum MobileServiceAuthenticationProvider
    {
        WindowsAzureActiveDirectory
    }

    public static class CurrentPlatform
    {
        public static void Init()
        {
        }
    }

    /// <summary>
    /// In this stub the exception carries only a message and an inner exception, while the
    /// library's exception also exposes the Request and Response of the failed call.
    /// </summary>
    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class MobileServicePreconditionFailedException : MobileServiceInvalidOperationException
    {
        public MobileServicePreconditionFailedException(string message, JObject value)
            : base(message, null)
        {
            Value = value;
        }

        // The server's current item.
        public JObject Value { get; private set; }
    }
}
