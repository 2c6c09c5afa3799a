// Stand-in for Xam.Plugins.Settings (Plugin.Settings): settings kept in a small JSON file in the Personal folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "settings.json"); }
        }

        static Dictionary<string, JsonElement> Read()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
                : new Dictionary<string, JsonElement>();
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            // This stub reads back any T that System.Text.Json can deserialize. The plugin
            // supports only a fixed set of primitive types and throws for any other type.
            return Read().TryGetValue(key, out JsonElement value) ? value.Deserialize<T>() : defaultValue;
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (this)
            {
                Dictionary<string, JsonElement> values = Read();
                values[key] = JsonSerializer.SerializeToElement(value);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
            return true;
        }
    }
}
