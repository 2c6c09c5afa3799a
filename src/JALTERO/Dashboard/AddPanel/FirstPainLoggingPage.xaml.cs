using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;

using JALTERO.Business;
using JALTERO.Model;
using JALTERO.DataAccess;
using JALTERO.Resx;
using JALTERO.UiControls;

using Microsoft.WindowsAzure.MobileServices;

namespace JALTERO.Dashboard.AddPanel
{
	public partial class FirstPainLoggingPage : ContentPage, PanelDbQueryCaller, PainDbQueryCaller
	{
		/// <summary>
		/// Stays empty until the background query below finishes, so a save made before then finds
		/// no panel for the region and takes the new-panel path.
		/// </summary>
		List<PanelSyncItem> existingPanels = new List<PanelSyncItem>();
		Color[] painColors = AppConstants.PAIN_BACKGROUND_COLORS;

		public FirstPainLoggingPage ()
		{
			InitializeComponent ();

			var infoItem = new ToolbarItem("?", null, async () => {
				Device.BeginInvokeOnMainThread(() => {
					InfoDialog.DisplayInfoDialog(this, PageTypeEnum.AddFirstPain);                
				});
			}, ToolbarItemOrder.Primary);
			ToolbarItems.Add(infoItem);

			//Fill in pain region picker with the pain region in the code behind instead of the Xaml to support language change on the fly
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Head.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Neck.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.NeckAndShoulder.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.UpperArm.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.ForeArm.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Elbow.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Wrist.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Hand.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.UpperBack.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.LowerBack.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Chest.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Abdomen.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Hip.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Thigh.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Knee.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Calf.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Ankle.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Foot.ToFriendlyString());
			SelectPainRegionPicker.Items.Add(Business.PainRegion.Other.ToFriendlyString());

			//Recalculate the color of the pain intensity when the slider moves
			PainIntensitySlider.ValueChanged += OnSliderValueChanged;

			//Get all previously saved pain panels, to check if there is any with same region
			App.PanelItemManager.GetItemsAsync(DashboardPanelType.PainLogging)
				.ContinueWith(t => {
					// Runs on a continuation thread when the query ends. A null result is replaced
					// by an empty list when Save is pressed.
					existingPanels = t.Result;
				});

		}

		/// <summary>
		/// Either adds a pain entry under the existing panel for the chosen region, or creates that
		/// panel and its first pain entry.
		/// </summary>
		public async void OnSaveButtonClicked (object sender, EventArgs args)
		{
			//Do some simple check of input
			if(SelectPainRegionPicker.SelectedIndex < 0)
			{
				await DisplayAlert(
					AppResources.FirstPainLoggingPageAlertMissingPainRegionTitle, 
					AppResources.FirstPainLoggingPageAlertMissingPainRegionMessage, 
					AppResources.FirstPainLoggingPageAlertMissingPainRegionCancel);

				return;
			}

			//Add the pain region and intensity item, with the same date-time as the addition of the pain panel

			bool noPanelWithSameRegion = true;
			if(existingPanels == null)
			{
				existingPanels = new List<PanelSyncItem>();
			}
			if(existingPanels.Count > 0)
			{
				//Check if there already exsts a pain region panel with the same pain region
				foreach(PanelSyncItem existingPanel in existingPanels)
				{
					// Picker index and PainRegionCode hold the same code, so comparing them
					// matches the region.
					if(existingPanel.PainRegionCode == SelectPainRegionPicker.SelectedIndex)
					{
						//A panel with this pain region already exists
						noPanelWithSameRegion = false;

						//Store the pain item
						string userToken = "USER_NOT_AUTHENTICADED";
						// With no signed-in client user, the fallback token is kept.
						if(App.PainItemManager.client != null && App.PainItemManager.client.CurrentUser != null)
						{
							userToken = App.PainItemManager.client.CurrentUser.UserId;
						}
						PainSyncItem existingPainItem = new PainSyncItem
						{
							RegionCode = SelectPainRegionPicker.SelectedIndex,
							Intensity = (int)PainIntensitySlider.Value,
							LoggedDate = DateTime.Now,
							UserToken = userToken,
						};
						await App.PainItemManager.SaveItemAsync(existingPainItem);

						//Return back to item paent page
						Navigation.PopAsync(true);
						// Two pops leave this page and the page beneath it.
						Navigation.PopAsync(true);
						// Only the first panel with a matching region gets the entry. The flag is
						// already false, so no new panel is made.
						break;
					}
				}
			}

			// Reached with the flag still true only when no loaded panel has this region,
			// including when the list is empty.
			if(noPanelWithSameRegion)
			{
				//Add the panel and the region/intensity
				string userToken = App.USER_NOT_AUTHENTICATED;
				if(App.PanelItemManager.client != null && App.PanelItemManager.client.CurrentUser != null)
				{
					userToken = App.PanelItemManager.client.CurrentUser.UserId;
				}

				//First item is the panel
				var PanelItem = new PanelSyncItem
				{
					DashboardPanelCode = (int)DashboardPanelType.PainLogging,
					UserTokenAuth = App.PanelItemManager.userActiveDirectoryB2CUniqueId,
					UserToken = userToken,
					PainRegionCode = SelectPainRegionPicker.SelectedIndex,
				};
				// The panel is saved first, then the pain entry. Both carry the same user token
				// and region code.
				await App.PanelItemManager.SaveItemAsync(PanelItem);

				//Second item is the pain region and intensity
				var PainItem = new PainSyncItem
				{
					RegionCode = SelectPainRegionPicker.SelectedIndex,
					Intensity = (int)PainIntensitySlider.Value,
					LoggedDate = DateTime.Now,
					UserToken = userToken,
				};
				await App.PainItemManager.SaveItemAsync(PainItem);

				//Return back to item paent page
				Navigation.PopAsync(true);
				Navigation.PopAsync(true);

				userToken = null;
			}
		}

		public void OnCancelButtonClicked (object sender, EventArgs args)
		{
			//Return back to item paent page
			Navigation.PopAsync(true);
		}

		void OnSliderValueChanged(object sender, ValueChangedEventArgs e) {
			// Snaps the slider to a whole number, and that number indexes painColors. The slider's
			// maximum must not pass painColors.Length - 1. Example: 3.6 rounds to 4 and selects
			// painColors[4]. Setting Value raises ValueChanged again, but an already whole value
			// rounds to itself, so it settles.
			double rounded = Math.Round ((e.NewValue / 1));
			PainIntensitySlider.Value = rounded * 1;
			FirstPainStackLayout.BackgroundColor = painColors[(int)rounded];
		}

		void OnWrongPainIntesityItemTapped(object sender, EventArgs args)
		{
			// Not awaited. The handler returns while the alert is still showing.
			DisplayAlert(
				AppResources.FirstPainLoggingPageAlertUseSliderTitle, 
				AppResources.FirstPainLoggingPageAlertUseSliderMessage, 
				AppResources.FirstPainLoggingPageAlertUseSliderCancel);
		}

		/// <summary>
		/// This page does not react to database callbacks, so these members are left empty.
		/// </summary>
		public void DatabasePanelQueryPanelTypeComplete(List<PanelSyncItem> list){}
		public async Task DatabasePanelSaveItemCompleteAsync(string ID){}
		public async Task DatabasePanelChangedAsync(){}

		public void DatabasePainQueryComplete(List<PainSyncItem> list){}
		public void DatabasePainQueryRegionComplete(List<PainSyncItem> list){}
		public async Task DatabasePainSaveItemCompleteAsync(){}
		public async Task DatabasePainChangedAsync(){}
		public void DatabasePanelQueryComplete(List<PanelSyncItem> list){}
	}
}
