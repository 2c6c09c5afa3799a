/*
 * Contract for setting up, signing in and signing out; AuthenticationProvider implements it.
 */
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace JALTERO.Authentication
{
    interface IAuthenticate
    {
        void Initialize(IPlatformParameters parameters);

        Task<bool> LoginAsync(bool useSilent = false);

        Task<bool> LogoutAsync();
    }
}
