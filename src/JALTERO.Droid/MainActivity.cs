/*
 * Hosts the Xamarin.Forms app on Android and prepares its data layer before the app loads.
 * OnCreate sets up Forms, the scanning adapter and the Azure Mobile library, then awaits
 * initDatabases, which opens one local SQLite sync store, creates a manager per synced table,
 * publishes them through App's static setters and migrates rows out of older per-type database
 * files. Only after that is App constructed, so it can rely on those managers being set. Signed-in
 * user details live in private shared preferences, and activity results are forwarded to the
 * identity library so interactive sign-in can finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using JALTERO.Bluetooth;
using JALTERO.Droid.Bluetooth;
using JALTERO.Model;
using JALTERO.ServiceAccess;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Microsoft.Identity.Client;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;

namespace JALTERO.Droid
{
    [Activity(Label = "JALTERO", Icon = "@drawable/icon", MainLauncher = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity, ActivityCompat.IOnRequestPermissionsResultCallback
    {
        MobileServiceUser user;

        /// <summary>
        /// Local SQLite store shared by every synced table below; opened in initDatabases.
        /// </summary>
        MobileServiceSQLiteStore commonStore;
        IMobileServiceSyncHandler syncHandler;
        /// <summary>
        /// Offline sync tables, each wrapped by the matching manager below and published on App.
        /// </summary>
        IMobileServiceSyncTable<PainSyncItem> painTable;
        IMobileServiceSyncTable<PanelSyncItem> panelTable;
        IMobileServiceSyncTable<MuscleActivityAlert> alertTable;
        IMobileServiceSyncTable<DeviceDbItem> deviceTable;
        IMobileServiceSyncTable<DeviceUsageDbItem> deviceUseTable;

        PainItemManager painItemManager;
        PanelItemManager panelItemManager;
        AlertItemManager alertItemManager;
        DeviceItemManager deviceItemManager;
        DeviceUseManager deviceUseManager;

        AlertDialog loggingInDialog;

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Scanning resumes only when at least two results arrive and the first two are both
            // granted; a shorter result array leaves scanning as it is.
            if (requestCode == AppConstants.PERMISSION_REQUEST_CODE_LOCATION)
            {
                if (grantResults.Length > 1)
                {
                    if (grantResults[0] == Permission.Granted && grantResults[1] == Permission.Granted)
                    {
                        // Continue scanning for bluetooth
                        Task task = new Task(async () =>
                        {
                            // Runs on a thread-pool task, waiting 100 ms before asking the adapter
                            // to resume scanning.
                            await Task.Delay(100);
                            App.Adapter.ContinueToScan();
                        });
                        task.Start();
                    }
                    else
                    {
                        // A denial of either permission stops the scan and tells the user why
                        // devices cannot be found.
                        App.Adapter.StopScanningForDevices();
                        CreateAndShowDialog("Permission needed to detect nearby Jaltero devices.", "Permission needed");
                    }
                }
            }
        }

        public MobileServiceUser GetStoredUser()
        {
            // If they have already logged in, then use get from preferences
            MobileServiceUser _user = null;
            // Both reads fall back to App.USER_NOT_AUTHENTICATED when nothing is stored; a missing
            // user id yields null, while the token is copied as read, sentinel included.
            string userId = GetUserId();
            string authToken = GetServiceAuthToken();

            if (!userId.Equals(App.USER_NOT_AUTHENTICATED))
            {
                _user = new MobileServiceUser(userId);
                _user.MobileServiceAuthenticationToken = authToken;
            }

            return _user;
        }

        private void StoreUserInfo(MobileServiceUser _user)
        {
            // Writes to the same private preferences file, named App.AppName, that GetUserId and
            // GetServiceAuthToken read; Commit writes synchronously.
            ISharedPreferencesEditor dataSharerEdit = Android.App.Application.Context.GetSharedPreferences(App.AppName, Android.Content.FileCreationMode.Private).Edit();
            dataSharerEdit.PutString("UserId", _user.UserId);
            dataSharerEdit.PutString("MobileServiceAuthenticationToken", _user.MobileServiceAuthenticationToken);
            dataSharerEdit.Commit();
        }

        private void DeleteUserInfo()
        {
            ISharedPreferencesEditor dataSharerEdit = Android.App.Application.Context.GetSharedPreferences(App.AppName, Android.Content.FileCreationMode.Private).Edit();
            dataSharerEdit.Remove("MobileServiceAuthenticationToken");
            // Removing UserId is what makes a later GetStoredUser return null.
            dataSharerEdit.Remove("UserId");
            dataSharerEdit.Remove("Provider");
            dataSharerEdit.Commit();
        }

        public string GetUserId()
        {
            return Android.App.Application.Context.GetSharedPreferences(App.AppName, Android.Content.FileCreationMode.Private).GetString("UserId", App.USER_NOT_AUTHENTICATED);
        }

        public string GetServiceAuthToken()
        {
            return Android.App.Application.Context.GetSharedPreferences(App.AppName, Android.Content.FileCreationMode.Private).GetString("MobileServiceAuthenticationToken", App.USER_NOT_AUTHENTICATED);
        }

        protected override async void OnCreate(Bundle bundle)
        {
            // Set before base.OnCreate so the AppCompat base can use this toolbar layout.
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(bundle);
            Xamarin.Forms.Forms.Init(this, bundle);
            // Registered on App before App is constructed, so App.Adapter is available to the
            // permission callback above.
            App.SetAdapter(new Adapter());

            // Initializes the Azure Mobile client library for Android before any
            // MobileServiceClient is created in initDatabases.
            CurrentPlatform.Init();

            //Don't sleep while app is open 
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            
            // OnCreate is async void, so Android regains control at this await; the app's content
            // is loaded only after all database setup and migration finish, because
            // LoadApplication depends on the managers published there.
            await initDatabases();

            LoadApplication(new App());

            // The identity provider gets this activity as its platform parameter; Forms.Context
            // refers to it after Forms.Init above.
            App.AuthenticationProvider.Initialize(new PlatformParameters((Xamarin.Forms.Forms.Context as Xamarin.Forms.Platform.Android.FormsAppCompatActivity)));
        }

        protected override void OnDestroy()
        {
            // Undoes the keep-screen-on flag set in OnCreate.
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            base.OnDestroy();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Passes every activity result to the identity library so an interactive sign-in
            // started from this activity can complete.
            AuthenticationAgentContinuationHelper.SetAuthenticationAgentContinuationEventArgs(requestCode, resultCode, data);

        }

        private async Task initDatabases()
        {
            MobileServiceClient commonClient = new MobileServiceClient(AppConstants.AZURE_MOBILE_APPS_URL);
            // All five synced tables share one file, newpath.db, in the app's personal folder; an
            // empty file is created first if missing.
            string commonPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "newpath.db");
                
            if (!File.Exists(commonPath))
            {
                File.Create(commonPath).Dispose();
            }

            // Every table type must be defined on the store before SyncContext.InitializeAsync,
            // which sets up the local tables.
            commonStore = new MobileServiceSQLiteStore(commonPath);
            commonStore.DefineTable<PainSyncItem>();
            commonStore.DefineTable<PanelSyncItem>();
            commonStore.DefineTable<DeviceDbItem>();
            commonStore.DefineTable<MuscleActivityAlert>();
            commonStore.DefineTable<DeviceUsageDbItem>();
            commonStore.DefineTable<TipsTestCsvComma>();

            // SyncHandler receives push results for this client's sync context.
            syncHandler = new SyncHandler();
            await commonClient.SyncContext.InitializeAsync(commonStore, syncHandler);

            // Sync tables are fetched only after the context is initialized.
            painTable = commonClient.GetSyncTable<PainSyncItem>();
            panelTable = commonClient.GetSyncTable<PanelSyncItem>();
            deviceTable = commonClient.GetSyncTable<DeviceDbItem>();
            alertTable = commonClient.GetSyncTable<MuscleActivityAlert>();
            deviceUseTable = commonClient.GetSyncTable<DeviceUsageDbItem>();

            painItemManager = new PainItemManager(commonClient, painTable);
            panelItemManager = new PanelItemManager(commonClient, panelTable);
            deviceItemManager = new DeviceItemManager(commonClient, deviceTable);
            alertItemManager = new AlertItemManager(commonClient, alertTable);
            deviceUseManager = new DeviceUseManager(commonClient, deviceUseTable);

            // Publishing client and managers on App must happen before the migration below, which
            // saves through these managers, and before LoadApplication.
            App.SetCommonServiceClient(commonClient);
            App.SetPainItemManager(painItemManager);
            App.SetPanelItemManager(panelItemManager);
            App.SetDeviceItemManager(deviceItemManager);
            App.SetAlertItemManager(alertItemManager);
            App.SetDeviceUseManager(deviceUseManager);

            //Transfer old data to NEW tables
            await TransferDataToNewTable("panels.db", ModelType.Panel);
            // Each older file is migrated in turn and awaited, so the types are copied one after
            // another; an absent file is skipped.
            await TransferDataToNewTable("test1.db", ModelType.Pain);
            await TransferDataToNewTable("devices.db", ModelType.Device);
            await TransferDataToNewTable("alerts.db", ModelType.Alert);
            await TransferDataToNewTable("deviceUse.db", ModelType.DeviceUse);
        }

        private async Task TransferDataToNewTable(string filename, ModelType dataType)
        {
            //Delete old lock-in databases, IF there are old lock-in databases
            string oldTablePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), filename);
            // Runs only while the older file exists; deleting it at the end makes the migration
            // happen once. If reading or saving throws, the delete is never reached and the file
            // is kept.
            if (File.Exists(oldTablePath))
            {
                //Populate tempClient and store
                MobileServiceClient tempClient = new MobileServiceClient(AppConstants.AZURE_MOBILE_APPS_URL);
                // The old file gets its own client and store, with only the table for dataType
                // defined and the default sync handler, so it stays separate from the shared
                // store.
                MobileServiceSQLiteStore tempStore = new MobileServiceSQLiteStore(oldTablePath);
                switch (dataType)
                {
                    case ModelType.Panel:
                        tempStore.DefineTable<PanelSyncItem>();
                        break;
                    case ModelType.Pain:
                        tempStore.DefineTable<PainSyncItem>();
                        break;
                    case ModelType.Device:
                        tempStore.DefineTable<DeviceDbItem>();
                        break;
                    case ModelType.Alert:
                        tempStore.DefineTable<MuscleActivityAlert>();
                        break;
                    case ModelType.DeviceUse:
                        tempStore.DefineTable<DeviceUsageDbItem>();
                        break;
                }
                await tempClient.SyncContext.InitializeAsync(tempStore);

                //Call allItems then replace new tables
                switch (dataType)
                {
                    case ModelType.Panel:
                        IMobileServiceSyncTable<PanelSyncItem> tempTablePanel = tempClient.GetSyncTable<PanelSyncItem>();
                        if (tempTablePanel != null)
                        {
                            // ContinueWith with an async lambda yields a Task of Task; Unwrap
                            // makes this await wait for the whole save loop, so the store is not
                            // disposed and the file not deleted while saves are still running.
                            await tempTablePanel.ToListAsync().ContinueWith(async (result) =>
                            {
                                // result.Result rethrows if ToListAsync failed. Each row is saved
                                // into the shared store through the type's manager, one at a time.
                                foreach (PanelSyncItem panelItem in result.Result)
                                {
                                    await panelItemManager.SaveItemAsync(panelItem, true);
                                }
                            }).Unwrap();
                        }
                        break;
                    case ModelType.Pain:
                        // Pain, device, alert and device-use cases repeat the panel pattern with
                        // their own manager.
                        IMobileServiceSyncTable<PainSyncItem> tempTablePain = tempClient.GetSyncTable<PainSyncItem>();
                        if (tempTablePain != null)
                        {
                            await tempTablePain.ToListAsync().ContinueWith(async (result) =>
                            {
                                foreach (PainSyncItem painItem in result.Result)
                                {
                                    await painItemManager.SaveItemAsync(painItem, true);
                                }
                            }).Unwrap();
                        }
                        break;
                    case ModelType.Device:
                        IMobileServiceSyncTable<DeviceDbItem> tempTableDevice = tempClient.GetSyncTable<DeviceDbItem>();
                        if (tempTableDevice != null)
                        {
                            await tempTableDevice.ToListAsync().ContinueWith(async (result) =>
                            {
                                foreach (DeviceDbItem item in result.Result)
                                {
                                    await deviceItemManager.SaveItemAsync(item, true);
                                }
                            }).Unwrap();
                        }
                        break;
                    case ModelType.Alert:
                        IMobileServiceSyncTable<MuscleActivityAlert> tempTableAlert = tempClient.GetSyncTable<MuscleActivityAlert>();
                        if (tempTableAlert != null)
                        {
                            await tempTableAlert.ToListAsync().ContinueWith(async (result) =>
                            {
                                foreach (MuscleActivityAlert item in result.Result)
                                {
                                    await alertItemManager.SaveItemAsync(item, true);
                                }
                            }).Unwrap();
                        }
                        break;
                    case ModelType.DeviceUse:
                        IMobileServiceSyncTable<DeviceUsageDbItem> tempTableDeviceUse = tempClient.GetSyncTable<DeviceUsageDbItem>();
                        if (tempTableDeviceUse != null)
                        {
                            await tempTableDeviceUse.ToListAsync().ContinueWith(async (result) =>
                            {
                                foreach (DeviceUsageDbItem item in result.Result)
                                {
                                    await deviceUseManager.SaveItemAsync(item, true);
                                }
                            }).Unwrap();
                        }
                        break;
                }
                // The old store is released before its file is deleted.
                tempStore.Dispose();
                File.Delete(oldTablePath);
            } 
        }

        private void CreateAndShowDialog(string message, string title)
        {
            // Builds a dialog with only a title and message, no buttons, tied to this activity.
            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            builder.SetMessage(message);
            builder.SetTitle(title);

            builder.Create().Show();
        }
    }
}
