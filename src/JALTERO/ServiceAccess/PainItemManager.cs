using JALTERO.Business;
using JALTERO.DataAccess;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALTERO.ServiceAccess
{
    /// <summary>
    /// Manages pain rows. Reads let errors propagate, while SyncAsync swallows only
    /// MobileServiceInvalidOperationException.
    /// </summary>
    public class PainItemManager
    {
        public MobileServiceClient client;
        IMobileServiceSyncTable<PainSyncItem> painTable;
        private List<PainDbQueryCaller> listeners = new List<PainDbQueryCaller>();

        public string userActiveDirectoryB2CUniqueId = "";

        public PainItemManager(MobileServiceClient client, IMobileServiceSyncTable<PainSyncItem> painTable)
        {
            this.client = client;
            this.painTable = painTable;
        }

        public void AddListener(PainDbQueryCaller listener)
        {
            if (!listeners.Contains(listener))
            {
                listeners.Add(listener);
            }
        }

        public void RemoveListener(PainDbQueryCaller listener)
        {
            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }

        protected string GetUserId()
        {
            if (client == null || client.CurrentUser == null)
            {
                return null;
            }
            return client.CurrentUser.UserId;
        }

        #region Read Methods
        public async Task<PainSyncItem> GetAsyncTask(string id)
        {
            return await painTable.LookupAsync(id);
        }

        public async Task<List<PainSyncItem>> GetItemsAsync()
        {
            return new List<PainSyncItem>(await painTable.ToListAsync());
        }

        /// <summary>
        /// Get the items for the region specified
        /// </summary>
        public async Task<List<PainSyncItem>> GetItemsForRegionAsync(PainRegion region)
        {
            // Rows match on the enum's underlying number, so renumbering or reordering PainRegion
            // members changes which stored rows a region finds. Example: a region whose value is 2
            // returns every row with RegionCode 2.
            var regionCode = (int)region;
            var query = await painTable.ToListAsync();
            var painRegionQuery = new List<PainSyncItem>();

            // Filters in memory after reading the whole table.
            foreach (var q in query)
            {
                if (q.RegionCode == regionCode)
                {
                    painRegionQuery.Add(q);
                }
            }
            return painRegionQuery;
        }

        #endregion

        #region Write Methods
        /// <summary>
        /// Save the pain item in the local sync table and, unless silent, notify the listeners
        /// </summary>
        public async Task SaveItemAsync(PainSyncItem item, bool silent = false)
        {
            //Store the calling users unique ID in the item so we can query on this
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;

            if (item.Id == null)
            {
                await painTable.InsertAsync(item);
            }
            else
            {
                await painTable.UpdateAsync(item);
            }

            // The login relabel below saves silently, so it sends no notifications.
            if (silent == false)
            {
                foreach (var listener in listeners)
                {
                    await listener.DatabasePainChangedAsync();
                }
            }
        }

        /// <summary>
        /// Save the pain item in the local sync table and tell the caller when it is done
        /// </summary>
        public async Task SaveItemAsync(PainDbQueryCaller caller, PainSyncItem item)
        {
            //Store the calling users unique ID in the item so we can query on this
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;

            if (item.Id == null)
            {
                // The inner await rethrows a failed write, so the caller hears only about
                // successful saves. Unwrap makes this method also wait for the callback, which
                // carries no Id.
                await painTable.InsertAsync(item).ContinueWith(async t =>
                {
                    await t;
                    await caller.DatabasePainSaveItemCompleteAsync();
                }).Unwrap();
            }
            else
            {
                await painTable.UpdateAsync(item).ContinueWith(async t =>
                {
                    await t;
                    await caller.DatabasePainSaveItemCompleteAsync();
                }).Unwrap();
            }
        }

        public async Task DeleteItemAsync(PainSyncItem item)
        {
            // Marks the row deleted in the local store; the cloud copy changes only on the next
            // push.
            await painTable.DeleteAsync(item);
        }
        #endregion

        public async Task SyncAsync()
        {
            try
            {
                // When signed out, nothing is pushed, pulled or announced. Exception types other
                // than MobileServiceInvalidOperationException still reach the caller.
                if (GetUserId() != null)
                {
                    await client.SyncContext.PushAsync();

                    // A null query id turns off incremental sync, so each call pulls all of this
                    // user's pain rows.
                    await painTable.PullAsync(null, painTable.CreateQuery().Where(r => r.UserToken == GetUserId()));

                    foreach (var listener in listeners)
                    {
                        await listener.DatabasePainChangedAsync();
                    }
                }
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                //We are not logged in do nothing
            }
        }

        #region User Authentication


        /// <summary>
        /// Pass the verified user id to the pain item manager
        /// so that any requests to the database are scoped to the authenticated user
        /// </summary>
        /// <param name="userAuthId"></param>
        public void SetUserAuthId(string userAuthId)
        {
            // Only later saves copy this value; stored rows keep theirs until they are saved
            // again.
            userActiveDirectoryB2CUniqueId = userAuthId;
        }


        /// <summary>
        /// Update the database, setting the UserId token to the logged in user, so can only see those records
        /// </summary>
        public async Task UserLoggedInUpdateDbAndSyncAsync()
        {
            // Runs whether or not a user is signed in; when signed out, every row gets a null
            // UserToken. Nothing is pushed here, so the rows go up on the next SyncAsync.
            var listPainSyncItem = await GetItemsAsync();
            foreach (var item in listPainSyncItem)
            {
                item.UserToken = GetUserId();
                item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
                await SaveItemAsync(item, true);
            }
        }

        #endregion
    }

}
