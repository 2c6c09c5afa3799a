using System;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace JALTERO.Helpers
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Keys name the persisted entries; renaming one makes previously saved values unreadable.
        /// </summary>
        private const string UserDisplayNameKey = "user_display_name_key";

        private const string B2CAuthenticationTokenKey = "b2c_authentication_token_key";

        private const string MobileServiceAuthenticationTokenKey = "mobile_service_authentication_token_key";

        private const string PainLogAlertTimeOfDayKey = "pain_log_alert_time_key";
        private const string PainLogAlertActivatedKey = "pain_log_activated_key";

        /// <summary>
        /// Resolves the platform settings store on each access rather than caching it.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }
        private static readonly string UserNameDefault = string.Empty;
        
        private static readonly string B2CAuthenticationTokenDefault = String.Empty;
        
        private static readonly string MobileServiceAuthenticationTokenDefault = String.Empty;
      
        /// <summary>
        /// Alert time defaults to 16:00; the date part is fixed.
        /// </summary>
        private static readonly DateTime PainLogAlertTimeOfDayDefault = new DateTime(2000, 1, 1, 16, 0, 0);
        
        private static readonly bool PainLogAlertActivatedDefault = true;
        
        /// <summary>
        /// Display name of the current user
        /// </summary>
        public static string UserDisplayName
        {
            // Returns an empty string when no name has been saved, never null from the default.
            get
            {
                return AppSettings.GetValueOrDefault<string>(UserDisplayNameKey, UserNameDefault);
            }
            set
            {
                // Passing null stores null, which later reads return instead of the default.
                AppSettings.AddOrUpdateValue<string>(UserDisplayNameKey, value);
            }
        }
	}
}
