/*
 * Wraps one offline-sync table of SyncItem records for a given MobileServiceClient, scoping reads
 * to the signed-in user through each record's UserToken. Saves choose insert or update by whether
 * the item has an Id, then await every registered PanelDbQueryCaller in turn; the caller overload
 * notifies only that caller. Read helpers log errors and return null, while saves and deletes let
 * exceptions reach the caller. After login, records bound to no user are re-tagged with the user's
 * id and saved again.
 */
using JALTERO.DataAccess;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace JALTERO.ServiceAccess
{
	public abstract class DatabaseCloudManager
	{
	    protected IMobileServiceSyncTable<SyncItem> table;
	    public abstract IMobileServiceSyncTable<SyncItem> Table { get; }

		public MobileServiceClient client { get; set; }
	    /// <summary>
	    /// Each listener is kept at most once, since AddListener skips duplicates and
	    /// RemoveListener ignores one that is absent.
	    /// </summary>
	    protected List<PanelDbQueryCaller> listeners = new List<PanelDbQueryCaller>();

	    public DatabaseCloudManager(MobileServiceClient client, IMobileServiceSyncTable<SyncItem> table)
		{
			this.client = client;
		    this.table = table;
		}

		public void AddListener(PanelDbQueryCaller listener)
		{
			if (!listeners.Contains(listener))
			{
				listeners.Add(listener);
			}
		}

		public void RemoveListener(PanelDbQueryCaller listener)
		{
			if (listeners.Contains(listener))
			{
				listeners.Remove(listener);
			}
		}

        /// <summary>
        /// Returns null when the lookup throws, so callers cannot tell a failed lookup from a null
        /// result.
        /// </summary>
        public async Task<SyncItem> GetItemAsync(string id)
        {
            try
            {
                return await table.LookupAsync(id);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"ERROR {0}", msioe.Message);
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"ERROR {0}", e.Message);
            }
            return null;
        }

        protected string GetUserId()
        {
            if (client == null || client.CurrentUser == null)
                return null;

            return client.CurrentUser.UserId;
        }

        public async Task<List<SyncItem>> GetItemsAsync()
        {
            try
            {
                // GetUserId is null when there is no client or no CurrentUser, which sends the
                // read to the unauthenticated branch.
                if (GetUserId() != null)
                {
                    // filter items only for user
                    return new List<SyncItem>(await table.ReadAsync(table.CreateQuery().Where(r => r.UserToken == GetUserId())));
                }

                // no user... return items not bound to any user
                return new List<SyncItem>(await table.ReadAsync(table.CreateQuery().Where(r => r.UserToken == App.USER_NOT_AUTHENTICATED)));
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"ERROR {0}", msioe.Message);
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"ERROR {0}", e.Message);
            }
            // Reached only after an exception, so callers get null rather than an empty list.
            return null;
        }

        public async Task SaveItemAsync(SyncItem item)
        {
            // A null Id marks a record never stored, so it is inserted; any other Id is updated.
            if (item.Id == null)
            {
                await table.InsertAsync(item);
            }
            else
            {
                await table.UpdateAsync(item);
            }
            // Listeners run one after another, and a throwing listener stops the rest and fails
            // the save.
            foreach (var listener in listeners)
            {
                await listener.DatabasePanelChangedAsync();
            }
        }

        public async Task SaveItemAsync(PanelDbQueryCaller caller, SyncItem item)
        {
            if (item.Id == null)
            {
                // Awaiting t inside the continuation rethrows an insert failure, so the caller is
                // told only after a successful write; listeners are not notified here.
                await table.InsertAsync(item).ContinueWith(async t => { await t; await caller.DatabasePanelSaveItemCompleteAsync(item.Id); }).Unwrap();
            }
            else
            {
                await table.UpdateAsync(item).ContinueWith(async t => { await t; await caller.DatabasePanelSaveItemCompleteAsync(item.Id); }).Unwrap();
            }
        }

		public async Task DeleteItemAsync(SyncItem item)
		{
		    try
		    {
		        await table.DeleteAsync(item);
		    }
		    catch (MobileServiceInvalidOperationException msioe)
		    {
		        Debug.WriteLine(@"ERROR {0}", msioe.Message);
		        // Rethrowing after logging lets the caller see the failed delete.
		        throw;
		    }
		    catch (Exception e)
		    {
		        Debug.WriteLine(@"ERROR {0}", e.Message);
		        throw;
		    }
		}

        public async Task UserLoggedInUpdateDbAndSyncAsync()
        {
            await Task.Run(async () =>
            {
                await table.ReadAsync(table.CreateQuery().Where(r => r.UserToken == App.USER_NOT_AUTHENTICATED)).ContinueWith(async t =>
                {
                    foreach (var item in t.Result)
                    {
                        // If no user is signed in, GetUserId returns null and each record gets a
                        // null UserToken.
                        item.UserToken = GetUserId();
                        // Each save also notifies every listener, so N moved records cause N
                        // rounds of notifications.
                        await SaveItemAsync(item);
                    }
                }).Unwrap();
            });
        }
    }
}
