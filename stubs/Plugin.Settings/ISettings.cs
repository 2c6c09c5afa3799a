// Stand-in for Xam.Plugins.Settings (Plugin.Settings.Abstractions): the settings interface.
namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);

        bool AddOrUpdateValue<T>(string key, T value);
    }
}
