// Stand-in for Mono.Android's Android.Content: Context with shared preferences (a JSON file per name in the Personal folder), Intent.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Android.Content
{
    public class Context
    {
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Android hands back one cached object per name, while each call here makes a new one
            // that rereads the JSON file on every GetString; the mode argument is ignored.
            return new SharedPreferences(Path.Combine(folder, name + ".prefs.json"));
        }
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public class Intent
    {
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
    }

    class SharedPreferences : ISharedPreferences
    {
        static readonly object writing = new object();
        readonly string path;

        public SharedPreferences(string path)
        {
            this.path = path;
        }

        public Dictionary<string, string> Read()
        {
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        public void Write(Dictionary<string, string> values)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(values));
        }

        public string GetString(string key, string defValue)
        {
            return Read().TryGetValue(key, out string value) ? value : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences preferences;
            readonly List<Action<Dictionary<string, string>>> changes = new List<Action<Dictionary<string, string>>>();

            public Editor(SharedPreferences preferences)
            {
                this.preferences = preferences;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                changes.Add(values => values[key] = value);
                return this;
            }

            public ISharedPreferencesEditor Remove(string key)
            {
                changes.Add(values => values.Remove(key));
                return this;
            }

            public bool Commit()
            {
                lock (writing)
                {
                    Dictionary<string, string> values = preferences.Read();
                    changes.ForEach(change => change(values));
                    preferences.Write(values);
                }
                changes.Clear();
                // This always gives true, and a failed file write throws instead of giving false
                // as Android's commit does.
                return true;
            }
        }
    }
}
