using JALTERO.Business;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace JALTERO.ServiceAccess
{
    /// <summary>
    /// Wraps one offline sync table of PanelSyncItem records. Saves copy the current user ids into
    /// the items, and registered listeners are told when the table changes.
    /// </summary>
    public class PanelItemManager
    {
        public MobileServiceClient client;
        IMobileServiceSyncTable<PanelSyncItem> table;
        /// <summary>
        /// No listener is held twice: AddListener ignores one already present, and RemoveListener
        /// ignores one not present.
        /// </summary>
        List<DataAccess.PanelDbQueryCaller> listeners = new List<DataAccess.PanelDbQueryCaller>();

        /// <summary>
        /// Empty until SetUserAuthId is called. Every save copies it into UserTokenAuth, so items
        /// saved before then get an empty string.
        /// </summary>
        public string userActiveDirectoryB2CUniqueId = "";

        public PanelItemManager(MobileServiceClient client, IMobileServiceSyncTable<PanelSyncItem> table)
        {
            this.client = client;
            this.table = table;
        }

        public void AddListener(DataAccess.PanelDbQueryCaller listener)
        {
            if (!listeners.Contains(listener))
            {
                listeners.Add(listener);
            }
        }

        public void RemoveListener(DataAccess.PanelDbQueryCaller listener)
        {
            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }

        public async Task<PanelSyncItem> GetItemAsync(string id) // retrieving the record by its id (it is the primary key)
        {
            return await table.LookupAsync(id);
        }

        /// <summary>
        /// Null when there is no client or no signed-in user. SyncAsync relies on this to skip
        /// syncing.
        /// </summary>
        protected string GetUserId()
        {
            if (client == null) return null;
            if (client.CurrentUser == null) return null;
            return client.CurrentUser.UserId;
        }

        public void SetUserAuthId(string userAuthId)
        {
            userActiveDirectoryB2CUniqueId = userAuthId;
        }

        //Get all entities in the offline cache
        public async Task<List<PanelSyncItem>> GetItemsAsync()
        {
            return new List<PanelSyncItem>(await table.ToListAsync());
        }

        // similar to the preceding method but allows filtering the records by the field "DashboardPanelCode" 
        public async Task<List<PanelSyncItem>> GetItemsAsync(DashboardPanelType panelType)
        {
            int dashBoardPanelCodeValue = (int)panelType;
            // The filter runs in memory after the whole table is loaded, so the cost grows with
            // all records, not just the matching ones.
            List<PanelSyncItem> fullList = new List<PanelSyncItem>(await table.ToListAsync());
            List<PanelSyncItem> filteredList = new List<PanelSyncItem>();
            foreach (PanelSyncItem record in fullList)
            {
                if (record.DashboardPanelCode == dashBoardPanelCodeValue)
                {
                    filteredList.Add(record);
                }
            }
            return filteredList;
        }

        // insert/update the specified record in the sqlite database; silent = no listener notification
        public async Task SaveItemAsync(PanelSyncItem item, bool silent = false)
        {
            // This overwrites any UserTokenAuth the caller set on the item.
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            if (item.Id == null)// The following method takes a new Panel object and inserts it into the SQLite database using the InsertAsync method defined on table:
            {
                await table.InsertAsync(item);
            }
            else // The following method takes a new Panel object and updates corresponding existing object in the SQLite database using the UpdateAsync method defined on table:
            {
                await table.UpdateAsync(item);// Update corresponding existing object
            }
            if (!silent)
            {
                // Listeners are awaited one after another. One that throws stops the rest, and the
                // exception reaches the caller after the item is already stored.
                foreach (var caller in listeners)
                {
                    await caller.DatabasePanelChangedAsync();  // trigger refresh of the appropriate panel
                }
            }
        }

        // insert/update the specified record in the sqlite database and notify the caller when the operation is complete
        public async Task SaveItemAsync(DataAccess.PanelDbQueryCaller caller, PanelSyncItem item)
        {
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            if (item.Id == null)// The following method takes a new Panel object and inserts it into the SQLite database using the InsertAsync method defined on table:
            {
                // The continuation runs only after the insert. Awaiting t rethrows an insert
                // failure before the caller is notified. item.Id is read after the insert, so the
                // caller gets the id the new record was stored under.
                await table.InsertAsync(item).ContinueWith(async (Task t) =>
                {
                    await t;
                    await caller.DatabasePanelSaveItemCompleteAsync(item.Id);
                }).Unwrap();
            }
            else // The following method takes a new Panel object and updates corresponding existing object in the SQLite database using the UpdateAsync method defined on table:
            {
                await table.UpdateAsync(item).ContinueWith(async (Task t) =>
                {
                    await t;
                    await caller.DatabasePanelSaveItemCompleteAsync(item.Id);
                }).Unwrap();
            }
        }

        // deleting the specified entry both in the sqlite and the server database
        public async Task DeleteItemAsync(PanelSyncItem item)
        {
            await table.DeleteAsync(item);
        }

        // called when the user sign-in to the application.
        // this function assigns all panel entries to the current user
        public async Task UserLoggedInUpdateDbAndSyncAsync()
        {
            var entries = await GetItemsAsync();
            foreach (var item in entries)
            {
                // Null when no one is signed in, so the items then get a null UserToken.
                item.UserToken = GetUserId();
                item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
                // Silent, so listeners are not notified once per item.
                await SaveItemAsync(item, true);
            }
        }

        // called when the user is logged out from the application
        // this function marks all panel entries as not authenticated
        public async Task UserLoggedOutUpdateDbAndSync()
        {
            // Unwrap makes the returned task finish after all saves, not as soon as the
            // continuation starts.
            await GetItemsAsync().ContinueWith(async r =>
            {
                foreach (var item in r.Result)
                {
                    item.UserToken = App.USER_NOT_AUTHENTICATED;
                    item.UserTokenAuth = "";
                    await SaveItemAsync(item, true);
                }
            }).Unwrap();
        }

        // this function syncs the panel stored in the sqlite database on the phone with the server database
        public async Task SyncAsync()
        {
            // Without a signed-in user nothing is pushed or pulled, and listeners are not
            // notified.
            if (GetUserId() == null)
            {
                return;
            }
            // The push runs before the pull, and the pull only fetches rows whose UserToken is the
            // current user id. Any exception from the push, the pull or a listener is caught and
            // dropped, so the caller sees a completed task either way.
            try
            {
                // Push the Operations Queue to the mobile backend
                await client.SyncContext.PushAsync();

                // Pull each sync table
                await table.PullAsync(null, table.CreateQuery().Where(r => r.UserToken == GetUserId())); // pull data from server with user-id as filter.
                foreach (var caller in listeners)
                {
                    await caller.DatabasePanelChangedAsync();  // refresh appropriate panel view
                }
            }
            catch (Exception) { }
        }
    }
}
