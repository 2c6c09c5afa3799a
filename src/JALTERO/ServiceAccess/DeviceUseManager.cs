/*
 * Keeps a local offline-sync table of device usage records and tells registered listeners when
 * those records are loaded, saved or synced. Reads and writes go to the local sync table.
 * SyncAsync pushes pending local changes to the server, then pulls back only the rows tagged with
 * the logged-in user's id. Every save stamps the id set through SetUserAuthId, so that id should
 * be set before saving. Listeners are awaited one after another in the order they were added.
 */
using JALTERO.DataAccess;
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
    public class DeviceUseManager
    {
        public MobileServiceClient client { get; set; }
        IMobileServiceSyncTable<DeviceUsageDbItem> deviceUseTable;

        /// <summary>
        /// Duplicate registrations are ignored, so each listener is notified once per event.
        /// </summary>
        private List<DeviceUseQueryCaller> listeners = new List<DeviceUseQueryCaller>();

        /// <summary>
        /// Starts empty, so items saved before SetUserAuthId is called carry an empty
        /// UserTokenAuth.
        /// </summary>
        public string userActiveDirectoryB2CUniqueId = "";

        public DeviceUseManager(MobileServiceClient client,
            IMobileServiceSyncTable<DeviceUsageDbItem> deviceUseTable)
        {
            this.client = client;
            this.deviceUseTable = deviceUseTable;
        }

        public void AddListener(DeviceUseQueryCaller listener)
        {
            if (!listeners.Contains(listener))
            {
                listeners.Add(listener);
            }
        }

        public void RemoveListener(DeviceUseQueryCaller listener)
        {
            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }

        public async Task<DeviceUsageDbItem> GetAsyncTask(string id)
        {
            return await deviceUseTable.LookupAsync(id);
        }

        public async Task<List<DeviceUsageDbItem>> GetItemsAsync()
        {
            var deviceUses = await deviceUseTable.ToListAsync();
            return new List<DeviceUsageDbItem>(deviceUses);
        }

        /// <summary>
        /// Loads the whole local table and filters in memory by an exact, case-sensitive match on
        /// DevicePhysicalAddress.
        /// </summary>
        public async Task<List<DeviceUsageDbItem>> GetItemsForDeviceAsync(string deviceIdentifier)
        {
            var deviceUses = await deviceUseTable.ToListAsync();
            List<DeviceUsageDbItem> usesForDevice = new List<DeviceUsageDbItem>();
            foreach( DeviceUsageDbItem use in deviceUses)
            {
                if( use.DevicePhysicalAddress.Equals(deviceIdentifier) )
                {
                    usesForDevice.Add(use);
                }
            }
            return usesForDevice;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or catch its exceptions; the filtered
        /// list goes to every listener.
        /// </summary>
        public async void LoadDeviceUseForDevice(string deviceIdentifier)
        {
            List<DeviceUsageDbItem> deviceUses = await GetItemsForDeviceAsync(deviceIdentifier);
            if ( deviceUses != null )
                foreach (DeviceUseQueryCaller listener in listeners)
                {
                    await listener.DatabaseDeviceUseCompleteAsync(deviceUses);
                }
        }

        
        /// <summary>
        /// A null Id means the item is new, so it is inserted; otherwise it is updated. Passing
        /// silent as true skips the listeners' change notice, which suits bulk updates.
        /// </summary>
        public async Task SaveItemAsync(DeviceUsageDbItem item, bool silent = false)
        {
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            if (item.Id == null)
            {
                await deviceUseTable.InsertAsync(item);
            } else {
                await deviceUseTable.UpdateAsync(item);
            }
            if (!silent) {
                foreach (DeviceUseQueryCaller listener in listeners)
                {
                    await listener.DatabaseDeviceUseChangedAsync();
                }
            }
        }

        /// <summary>
        /// Notifies only the given caller, not the registered listeners.
        /// </summary>
        public async Task SaveItemAsync(DeviceUseQueryCaller caller, DeviceUsageDbItem item)
        {
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            if (item.Id == null)
            {
                await deviceUseTable.InsertAsync(item);
                await caller.DatabaseDeviceUseSaveItemCompleteAsync();
            }
            else {
                await deviceUseTable.UpdateAsync(item);
                await caller.DatabaseDeviceUseSaveItemCompleteAsync();
            }
        }

        /// <summary>
        /// Returns null when there is no client or no logged-in user, which SyncAsync uses to skip
        /// syncing.
        /// </summary>
        protected string GetUserId()
        {
            if (client == null)
            {
                return null;
            }
            if (client.CurrentUser == null)
            {
                return null;
            }
            return client.CurrentUser.UserId;
        }

        public void SetUserAuthId(string userAuthId)
        {
            this.userActiveDirectoryB2CUniqueId = userAuthId;
        }

        public async Task DeleteItemAsync(DeviceUsageDbItem item)
        {
            await deviceUseTable.DeleteAsync(item);
        }

        public async Task SyncAsync()
        {
            try
            {
                if (GetUserId() != null)
                {
                    // Pushing first sends pending local edits to the server before the pull
                    // refreshes the same table.
                    await client.SyncContext.PushAsync();

                    // A null query id makes each pull fetch the full set of matching rows rather
                    // than an incremental one.
                    await deviceUseTable.PullAsync(null, deviceUseTable.CreateQuery().Where(r => r.UserToken == GetUserId()));
                    foreach (DeviceUseQueryCaller listener in listeners)
                    {
                        await listener.DatabaseDeviceUseChangedAsync();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the current user id into every local row and saves each one silently; the changes
        /// reach the server only on a later push.
        /// </summary>
        public async Task UserLoggedInUpdateDbAndSyncAsync()
        {
            List<DeviceUsageDbItem> deviceUsesList = await GetItemsAsync();
            foreach (DeviceUsageDbItem deviceUse in deviceUsesList)
            {
                deviceUse.UserToken = GetUserId();
                await SaveItemAsync(deviceUse, true);
            }
        }
    }
}
