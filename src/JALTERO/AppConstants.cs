using System;
using System.Linq;
using Xamarin.Forms;

namespace JALTERO
{
    public static class AppConstants
    {
        // Azure Mobile Apps backend
        public static string AZURE_MOBILE_APPS_URL
        {
            // When JALTERO_BACKEND_URL is unset, the loopback address on port 5000 is used.
            get { return Environment.GetEnvironmentVariable("JALTERO_BACKEND_URL") ?? "http://127.0.0.1:5000"; }
        }

        // Azure AD B2C sign-in
        public const string ApplicationID = "jaltero-app";
        /// <summary>
        /// The application id is the only scope, used by every token request.
        /// </summary>
        public static readonly string[] Scopes = { ApplicationID };
        public const string Authority = "https://login.microsoftonline.com/tfp/jaltero.onmicrosoft.com/";
        public const string AzureB2CSignUpSignInPolicy = "B2C_1_SignUpSignIn";
        public const string AzureB2CResetPolicy = "B2C_1_PasswordReset";

        public const int PERMISSION_REQUEST_CODE_LOCATION = 1;

        // Change device
        public const int DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC = 30;
        /// <summary>
        /// Both alert limits go to the device in milliseconds as four little-endian bytes: 20 s
        /// becomes 20000, sent as 20 4E 00 00.
        /// </summary>
        public const int DEVICE_CHANGE_ARM_ALERT_TIME_LIMIT_SEC = 20;
        public const double BASE_NOISE = 10;
        public const bool SUBTRACT_BASE_NOISE = true;
        public const int CHANGE_MAX_VALUE_LIVE_BAR = 200;
        // history time stamps below this are seconds since the sensor started, not unix time
        public const long TIME_LIMIT_UNIX_TIME = 1000000000;
        // shortest muscle activity that raises an alert (the shortest alert time the settings offer)
        public const int MUSCLE_ACTIVITY_ALERT_TIME_SEC = 2;

        // Activate Knee and Relax Legs
        public const bool ENABLE_DEVICE_USE_DB_STORAGE = true;
        public const int RELAX_LEGS_HEAT_LEVEL_OFF = 0;
        public const int RELAX_LEGS_HEAT_LEVEL_LOW = 1;

        // first byte of the Relax Legs settings packet: which of the following bytes
        // (massage, heat, TENS intensity, TENS program) was changed
        public enum DeviceResponsePacketType
        {
            /// <summary>
            /// These values are the byte sent on the wire, so renumbering them changes the
            /// protocol.
            /// </summary>
            RELAX_LEGS_CONTROLLER_HOME = 0,
            RELAX_LEGS_CONTROLLER_MASSAGE_SETTING = 1,
            RELAX_LEGS_CONTROLLER_HEAT_SETTING = 2,
            RELAX_LEGS_CONTROLLER_TENS_INTENSITY_SETTING = 3,
            RELAX_LEGS_CONTROLLER_TENS_PROGRAM_SETTING = 4
        }

        // pain slider steps 0..10, green to red
        public static readonly Color[] PAIN_BACKGROUND_COLORS = Enumerable.Range(0, 11)
            .Select(i => Color.FromRgb(Math.Min(255, 51 * i), Math.Min(255, 51 * (10 - i)), 0)).ToArray();

        public static readonly Color BarChartBarColor = Color.FromRgb(0, 150, 200);
    }
}
