 /*
  * Builds the dashboard screen: it reads panel records from App.PanelItemManager, creates one
  * DashboardItemGeneric view per record whose Id is not already shown, and inserts the new views
  * at the top of DashboardStackLayout. After each load, pain-logging panels are filled with pain
  * entries for their region, and device panels are wired to device-use or alert updates. On
  * appearing, the page either logs in and loads, or syncs every manager and then loads. The page
  * registers with the pain and panel managers, and its change callbacks rerun the matching load.
  * Tapping a panel pushes a control page chosen by the panel's type.
  */
 using System;
using System.Collections.Generic;
using JALTERO.Business;
using JALTERO.Model;
using Xamarin.Forms;
using System.Threading.Tasks;
using JALTERO.Dashboard.AddPanel;
using JALTERO.DataAccess;
using JALTERO.Bluetooth;
using JALTERO.ControlPages;
using JALTERO.UiControls;

namespace JALTERO.Dashboard
{
    public partial class DashboardPage : ContentPage, PanelDbQueryCaller, PainDbQueryCaller
    {
        
        /// <summary>
        /// Set only by the constructor and handed to each device control page opened by a tap;
        /// OnAppearing stops scans through App.Adapter, not this field.
        /// </summary>
        public IBluetoothAdapter Adapter;

        /// <summary>
        /// Every panel view created on this page, in creation order. Entries are only ever appended
        /// here, and LoadPanelData compares record Ids against it so the same record is not shown
        /// twice.
        /// </summary>
        private volatile List<DashboardItemGeneric> panels;
        /// <summary>
        /// True from the start of LoadPanelData until its records are processed; SyncAzureDataAsync
        /// does nothing at all while it is set.
        /// </summary>
        bool IsLoadingData;
        /// <summary>
        /// Set while a tapped panel's page is being pushed, so further taps are ignored until
        /// PushAsync finishes.
        /// </summary>
        private bool openingDevicePage;
        /// <summary>
        /// Holds the most recently opened add-panel page so the delayed task in OnAddPanelClicked
        /// can start its scan.
        /// </summary>
        private AddPanelPage addPanelPage;
        
		public DashboardPage(IBluetoothAdapter adapter)
		{
		    InitializeComponent();
            Adapter = adapter;
		    this.panels = new List<DashboardItemGeneric>();

            // Listen for dashboard panel and pain updates
		    App.PainItemManager.AddListener(this);
		    // This page implements both caller interfaces, so the Database...ChangedAsync methods
		    // at the end of the class are where panel and pain updates arrive.
		    App.PanelItemManager.AddListener(this);
            
		    // A "?" toolbar item whose command shows the dashboard info dialog; the dialog is
		    // opened through BeginInvokeOnMainThread.
		    ToolbarItems.Add(new ToolbarItem
		    {
		        Text = "?",
                Order = ToolbarItemOrder.Default,
                Priority = 0,
		        Command = new Command(() =>
		        {
		            Device.BeginInvokeOnMainThread(() => { InfoDialog.DisplayInfoDialog(this, PageTypeEnum.Dashboard); });
		        })
		    });
		}

        /// <summary>
        /// The order is fixed: the login update for all five managers runs first, then SyncAsync
        /// for each one in the same order, and LoadPanelData runs last so the panels are built from
        /// the data after syncing.
        /// </summary>
        private async Task SyncAzureDataAsync()
        {
            // If a load is already running, the method returns without syncing or loading; the
            // running load fills the panels instead.
            if (!IsLoadingData)
            {
                if (App.AuthenticationProvider.IsAuthenticated)
                {
                    await App.PanelItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.PainItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.DeviceItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.DeviceUseManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.AlertItemManager.UserLoggedInUpdateDbAndSyncAsync();
                    await App.PanelItemManager.SyncAsync();
                    await App.PainItemManager.SyncAsync();
                    await App.DeviceItemManager.SyncAsync();
                    await App.DeviceUseManager.SyncAsync();
                    await App.AlertItemManager.SyncAsync();
                    await LoadPanelData();
                }
                else
                {
                    await LoadPanelData();
                }
            }
        }

        

        /// <summary>
        /// View is about to come on screen or be navigated to.
        /// If the user is not logged in yet, log in and then load in all the panels ready
        /// to be shown to the user.
        /// Any Bluetooth scan that is still running is stopped.
        /// </summary>
		protected override async void OnAppearing()
        {
            base.OnAppearing();
            // An unauthenticated user is logged in and panels are loaded without the sync steps;
            // an authenticated user goes through the full sync.
            if (!App.AuthenticationProvider.IsAuthenticated)
            {
                await App.AuthenticationProvider.LoginAsync(true);
                await LoadPanelData();
            }
            else
            {
                await SyncAzureDataAsync();
            }
            // App.Adapter may be null, so it is checked before reading IsScanning.
            if (App.Adapter != null && App.Adapter.IsScanning)
            {
                App.Adapter.StopScanningForDevices();
            }
        }

        private void SaveDashboardPanelList()
        {
        }

        /// <summary>
        /// Asynchronous loading of the panel items, as we rely on querying the database
        /// server to load the panel data, invoke on the main thread is used to ensure the ui
        /// thread does not block while the data is loaded.
        ///
        /// Some details are available at:
        /// https://docs.microsoft.com/en-us/xamarin/xamarin-forms/creating-mobile-apps-xamarin-forms/dependency-service/asynchronous
        /// </summary>
        private async Task LoadPanelData()
        {
            // The loading label and spinner are shown before the fetch and are hidden only at the
            // end of the main-thread block below, after pain and device data are loaded.
            IsLoadingData = true;
            LoadingDataLabel.IsVisible = true;
            LoadingDataActivityIndicator.IsVisible = true;
            LoadingDataActivityIndicator.IsRunning = true;
            var myItems = await App.PanelItemManager.GetItemsAsync();
            var addPanels = new List<DashboardItemGeneric>();
            // On the first load every record becomes a panel; on later loads each record is
            // checked against all existing panels by Id.
            if (panels.Count == 0)
            {
                foreach (var panelItem in myItems)
                {
                    var newPanel = CreateDashboardItemGeneric(panelItem);
                    panels.Add(newPanel);
                    addPanels.Add(newPanel);
                }
            }
            else
            {
                foreach (var panelItem in myItems)
                {
                    var saveItem = true;
                    foreach (var panel in panels)
                    {
                        // A panel whose Id is null never matches, so a record is skipped only when
                        // some shown panel has an equal Id. Example: shown Ids {A, B} and fetched
                        // {A, C} create and insert only C.
                        if (panel.panelData.Id != null && panel.panelData.Id.Equals(panelItem.Id))
                        {
                            saveItem = false;
                            break;
                        }
                    }
                    if (saveItem)
                    {
                        var newPanel = CreateDashboardItemGeneric(panelItem);
                        panels.Add(newPanel);
                        addPanels.Add(newPanel);
                    }
                }
            }
            // Cleared before the main-thread block runs, so a new sync may start while the layout
            // is still being populated.
            IsLoadingData = false;
            // Each new panel is inserted at index 0 in turn, so the last one created ends on top:
            // new records [X, Y] appear as Y above X. Pain and device data are then reloaded for
            // all panels, not just the new ones.
            Device.BeginInvokeOnMainThread(async () =>
            {
                foreach (var panel in addPanels)
                {
                    DashboardStackLayout.Children.Insert(0, panel);
                }
                await LoadAllPainDataAndPopulatePanels();
                await LoadAllDeviceDataAndPopulatePanels();
                LoadingDataLabel.IsVisible = false;
                LoadingDataActivityIndicator.IsVisible = false;
                LoadingDataActivityIndicator.IsRunning = false;
            });
        }

        /// <summary>
        /// Add a double tap recognizer for deleting items on the tapped view
        /// </summary>
        /// <param name="v"></param>
        /// <param name="panelId"></param>
        public void AddDoubleTapDeleteRecognizer(View v, string panelId)
        {
            var doubleTapDeleteRecognizer = new TapGestureRecognizer();
            doubleTapDeleteRecognizer.Tapped += (s, e) =>
            {
            };
            doubleTapDeleteRecognizer.NumberOfTapsRequired = 2;
            v.GestureRecognizers.Add(doubleTapDeleteRecognizer);
        }

        /// <summary>
        /// Add a single tap recognizer for switching to open a device control page for
        /// the tapped panel
        /// </summary>
        /// <param name="v"></param>
        /// <param name="type"></param>
        private void AddTapGestureRecognizer(DashboardItemGeneric v, DashboardPanelType type)
        {
            var tapRecognizerSet = new TapGestureRecognizer();
            // The flag is set before any await and cleared only after the push completes, which
            // keeps one tap from opening several pages.
            tapRecognizerSet.Tapped += async (s, e) => {
                if (!openingDevicePage)
                {
                    openingDevicePage = true;
                    switch(type)
                    {
                        case DashboardPanelType.ActivateKnee:
                            var activateKneeDevicePage = new ActivateKneeDevicePage(Adapter);
                            activateKneeDevicePage.SetPanelData(v.panelData);
                            await Navigation.PushAsync(activateKneeDevicePage);
                            break;
                        // ChangeArm and ChangeNeck both open ChangeDevicePage; the type is not
                        // passed, only the panel data.
                        case DashboardPanelType.ChangeArm:
                            var changeArmDevicePage = new ChangeDevicePage(Adapter);
                            changeArmDevicePage.SetPanelData(v.panelData);
                            await Navigation.PushAsync(changeArmDevicePage);
                            break;
                        case DashboardPanelType.ChangeNeck:
                            var changeNeckDevicePage = new ChangeDevicePage(Adapter);
                            changeNeckDevicePage.SetPanelData(v.panelData);
                            await Navigation.PushAsync(changeNeckDevicePage);
                            break;
                        case DashboardPanelType.RelaxLegs:
                            var relaxLegsDevicePage = new RelaxLegsDevicePage(Adapter);
                            relaxLegsDevicePage.SetPanelData(v.panelData);
                            await Navigation.PushAsync(relaxLegsDevicePage);
                            break;
                        // PainPage receives the panel data through its constructor rather than
                        // through SetPanelData.
                        case DashboardPanelType.PainLogging:
                            await Navigation.PushAsync(new PainPage(v.panelData));
                            break;
                        // Community, and any type with no case here, pushes nothing and only
                        // resets the flag.
                        case DashboardPanelType.Community:
                            break;
                    }
                    openingDevicePage = false;
                }
            };
            v.frame.GestureRecognizers.Add(tapRecognizerSet);
        }

        /// <summary>
        /// Open the add panel page and start it scanning for devices
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnAddPanelClicked(object sender, EventArgs args)
        {
            AddPanelButton.IsEnabled = false;
            addPanelPage = new AddPanelPage();
            // PushAsync is not awaited, so the button is re-enabled right after the push starts.
            Navigation.PushAsync(addPanelPage, true);
            AddPanelButton.IsEnabled = true;
            // StartScanning is called from a started Task after a 250 ms delay, not from the UI
            // thread, and runs after the push has begun.
            new Task(async () =>
            {
                await Task.Delay(250);
                addPanelPage.StartScanning();
            }).Start();
        }

        /// <summary>
        /// Create a new dashboard panel item based on the ui componants passed, copy the data
        /// for the panel into the same dashboard panel item before returning.
        /// </summary>
        /// <param name="panelItem"></param>
        /// <returns></returns>
        private DashboardItemGeneric CreateDashboardItemGeneric(PanelSyncItem panelItem)
        {
            // The view's ID is copied from the record, and AddDataToPanel then fills the view from
            // the same record.
            var dashboardPanelItem = new DashboardItemGeneric(panelItem)
            {
                ID = panelItem.Id
            };
            dashboardPanelItem.AddDataToPanel(panelItem);

            // Add tap gesture recognizer to switch to control page on tap
            AddTapGestureRecognizer(dashboardPanelItem, (DashboardPanelType)panelItem.DashboardPanelCode);

            return dashboardPanelItem;
        }

        public void DatabasePanelQueryComplete(List<PanelSyncItem> list)
        {
        }

        /// <summary>
        /// Load device data for each panel as needed
        /// </summary>
        private async Task LoadAllDeviceDataAndPopulatePanels()
        {
            // The loop runs over a copy of panels so appends made during an await cannot break the
            // enumeration. RelaxLegs and ActivateKnee panels follow device use; the three Change
            // types follow alerts.
            foreach (var panel in new List<DashboardItemGeneric>(panels))
            {
                if (panel.panelType == DashboardPanelType.RelaxLegs
                    || panel.panelType == DashboardPanelType.ActivateKnee)
                {
                    // AddListener is called again for the same panel on every load; the manager's
                    // handling of repeat registration decides whether it is notified more than
                    // once.
                    App.DeviceUseManager.AddListener(panel);
                    await panel.DatabaseDeviceUseChangedAsync();
                }
                else if (panel.panelType == DashboardPanelType.ChangeArm
                         || panel.panelType == DashboardPanelType.ChangeNeck
                         || panel.panelType == DashboardPanelType.ChangeShoulder)
                {
                    App.AlertItemManager.AddListener(panel);
                    await panel.DatabaseAlertChangedAsync();
                }
            }
        }

        /// <summary>
        /// Load pain data for each panel as needed
        /// </summary>
        private async Task LoadAllPainDataAndPopulatePanels()
        {
            // Each pain-logging panel's PainRegionCode is cast to PainRegion, its entries for that
            // region are fetched, and the list is handed to the panel; other panel types are left
            // untouched.
            foreach (var panel in new List<DashboardItemGeneric>(panels))
            {
                if (panel.panelType == DashboardPanelType.PainLogging)
                {
                    var region = (PainRegion)panel.panelData.PainRegionCode;
                    var list = await App.PainItemManager.GetItemsForRegionAsync(region);
                    panel.DatabasePainQueryRegionComplete(list);
                }
            }
        }

        public void DatabasePanelQueryPanelTypeComplete(List<PanelSyncItem> list)
        {
        }
        public async Task DatabasePanelSaveItemCompleteAsync(string ID)
        {
        }
        public async Task DatabasePanelChangedAsync()
        {
            // Reruns the full load, which only appends panels for records whose Id is not already
            // shown.
            await LoadPanelData();
        }

        public void DatabasePainQueryComplete(List<PainSyncItem> list)
        {
        }

        public void DatabasePainQueryRegionComplete(List<PainSyncItem> list)
        {
        }

        public async Task DatabasePainSaveItemCompleteAsync()
        {
        }

        public async Task DatabasePainChangedAsync()
        {
            // Any pain change refetches and refills every pain-logging panel, whatever region
            // changed.
            await LoadAllPainDataAndPopulatePanels();
        }
    }
}
