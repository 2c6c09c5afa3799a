/*
 * Runs the account screen: a help toolbar button, the signed-in user's name, and a login button
 * that is hidden once the user is known. The constructor reads the app-wide authentication
 * provider once to choose the initial state. The click handler asks the same provider for a user
 * name, starts a login when there is none, and reports failure, cancellation and other errors in
 * alerts.
 */
using System;
using Xamarin.Forms;
using JALTERO.UiControls;
using JALTERO.Resx;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.Identity.Client;

namespace JALTERO.ControlPages
{
	public partial class AccountPage : ContentPage
	{
		public AccountPage ()
		{
			// Builds the named controls that the lines below use, so it has to come before them.
			InitializeComponent ();


            ToolbarItem InfoItem = new ToolbarItem("?", null, () =>
            {
                // The help dialog is posted to the main thread so it opens on the UI thread
                // wherever the toolbar callback runs.
                Device.BeginInvokeOnMainThread(() => InfoDialog.DisplayInfoDialog(this, PageTypeEnum.Account));
            });
            this.ToolbarItems.Add(InfoItem);

            // Sets the initial state only: when already signed in, the name gets the localized
            // prefix and the login button is hidden; otherwise the controls keep their starting
            // state.
            if (App.AuthenticationProvider.IsAuthenticated)
            {
                NameLabel.Text = AppResources.AccountPageLoggedInAsLabel + " " + App.AuthenticationProvider.UserScreenName.ToString();
                AccountLoginButton.IsVisible = false;
            }

        }

        private async void OnLoginButtonClicked(object sender, System.EventArgs e)
        {
            // Every exception is caught because the handler is async void, so nothing could be
            // awaited or caught by a caller.
            try
            {
                // A null user name is taken to mean nobody is signed in, which leads to the login;
                // otherwise the known user is shown and the button hidden.
                if (App.AuthenticationProvider.GetUserName() == null)
                {
                    // On a true result only the label changes, without the localized prefix, and
                    // the button stays visible.
                    if (await App.AuthenticationProvider.LoginAsync(false))
                    {
                        this.NameLabel.Text = App.AuthenticationProvider.UserScreenName.ToString();
                    }
                    else
                    {
                        await DisplayAlert("Authentication", "Authentication", "Failed");
                    }
                }
                else
                {
                    this.NameLabel.Text = App.AuthenticationProvider.UserScreenName.ToString();
                    this.AccountLoginButton.IsVisible = false;
                }
            }
            catch (MsalException msalex)
            {
                // MSAL uses this error code when the user dismisses sign-in, so it gets its own
                // message instead of the raw exception text.
                if (msalex.ErrorCode == "authentication_canceled")
                {
                    await DisplayAlert("Authentication", "Authentication was cancelled by the user.", "OK");
                }
                else
                {
                    await DisplayAlert("An error has occurred", "Exception message: " + msalex.Message, "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Authentication", "Authentication failed. Exception: " + ex.Message, "OK");
            }
        }

    }
}
