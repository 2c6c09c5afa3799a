using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALTERO.ServiceAccess
{
    /// <summary>
    /// Wraps the alert sync table. Writes go to the local store, and they reach the cloud only when
    /// SyncAsync or the login path pushes. Registered listeners are told about saves and syncs.
    /// </summary>
    public class AlertItemManager
    {
        private IMobileServiceSyncTable<MuscleActivityAlert> alertTable;
        private List<DataAccess.AlertDbQueryCaller> listeners = new List<DataAccess.AlertDbQueryCaller>();
        /// <summary>
        /// Copied onto every item before it is written. It stays empty until SetUserAuthId is
        /// called, so saves made before then carry an empty UserTokenAuth.
        /// </summary>
        public string userActiveDirectoryB2CUniqueId = "";
        /// <summary>
        /// Gain access to the Azure client. It has been given access to the alert table.
        /// </summary>
        public MobileServiceClient client { get; set; }
        /// <summary>
        /// Gain access to the database table.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="alertTable"></param>
        public AlertItemManager(MobileServiceClient client, IMobileServiceSyncTable<MuscleActivityAlert> alertTable)
        {
            this.client = client;
            this.alertTable = alertTable;
        }

        #region AddListener, RemoveListener
        /// <summary>
        /// Each page that wants to listen to us must register
        /// </summary>
        /// <param name="listener"></param>
        public void AddListener(DataAccess.AlertDbQueryCaller listener)
        {
            // A second registration of the same listener is ignored, so each listener gets one
            // callback per event.
            if (!listeners.Contains(listener)) // No duplicates
            {
                listeners.Add(listener);
            }
        }
        /// <summary>
        /// Each page that has registered in order to know when the database has been updated must unregister
        /// when they no longer are interested. There is overhead in maintaining a lot of listeners eventually.
        /// </summary>
        public void RemoveListener(DataAccess.AlertDbQueryCaller listener)
        {
            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }
        #endregion


        #region GetItems




        /// <summary>
        /// Get an item by supplying its Id.
        /// Used when adding, editing and updating items.
        /// From the local Sync table.
        /// </summary>
        public async Task<MuscleActivityAlert> GetAsyncTask(string id)
        {
            try
            {
                return await alertTable.LookupAsync(id);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw;
            }
            return null;
        }


        /// <summary>
        /// Get list of Alerts from the Sync table.
        /// </summary>
        public async Task<List<MuscleActivityAlert>> GetItemsAsync()
        {
            return new List<MuscleActivityAlert>(await alertTable.ToListAsync());
        }


        /// <summary>
        /// Get list of Alerts from the local Sync table.
        /// Used when we want to retrieve Alerts relevant for a specific device.
        /// </summary>
        public async Task<List<MuscleActivityAlert>> GetItemsAsync(string devicePhysicalAddress)
        {
            List<MuscleActivityAlert> allAlerts = new List<MuscleActivityAlert>(await alertTable.ToListAsync());
            /// Filter
            List<MuscleActivityAlert> filteredList = new List<MuscleActivityAlert>();
            // Filters in memory after reading every alert; the table query itself does not
            // restrict by device.
            foreach (MuscleActivityAlert alert in allAlerts)
            {
                // Exact, case-sensitive match. A stored alert with a null address throws here.
                if (alert.DevicePhysicalAddress.Equals(devicePhysicalAddress))
                {
                    filteredList.Add(alert);
                }
            }
            return filteredList;
        }

        #endregion

        #region GetUserId
        /// <summary>
        /// Return the userId of the logged in user.
        /// Return null if not logged in.
        /// </summary>
        /// <returns></returns>
        protected string GetUserId()
        {
            // Check basics
            if (client == null) { return null; }
            // Null when there is no client or no signed-in user. The sync methods use this as
            // their only login check.
            if (client.CurrentUser == null) { return null; }
            // Valid user id, nice!
            return client.CurrentUser.UserId;
        }
        #endregion

        #region SetUserAuthId
        /// <summary>
        /// Set the user authentication token for AD B2C authentication.
        /// Put in the local memory of the alert item manager.
        /// </summary>
        /// <param name="userAuthId"></param>
        public void SetUserAuthId(string userAuthId)
        {
            // Only later saves copy this value; rows already stored keep their old UserTokenAuth
            // until they are saved again.
            this.userActiveDirectoryB2CUniqueId = userAuthId;
        }
        #endregion

        #region SaveItemAsync, SaveItemsAsync
        /// <summary>
        /// Save an item to the Sync table.
        /// Is used when recording a new Alert to be sent to the Cloud
        /// after activity analysis in background mode or when logged in.
        /// </summary>
        public async Task SaveItemAsync(MuscleActivityAlert item, bool silent = false)
        {
            // Set the token on the local item.
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            // The insert finishes before any listener is called, so a listener that reads the
            // table sees the new row.
            await alertTable.InsertAsync(item);

            // Alert all listeners about the database change
            if (!silent)
            {
                // Listeners are awaited one after another, in registration order. One that throws
                // stops the rest and fails the save. Adding or removing a listener from inside a
                // callback changes the list mid-loop and makes the enumerator throw.
                foreach (DataAccess.AlertDbQueryCaller listener in listeners)
                {
                    await listener.DatabaseAlertSaveItemCompleteAsync(item.Id);
                }
            }
        }

        /// <summary>
        /// For batch updates and inserts.
        /// </summary>
        public async Task SaveItemsAsync(List<MuscleActivityAlert> list, bool silent = false)
        {
            // Each item is written on its own. A failure part way leaves the earlier items saved
            // and skips the notification.
            foreach (MuscleActivityAlert item in list)
            {
                // Add the token to item that will be sent to the azure service - not permanent!!
                // This token is needed for each item because we insert and update using the azure web service
                item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
                /// Insert or update in the local Sync table
                if (item.Id == null)
                {
                    // A null Id means a new row; any Id takes the update path.
                    await alertTable.InsertAsync(item);
                }
                else
                {
                    await alertTable.UpdateAsync(item);
                }
            }

            // Alert all listeners about the database change
            if (!silent)
            {
                foreach ( DataAccess.AlertDbQueryCaller listener in listeners)
                {
                    await listener.DatabaseAlertSaveItemCompleteAsync(""); // This information is imprecise since we are saving a whole list here
                }
            }
        }



        /// <summary>
        /// Save an item asynchronously.
        /// Alert the parent task once completed. This method is thus a low-level
        /// queued function that can be invoked without waiting to complete before proceeding.
        /// </summary>
        /// <param name="caller"></param>
        /// <param name="item"></param>
        public async Task SaveItemAsync(DataAccess.AlertDbQueryCaller caller, MuscleActivityAlert item)
        {
            /// Do an asynchronous save
            item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
            if (item.Id == null)
            {
                // The inner await rethrows a failed insert, so the caller is told only after a
                // successful one. Unwrap makes this method also wait for the callback. item.Id is
                // read after the insert has finished.
                await alertTable.InsertAsync(item).ContinueWith(async (t) =>
                {
                    await t;
                    await caller.DatabaseAlertSaveItemCompleteAsync(item.Id);
                }).Unwrap();
            }
            else
            {
                // Same order as the insert branch: the caller is told only after the update has
                // finished.
                await alertTable.UpdateAsync(item);
                await caller.DatabaseAlertSaveItemCompleteAsync(item.Id);
            }
        }
        #endregion

        #region DeleteItemAsync


        /// <summary>
        /// Delete an item from the Sync table with this routine.
        /// It will cause a commit to Azure if Push is called.
        /// </summary>
        public async Task DeleteItemAsync(MuscleActivityAlert item)
        {
            await alertTable.DeleteAsync(item);
        }
        #endregion

        #region SyncAsync



        /// <summary>
        /// This method first pushes the unsynchronized changes to the mobile app backend, then 
        /// pulls down the newest changes available.
        /// The push should be done first to ensure that no conflicts with the upstream DB exist.
        /// </summary>
        public async Task SyncAsync()
        {
            // Service errors from the push or pull are swallowed, so listeners are not told and
            // the caller sees success. When no one is signed in, nothing is pushed, pulled or
            // announced.
            try
            {
                /// The first parameter is a query Id used for logging purposes.
                if (GetUserId() != null)
                {
                    /// Push all changes to the cloud db first to avoid conflicts later during pull operation
                    await client.SyncContext.PushAsync();
                    // A null query id turns off incremental sync, so each call pulls all of this
                    // user's alerts again. Only rows whose UserToken equals the signed-in user's
                    // id come down.
                    await alertTable.PullAsync(null, alertTable.CreateQuery().Where(r => r.UserToken == GetUserId()));
                    // Alert all listeners about the database change
                    foreach (DataAccess.AlertDbQueryCaller listener in listeners)
                    {
                        await listener.DatabaseAlertChangedAsync();
                    }
                }
            }
            catch (MobileServiceInvalidOperationException e)
            {
            }
        }

        /// <summary>
        /// Push all alert items awaiting to be updated in Azure after user has logged back in.
        /// </summary>
        /// <returns></returns>
        public async Task UserLoggedInUpdateDbAndSyncAsync()
        {
            try
            {
                // Relabels every local alert, including rows saved before login, with the
                // signed-in user, so the push sends them under that account.
                if (GetUserId() != null)
                {
                    /// Mark all data with the newly signed in users id and authentication key
                    List<MuscleActivityAlert> list = await GetItemsAsync();
                    foreach (MuscleActivityAlert item in list)
                    {
                        item.UserToken = GetUserId();
                        item.UserTokenAuth = userActiveDirectoryB2CUniqueId;
                    }
                    /// Save to local database
                    await SaveItemsAsync(list);

                    /// Push items to the cloud
                    await client.SyncContext.PushAsync();

                    // Alert all listeners about the database change
                    foreach (DataAccess.AlertDbQueryCaller listener in listeners)
                    {
                        // This is a second notification on this path. The batch save above has
                        // already sent each listener a save callback with an empty Id.
                        await listener.DatabaseAlertChangedAsync();
                    }
                }
            }
            catch (MobileServiceInvalidOperationException e)
            {
            }
        }
        #endregion
    }
}
