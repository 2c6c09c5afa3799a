/*
 * Holds, as text for Guid.Parse, the UUIDs of the services and characteristics the app uses.
 */
namespace JALTERO.Bluetooth
{
    public static class BluetoothDefinedUUID
    {
        // JALTERO services and characteristics: 4A41xxxx-4C54-4552-4F42-4C4500000000
        // Standard (Bluetooth SIG) ones: 0000xxxx-0000-1000-8000-00805F9B34FB
        public static class Service
        {
            /// <summary>
            /// Each service takes a first group ending in 00, and its characteristics count up from
            /// 01 in the same block, as CHANGE 4A411000 has CHANGE_STREAM to CHANGE_COMMAND at
            /// 4A411001 to 4A411004.
            /// </summary>
            public const string CHANGE = "4A411000-4C54-4552-4F42-4C4500000000";
            public const string CHANGE_HISTORY = "4A411100-4C54-4552-4F42-4C4500000000";
            public const string ACTIVATE_KNEE = "4A412000-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS = "4A413000-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_SPEC = "4A413100-4C54-4552-4F42-4C4500000000";
            /// <summary>
            /// The standard Battery Service; its characteristic is BATTERY_LEVEL.
            /// </summary>
            public const string BATTERY = "0000180F-0000-1000-8000-00805F9B34FB";
        }

        public static class Characteristic
        {
            /// <summary>
            /// Once parsed to Guid, these equal the lowercase UUIDs that Android reports, since
            /// Guid comparison ignores text case.
            /// </summary>
            public const string CHANGE_STREAM = "4A411001-4C54-4552-4F42-4C4500000000";
            public const string CHANGE_ACTIVITY_UPDATE = "4A411002-4C54-4552-4F42-4C4500000000";
            public const string CHANGE_SETTINGS = "4A411003-4C54-4552-4F42-4C4500000000";
            public const string CHANGE_COMMAND = "4A411004-4C54-4552-4F42-4C4500000000";
            /// <summary>
            /// The history characteristics sit in the 4A4111 block of CHANGE_HISTORY, not in the
            /// block of CHANGE.
            /// </summary>
            public const string CHANGE_HISTORY_META = "4A411101-4C54-4552-4F42-4C4500000000";
            public const string CHANGE_HISTORY_ATT0 = "4A411102-4C54-4552-4F42-4C4500000000";
            public const string CHANGE_HISTORY_ATT1 = "4A411103-4C54-4552-4F42-4C4500000000";
            public const string ACTIVATE_KNEE_HEAT = "4A412001-4C54-4552-4F42-4C4500000000";
            public const string ACTIVATE_KNEE_TENS_INTENSITY = "4A412002-4C54-4552-4F42-4C4500000000";
            public const string ACTIVATE_KNEE_TENS_PROGRAM = "4A412003-4C54-4552-4F42-4C4500000000";
            /// <summary>
            /// RELAX_LEGS_CONTROL_1 to 6 belong to RELAX_LEGS; RELAX_LEGS_CONTROL_SPEC belongs to
            /// RELAX_LEGS_SPEC.
            /// </summary>
            public const string RELAX_LEGS_CONTROL_1 = "4A413001-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_CONTROL_2 = "4A413002-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_CONTROL_3 = "4A413003-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_CONTROL_4 = "4A413004-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_CONTROL_5 = "4A413005-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_CONTROL_6 = "4A413006-4C54-4552-4F42-4C4500000000";
            public const string RELAX_LEGS_CONTROL_SPEC = "4A413101-4C54-4552-4F42-4C4500000000";
            /// <summary>
            /// The standard Battery Level characteristic, a single byte percentage.
            /// </summary>
            public const string BATTERY_LEVEL = "00002A19-0000-1000-8000-00805F9B34FB";
        }
    }
}
