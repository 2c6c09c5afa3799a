// Stand-in for the Android support library (Android.Support.V4): runtime permissions; the answer comes from the device file (JALTERO_BLE_DEVICES, "permissionsGranted", default granted).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Newtonsoft.Json.Linq;

namespace Android.Support.V4.Content
{
    public class ContextCompat
    {
        // Permissions granted so far are remembered for the install (the Personal folder), as Android does.
        internal static ISharedPreferences Granted
        {
            get { return Android.App.Application.Context.GetSharedPreferences("android.permissions", FileCreationMode.Private); }
        }

        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return Granted.GetString(permission, null) != null ? Permission.Granted : Permission.Denied;
        }
    }
}

namespace Android.Support.V4.App
{
    public class ActivityCompat : Android.Support.V4.Content.ContextCompat
    {
        public interface IOnRequestPermissionsResultCallback
        {
            void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults);
        }

        // The user's answer arrives later, through the activity's OnRequestPermissionsResult.
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            // Android shows a dialog and answers on the main thread; here a thread-pool task gives
            // every requested permission the same answer, and a denial drops permissions granted
            // earlier.
            Task.Run(() =>
            {
                bool granted = UserGrants();
                ISharedPreferencesEditor editor = Granted.Edit();
                foreach (string permission in permissions)
                {
                    if (granted)
                        editor.PutString(permission, "granted");
                    else
                        editor.Remove(permission);
                }
                editor.Commit();
                Permission answer = granted ? Permission.Granted : Permission.Denied;
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => answer).ToArray());
            });
        }

        static bool UserGrants()
        {
            string path = Environment.GetEnvironmentVariable("JALTERO_BLE_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return true;
            return (bool?)JObject.Parse(File.ReadAllText(path))["permissionsGranted"] ?? true;
        }
    }
}
