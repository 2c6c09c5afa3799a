/*
 * Keeps device records in a mobile offline sync table, with reads, filtered reads, saves, deletes
 * and push/pull sync, and tells registered listeners when saves or syncs finish. The client and
 * table come from the constructor. The signed-in user's id from the client decides whether sync
 * and the login restamp run. A separately set auth id is written into every saved item. Listeners
 * get a save-complete call after non-silent saves, and a changed call after a sync that throws
 * nothing or runs with no user signed in.
 */
using JALTERO.DataAccess;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace JALTERO.ServiceAccess
{
    public class DeviceItemManager
    {
        public MobileServiceClient client { get; set; }
        IMobileServiceSyncTable<DeviceDbItem> deviceTable;
        List<JALTERO.DataAccess.AlertDbQueryCaller> listeners = new List<JALTERO.DataAccess.AlertDbQueryCaller>();
        /// <summary>
        /// Until SetUserAuthId is called, every save writes this initial value into UserTokenAuth.
        /// </summary>
        public string userActiveDirectoryB2CUniqueId = "";

        public DeviceItemManager(MobileServiceClient client, IMobileServiceSyncTable<DeviceDbItem> deviceTable)
        {
            this.client = client;
			this.deviceTable = deviceTable;
            
        }
        public void AddListener(JALTERO.DataAccess.AlertDbQueryCaller listener)
        {

            // Duplicates are rejected so each listener is called once per notification.
            if (!listeners.Contains(listener))
            {
                listeners.Add(listener);
            }

        }
        public void RemoveListener(JALTERO.DataAccess.AlertDbQueryCaller listener)
        {

            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }

        //get object matching id passed
        public async Task<DeviceDbItem> GetAsyncTask(string id)
        {
            // Any failure is logged and reported as null, so callers cannot tell a failure apart
            // from a null lookup result.
            try
            {

                return await deviceTable
                    .LookupAsync(id);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"Invalid sync operation: {0}", msioe.Message);
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"Sync error: {0}", e.Message);
            }
            return null;
        }
		public async Task<List<DeviceDbItem>> GetItemsAsync()
		{
			try
			{

				var items = await deviceTable
                    .ToListAsync();
				return new List<DeviceDbItem>(items);
			}
			catch (MobileServiceInvalidOperationException)
			{
				throw;
			}
			catch (Exception)
			{
				// Both handlers rethrow, so callers such as the login restamp see read failures,
				// and the final return is never reached.
				throw;
			}
			return null;
		}
		public async Task<List<DeviceDbItem>> GetItemsAsync(string deviceAddress)
		{
			try
			{
				
					// Reads the whole local table and filters by PhysicalAddress in memory. Any
					// exception, including one from Equals on a record with a null address, makes
					// this return null rather than a list.
					var items = await deviceTable
						.ToListAsync();

					List<DeviceDbItem> finaldeviceItems = new List<DeviceDbItem>();
					foreach (DeviceDbItem d_item in new List<DeviceDbItem>(items))
					{
						if (d_item.PhysicalAddress.Equals(deviceAddress))
						{
							finaldeviceItems.Add(d_item);
						}
					}
						 
						return finaldeviceItems;

			}
			catch (MobileServiceInvalidOperationException)
			{
			}
			catch (Exception)
			{
			}
			return null;
		}
		/// <summary>
		/// Returns null when there is no client or no signed-in user. Sync and the login restamp
		/// use this as their gate.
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
            userActiveDirectoryB2CUniqueId = userAuthId;
        }

        public async Task SaveItemAsync(DeviceDbItem item, bool silent=false)
		{
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;

            var it = await deviceTable.ReadAsync(deviceTable.CreateQuery().Where(x => x.PhysicalAddress == item.PhysicalAddress));
            

            bool existing= false;
            if(new List<DeviceDbItem>(it).Count > 0)
            {
                // This is true only when a stored record has the same address and the item has no
                // Id. Example: a new item with address A, when A is already stored, is neither
                // inserted nor announced. An item with an Id is always updated.
                existing = item.Id == null;
            }
            if (!existing)
            {
                //there has been no item for this device defined yet
                if (item.Id == null)
                {
                    await deviceTable.InsertAsync(item);
                }
                else
                {
                    await deviceTable.UpdateAsync(item);
                }

				// Silent saves skip listener calls. The login restamp uses this.
				if (!silent)
				{
					foreach (var caller in listeners)
					{
						await caller.DatabaseAlertSaveItemCompleteAsync(item.Id);
					}
				}
            }

			
		}

        /// <summary>
        /// Unlike the other overload, this skips the address check and notifies only the given
        /// caller.
        /// </summary>
        public async Task SaveItemAsync(JALTERO.DataAccess.AlertDbQueryCaller caller, DeviceDbItem item)
        {
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            if (item.Id == null)
            {
                // Awaiting t inside the continuation passes on an insert failure. Unwrap makes the
                // outer await wait for the callback, and item.Id is read after the insert has
                // finished.
                await deviceTable.InsertAsync(item).ContinueWith(async t => { await t; await caller.DatabaseAlertSaveItemCompleteAsync(item.Id); }).Unwrap();
            }
            //its an edit
            else
            {
                await deviceTable.UpdateAsync(item).ContinueWith(async t => { await t; await caller.DatabaseAlertSaveItemCompleteAsync(item.Id); }).Unwrap();
            }

        }

        public async Task DeleteItemAsync(DeviceDbItem item)
        {
            try
            {

                await deviceTable.DeleteAsync(item);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"Invalid sync operation: {0}", msioe.Message);
                // Logs, then rethrows, so a failed delete reaches the caller.
                throw;
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"Sync error: {0}", e.Message);
                throw;
            }
        }


        //Sync
        public async Task SyncAsync()
        {
            try
            {
                if (GetUserId() != null)
                {

                    // Pushes all pending local changes in the sync context before pulling, so
                    // local edits go up first.
                    await client.SyncContext.PushAsync();

                    // Pulls only records whose UserToken matches the signed-in user. The null
                    // query id means the pull is not incremental.
                    await deviceTable.PullAsync(null, deviceTable.CreateQuery().Where(r => r.UserToken == GetUserId()));

                    //Inform All AlertDbQueryCaller Instances
                    foreach (var caller in listeners)
                    {
                        await caller.DatabaseAlertChangedAsync();
                    }

                }
                else
                {
                    //Inform All AlertDbQueryCaller Instances
                    foreach (var caller in listeners)
                    {
                        // With no user signed in, listeners are still told to refresh from local
                        // data.
                        await caller.DatabaseAlertChangedAsync();
                    }
                }
            }
            catch (MobileServiceInvalidOperationException)
            {
            }
            catch (Exception)
            {
            }
        }

        //On user login perform this method
        //push up all items not synced into azure DB if user logged in
        public async Task UserLoggedInUpdateDbAndSyncAsync()
        {
            if (GetUserId() == null)
            {
                return;
            }
            
			// Read failures propagate out of this method, because GetItemsAsync rethrows.
			List<DeviceDbItem> items = new List<DeviceDbItem>(await GetItemsAsync());
			foreach (DeviceDbItem device in items)
			{
				device.UserToken = GetUserId();
                device.UserTokenAuth = userActiveDirectoryB2CUniqueId;
				// Silent save: the restamped item takes the same existing-address check, and
				// listeners are not notified per item.
				await SaveItemAsync(device, true);
			}

        }

    }
}
