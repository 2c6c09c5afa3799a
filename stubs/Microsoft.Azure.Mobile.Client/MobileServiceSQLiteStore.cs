// Stand-in for Microsoft.Azure.Mobile.Client.SQLiteStore: the local tables and the push queue in one SQLite file (rows as JSON text).
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.SQLiteStore
{
    public class MobileServiceSQLiteStore : System.IDisposable
    {
        readonly string connectionString;
        readonly List<string> tables = new List<string>();

        public MobileServiceSQLiteStore(string fileName)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = fileName, Pooling = false }.ToString();
        }

        public void DefineTable<T>()
        {
            // This stub records only the type's name and keeps each row whole as JSON text. It
            // also does not check whether the store is already initialized. The real store builds
            // a column for each property of T and throws if a table is defined after
            // initialization.
            tables.Add(typeof(T).Name);
        }

        // Each call opens and closes its own connection, so none is left open to close here.
        public void Dispose()
        {
        }

        internal void Initialize()
        {
            Run(c =>
            {
                // Only the push-queue table is created here; the real store also creates tables
                // for sync errors and configuration.
                Exec(c, "CREATE TABLE IF NOT EXISTS __operations (seq INTEGER PRIMARY KEY AUTOINCREMENT, tableName TEXT, itemId TEXT, kind TEXT, item TEXT)");
                foreach (var table in tables)
                    Exec(c, "CREATE TABLE IF NOT EXISTS [" + table + "] (id TEXT PRIMARY KEY, json TEXT)");
                return 0;
            });
        }

        // A local insert/update/delete and its place in the push queue (insert+update stays an insert, insert+delete is nothing).
        internal void Write(string table, JObject item, string kind)
        {
            var id = (string)item["id"];
            Run(c =>
            {
                Exec(c, "BEGIN");
                if (kind == "delete")
                    Exec(c, "DELETE FROM [" + table + "] WHERE id = $a", id);
                else
                {
                    if (kind == "update" && Get(c, table, id) == null)
                        kind = "insert";
                    Upsert(c, table, item);
                }
                var pending = Query(c, "SELECT kind FROM __operations WHERE tableName = $a AND itemId = $b", table, id);
                var text = item.ToString(Formatting.None);
                if (pending.Count == 0)
                    Exec(c, "INSERT INTO __operations (tableName, itemId, kind, item) VALUES ($a, $b, $c, $d)", table, id, kind, text);
                else if (pending[0] == "insert" && kind == "delete")
                    Exec(c, "DELETE FROM __operations WHERE tableName = $a AND itemId = $b", table, id);
                else
                    Exec(c, "UPDATE __operations SET kind = $c, item = $d WHERE tableName = $a AND itemId = $b",
                        table, id, pending[0] == "insert" ? "insert" : kind, text);
                Exec(c, "COMMIT");
                return 0;
            });
        }

        // A row from the server, kept as it came (with its version).
        internal void Put(string table, JObject item)
        {
            Run(c => { Upsert(c, table, item); return 0; });
        }

        internal JObject Get(string table, string id)
        {
            return Run(c => Get(c, table, id));
        }

        internal List<JObject> All(string table)
        {
            return Run(c => Query(c, "SELECT json FROM [" + table + "] ORDER BY rowid").ConvertAll(t => (JObject)MobileServiceJson.Parse(t)));
        }

        internal List<PendingOperation> PendingOperations()
        {
            return Run(c =>
            {
                var result = new List<PendingOperation>();
                var command = c.CreateCommand();
                command.CommandText = "SELECT seq, tableName, itemId, kind, item FROM __operations ORDER BY seq";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new PendingOperation
                        {
                            Seq = reader.GetInt64(0), Table = reader.GetString(1), ItemId = reader.GetString(2),
                            Kind = reader.GetString(3), Item = (JObject)MobileServiceJson.Parse(reader.GetString(4))
                        });
                return result;
            });
        }

        internal void RemoveOperation(long seq)
        {
            Run(c => { Exec(c, "DELETE FROM __operations WHERE seq = $a", seq); return 0; });
        }

        static JObject Get(SqliteConnection c, string table, string id)
        {
            var rows = Query(c, "SELECT json FROM [" + table + "] WHERE id = $a", id);
            return rows.Count == 0 ? null : (JObject)MobileServiceJson.Parse(rows[0]);
        }

        static void Upsert(SqliteConnection c, string table, JObject item)
        {
            Exec(c, "INSERT INTO [" + table + "] (id, json) VALUES ($a, $b) ON CONFLICT(id) DO UPDATE SET json = excluded.json",
                (string)item["id"], item.ToString(Formatting.None));
        }

        TResult Run<TResult>(System.Func<SqliteConnection, TResult> work)
        {
            lock (tables)
            {
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    return work(connection);
                }
            }
        }

        static SqliteCommand Command(SqliteConnection c, string sql, object[] args)
        {
            var command = c.CreateCommand();
            command.CommandText = sql;
            string[] names = { "$a", "$b", "$c", "$d" };
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue(names[i], args[i]);
            return command;
        }

        static void Exec(SqliteConnection c, string sql, params object[] args)
        {
            Command(c, sql, args).ExecuteNonQuery();
        }

        static List<string> Query(SqliteConnection c, string sql, params object[] args)
        {
            var result = new List<string>();
            using (var reader = Command(c, sql, args).ExecuteReader())
                while (reader.Read())
                    result.Add(reader.GetString(0));
            return result;
        }
    }

    internal class PendingOperation
    {
        public long Seq;
        public string Table;
        public string ItemId;
        public string Kind;
        public JObject Item;
    }
}
