// Stand-in for Microsoft.Azure.Mobile.Client offline sync: sync context, sync tables, the push queue and sync handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public class MobileServiceSyncContext
    {
        readonly MobileServiceClient client;
        IMobileServiceSyncHandler handler;

        internal MobileServiceSQLiteStore Store;
        // Local writes, pushes and pulls take turns.
        internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        internal MobileServiceSyncContext(MobileServiceClient client)
        {
            this.client = client;
        }

        public Task InitializeAsync(MobileServiceSQLiteStore store, IMobileServiceSyncHandler handler = null)
        {
            Store = store;
            this.handler = handler ?? new MobileServiceSyncHandler();
            store.Initialize();
            return Task.CompletedTask;
        }

        public async Task PushAsync()
        {
            await Gate.WaitAsync();
            try
            {
                await PushQueueAsync();
            }
            finally
            {
                Gate.Release();
            }
        }

        // Sends the queued operations in order; a failed one stays queued and ends the push.
        internal async Task PushQueueAsync()
        {
            foreach (var pending in Store.PendingOperations())
            {
                var operation = new MobileServiceTableOperation(client, pending);
                JObject result;
                try
                {
                    result = await handler.ExecuteTableOperationAsync(operation);
                }
                catch (Exception e)
                {
                    await handler.OnPushCompleteAsync(new MobileServicePushCompletionResult());
                    if (e is MobileServiceInvalidOperationException) throw;
                    throw new MobileServiceInvalidOperationException("Push failed: " + e.Message, e);
                }
                if (result != null && pending.Kind != "delete")
                    Store.Put(pending.Table, result);
                Store.RemoveOperation(pending.Seq);
            }
            await handler.OnPushCompleteAsync(new MobileServicePushCompletionResult());
        }
    }

    public interface IMobileServiceSyncTable<T>
    {
        Task InsertAsync(T item);
        Task UpdateAsync(T item);
        Task DeleteAsync(T item);
        Task<T> LookupAsync(string id);
        Task<List<T>> ToListAsync();
        IMobileServiceTableQuery<T> CreateQuery();
        Task<IEnumerable<T>> ReadAsync(IMobileServiceTableQuery<T> query);
        Task PullAsync(string queryId, IMobileServiceTableQuery<T> query);
    }

    internal class MobileServiceSyncTable<T> : IMobileServiceSyncTable<T>
    {
        readonly MobileServiceClient client;
        readonly string name = typeof(T).Name;

        public MobileServiceSyncTable(MobileServiceClient client)
        {
            this.client = client;
        }

        MobileServiceSyncContext Context { get { return client.SyncContext; } }

        public async Task InsertAsync(T item)
        {
            var json = MobileServiceJson.ToJObject(item);
            if (string.IsNullOrEmpty((string)json["id"]))
                json["id"] = Guid.NewGuid().ToString();
            await WriteAsync(json, "insert");
            MobileServiceJson.Populate(json, item);
        }

        public Task UpdateAsync(T item)
        {
            return WriteAsync(MobileServiceJson.ToJObject(item), "update");
        }

        public Task DeleteAsync(T item)
        {
            return WriteAsync(MobileServiceJson.ToJObject(item), "delete");
        }

        async Task WriteAsync(JObject json, string kind)
        {
            await Context.Gate.WaitAsync();
            try
            {
                Context.Store.Write(name, json, kind);
            }
            finally
            {
                Context.Gate.Release();
            }
        }

        public Task<T> LookupAsync(string id)
        {
            var json = Context.Store.Get(name, id);
            return Task.FromResult(json == null ? default(T) : MobileServiceJson.ToObject<T>(json));
        }

        public Task<List<T>> ToListAsync()
        {
            return Task.FromResult(Context.Store.All(name).Select(MobileServiceJson.ToObject<T>).ToList());
        }

        public IMobileServiceTableQuery<T> CreateQuery()
        {
            return new MobileServiceTableQuery<T>(this, new List<Expression<Func<T, bool>>>());
        }

        public async Task<IEnumerable<T>> ReadAsync(IMobileServiceTableQuery<T> query)
        {
            return await query.ToListAsync();
        }

        // Pushes the queue, then fetches the rows matching the query into the local table.
        public async Task PullAsync(string queryId, IMobileServiceTableQuery<T> query)
        {
            await Context.Gate.WaitAsync();
            try
            {
                await Context.PushQueueAsync();
                var filter = ((MobileServiceTableQuery<T>)query).ODataFilter();
                var path = "/tables/" + name + (filter == null ? "" : "?$filter=" + Uri.EscapeDataString(filter));
                var rows = (JArray)await client.SendAsync(HttpMethod.Get, path);
                foreach (JObject row in rows)
                    Context.Store.Put(name, row);
            }
            finally
            {
                Context.Gate.Release();
            }
        }
    }

    public interface IMobileServiceSyncHandler
    {
        Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation);
        Task OnPushCompleteAsync(MobileServicePushCompletionResult result);
    }

    public class MobileServiceSyncHandler : IMobileServiceSyncHandler
    {
        public virtual Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation)
        {
            return operation.ExecuteAsync();
        }

        public virtual Task OnPushCompleteAsync(MobileServicePushCompletionResult result)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Empty in this stub, while the library's result carries the push status and the per-item
    /// errors.
    /// </summary>
    public class MobileServicePushCompletionResult
    {
    }

    public interface IMobileServiceTableOperation
    {
        // The queued item; a handler may change it (e.g. its version) before executing again.
        JObject Item { get; }
        Task<JObject> ExecuteAsync();
        void AbortPush();
    }

    internal class MobileServiceTableOperation : IMobileServiceTableOperation
    {
        readonly MobileServiceClient client;
        readonly PendingOperation pending;

        public MobileServiceTableOperation(MobileServiceClient client, PendingOperation pending)
        {
            this.client = client;
            this.pending = pending;
        }

        public JObject Item { get { return pending.Item; } }

        public async Task<JObject> ExecuteAsync()
        {
            var path = "/tables/" + pending.Table;
            var itemPath = path + "/" + Uri.EscapeDataString(pending.ItemId);
            var version = (string)Item[MobileServiceSystemColumns.Version];
            switch (pending.Kind)
            {
                case "insert":
                    return (JObject)await client.SendAsync(HttpMethod.Post, path, Item);
                case "update":
                    return (JObject)await client.SendAsync(HttpMethod.Patch, itemPath, Item, version);
                default:
                    await client.SendAsync(HttpMethod.Delete, itemPath, null, version);
                    return null;
            }
        }

        public void AbortPush()
        {
            throw new MobileServiceInvalidOperationException("Push aborted by the sync handler.", null);
        }
    }
}
