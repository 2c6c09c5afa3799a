/*
 * Resolves push conflicts by retrying each table operation. When the server rejects an operation
 * because its version check fails, the item takes the server's version and runs again. Nothing is
 * done after a push completes.
 */
using System;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Microsoft.WindowsAzure.MobileServices;
using JALTERO.Model;

namespace JALTERO.ServiceAccess
{
    public class SyncHandler : IMobileServiceSyncHandler
    {
        public Task OnPushCompleteAsync(MobileServicePushCompletionResult result)
        {
            // A completed task satisfies the interface without acting on the push result.
            return Task.FromResult(0);
        }

        public virtual async Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation)
        {
            MobileServicePreconditionFailedException error;

            // Loops until ExecuteAsync succeeds; only a precondition failure is caught, so any
            // other error ends the loop by propagating to the push.
            do
            {
                error = null;

                try
                {
                    return await operation.ExecuteAsync();
                }
                catch (MobileServicePreconditionFailedException exc)
                {
                    error = exc;
                }

                if (error != null)
                {
                    // items updated elsewhere
                    var localitem = operation.Item.ToObject<PainSyncItem>();

                    var result = error.Value;
                    var overwrite = true;
                    var cancel = false;

                    // handle this conflict
                    if (overwrite)
                    {
                        // Copying the server's version onto the local item lets the retry pass the
                        // version check, so the local values replace the server's: local version
                        // A, server version B gives the item B, and the retry succeeds unless the
                        // row changes again.
                        operation.Item[MobileServiceSystemColumns.Version] = result[MobileServiceSystemColumns.Version];
                    }
                    else if (cancel)
                    {
                        return result;
                    }
                    else
                    {
                        operation.AbortPush();
                    }
                }
            } while (error != null);

            return null;
        }
    }
}
