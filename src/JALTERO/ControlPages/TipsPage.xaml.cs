/*
 * Shows downloaded tips as a stack of TipsItemUi rows that the user can filter by pain region and
 * sort. The constructor fills both pickers and starts the cloud load. Its callback stores the
 * result in both list fields and builds the first rows. Filtering always starts from the full
 * download and then re-runs sorting. Sorting reads the filtered list unless the filter is on
 * "All".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALTERO.Business;
using JALTERO.Model;
using JALTERO.ServiceAccess;
using JALTERO.UiControls;
using Xamarin.Forms;

namespace JALTERO.ControlPages
{
	///TipsPage is a gui element which shows all available gui elements for tips, has api access and filtering mechanisms
	public partial class TipsPage : ContentPage, ICloudServiceCaller
	{
		/// <summary>
		/// Holds the tips currently shown after the last filter or sort. Right after loading it is
		/// the same list object as downloadedTipsList.
		/// </summary>
		private List<TipsTestCsvComma> displayedTipsList = new List<TipsTestCsvComma>();
		private List<TipsTestCsvComma> downloadedTipsList = new List<TipsTestCsvComma>();

		///Constructor of Tipspage
		public TipsPage()
		{
			InitializeComponent();
			// "All" takes index 0, so each region sits at its enumeration value plus one, and
			// OnFilterPickerIndexChanged depends on this offset.
			FilterPicker.Items.Add("All");
			foreach (PainRegion region in Enum.GetValues(typeof(PainRegion)))
			{
				FilterPicker.Items.Add(region.ToFriendlyString());
			}
			foreach (string sorting in new[] { "Number ascending", "Number descending", "Region ascending", "Region descending", "Favourites" })
			{
				SortPicker.Items.Add(sorting);
			}
			CloudServiceAccess cloudServiceAccess = new CloudServiceAccess();
			cloudServiceAccess.LoadCloudTipsList(App.CommonServiceClient, this);
		}

		///Callback function from iCloudservicecaller interface, called when cloud service access is done
		public void OnCloudServiceTipsLoaded(List<TipsTestCsvComma> tipsItems)
		{
			downloadedTipsList = tipsItems;
			displayedTipsList = tipsItems;
			// Posting to the main thread lets this callback run on another thread. The indicators
			// are hidden even when no tips arrive, and an empty result leaves the existing rows in
			// place.
			Device.BeginInvokeOnMainThread(() =>
			{
				SyncingTipsIndicator.IsRunning = false;
				SyncingTipsIndicator.IsVisible = false;
				ActivtyIndicatorStatus.IsVisible = false;
			});

			if (tipsItems.Count > 0)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					TipsListStackLayout.Children.Clear();
					List<TipsItemUi> tipsUiItemList = GenerateTipsUiListFromTipsList(tipsItems);
					foreach (TipsItemUi t in tipsUiItemList)
					{
						TipsListStackLayout.Children.Add(t);
					}
				});
			}
		}

		///interpreting the list of tipstestcsvcomma and creating a list of tipsitemui
		private List<TipsItemUi> GenerateTipsUiListFromTipsList(List<TipsTestCsvComma> tipsList)
		{
			List<TipsItemUi> newUiItemList = new List<TipsItemUi>();

			foreach (TipsTestCsvComma item in tipsList)
			{
				TipsItemUi newUiItem = new TipsItemUi();
				newUiItem.Header.Text = "# " + item.Number + " " + item.Header;
				newUiItem.ShortText.Text = "... " + item.ShortText;
				newUiItem.FullText.Text = item.FullText;
				// Only the exact texts "true" and "True" mark a favourite; any other text, such as
				// "TRUE", does not.
				if (item.Favourite.Equals("true"))
				{
					newUiItem.SetIsFavourite(true);
				}
				else if (item.Favourite.Equals("True"))
				{
					newUiItem.SetIsFavourite(true);
				}
				else
				{
					newUiItem.SetIsFavourite(false);
				}
				newUiItemList.Add(newUiItem);
			}
			return newUiItemList;
		}

		///callback when picker index has changed
		public void OnFilterPickerIndexChanged(object sender, System.EventArgs args)
		{
			List<TipsTestCsvComma> tipsToFilterList;

			tipsToFilterList = downloadedTipsList;

			// For example, index 1 gives Head (0). Index 0 gives -1, which is never used because
			// the check below accepts every tip first.
			PainRegion painRegion = (PainRegion)(((Picker)sender).SelectedIndex - 1);

			TipsListStackLayout.Children.Clear();
			List<TipsTestCsvComma> filteredTips = new List<TipsTestCsvComma>();
			foreach (TipsTestCsvComma item in tipsToFilterList)
			{
				// Compares the tip's PainRegion text with the enumeration name, such as
				// "NeckAndShoulder", not with the friendly text.
				if (((Picker)sender).SelectedIndex == 0 || item.PainRegion.Equals(painRegion.ToString()))
				{
					filteredTips.Add(item);
				}
			}
			displayedTipsList = filteredTips;
			List<TipsItemUi> tipsUiItemList = GenerateTipsUiListFromTipsList(filteredTips);
			foreach (TipsItemUi t in tipsUiItemList)
			{
				TipsListStackLayout.Children.Add(t);
			}
			// Sorting clears and rebuilds the rows once more, this time from the filtered
			// displayedTipsList.
			if (SortPicker.SelectedIndex >= 0)
			{
				OnSortingPickerIndexChanged(SortPicker, args);
			}
		}

		///callback when sorter has changed value 
		public void OnSortingPickerIndexChanged(object sender, System.EventArgs args)
		{
			List<TipsTestCsvComma> tipsToFilterList;

			// When no filter has been chosen (index -1), this also reads displayedTipsList.
			if (FilterPicker.SelectedIndex != 0)
			{
				tipsToFilterList = displayedTipsList;
			}
			else
			{
				tipsToFilterList = downloadedTipsList;
			}

			int selectedIndex = ((Picker)sender).SelectedIndex;

			TipsListStackLayout.Children.Clear();
			List<TipsTestCsvComma> filteredTips = new List<TipsTestCsvComma>();
			switch (selectedIndex)
			{
				case 0:
					foreach (TipsTestCsvComma item in tipsToFilterList.OrderBy(t => t.Number))
					{
						filteredTips.Add(item);
					}
					break;
				// Descending orders insert each item of the ascending order at the front, which
				// reverses it: Number 1, 2, 3 ends as 3, 2, 1.
				case 1:
					foreach (TipsTestCsvComma item in tipsToFilterList.OrderBy(t => t.Number))
					{
						filteredTips.Insert(0, item);
					}
					break;
				// Tips sort by their stored region text, not by enumeration order.
				case 2:
					foreach (TipsTestCsvComma item in tipsToFilterList.OrderBy(t => t.PainRegion))
					{
						filteredTips.Add(item);
					}
					break;
				case 3:
					foreach (TipsTestCsvComma item in tipsToFilterList.OrderBy(t => t.PainRegion))
					{
						filteredTips.Insert(0, item);
					}
					break;
				case 4:
					// Favourites (true) come before the rest. OrderByDescending is stable, so each
					// group keeps its earlier order.
					foreach (TipsTestCsvComma item in tipsToFilterList.OrderByDescending(t => t.Favourite == "true" || t.Favourite == "True"))
					{
						filteredTips.Add(item);
					}
					break;
				default:
					break;
			}
			displayedTipsList = filteredTips;
			List<TipsItemUi> tipsUiItemList = GenerateTipsUiListFromTipsList(filteredTips);
			foreach (TipsItemUi t in tipsUiItemList)
			{
				TipsListStackLayout.Children.Add(t);
			}
		}
	}
}
