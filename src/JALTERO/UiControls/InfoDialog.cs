/*
 * Shows a page's help text as an alert. The caller passes the page and a page kind,
 * DisplayInfoDialog picks the localized message for that kind, and the alert uses the page's own
 * title as its heading and a localized text for its button. The add-panel message has a separate
 * Android text.
 */
using JALTERO.Resx;
using Xamarin.Forms;

namespace JALTERO.UiControls
{
    /// <summary>
    /// Each value selects one info message; RelaxLegsControl has no case of its own and gets its
    /// text through the default branch.
    /// </summary>
    public enum PageTypeEnum
    {
        Account,
        ActivateKneeControl,
        AddFirstPain,
        AddPanel,
        ChangeControl,
        Dashboard,
        Pain,
        RelaxLegsControl
    }

    public static class InfoDialog
    {
        /// <summary>
        /// Show the info text of the page type on the page
        /// </summary>
        public static void DisplayInfoDialog(Page page, PageTypeEnum pageType)
        {
            string message;
            switch (pageType)
            {
                case PageTypeEnum.Account:
                    message = AppResources.InfoDialogMessageAccount;
                    break;
                case PageTypeEnum.ActivateKneeControl:
                    message = AppResources.InfoDialogMessageActivateKneeControl;
                    break;
                case PageTypeEnum.AddFirstPain:
                    message = AppResources.InfoDialogMessageFirstPain;
                    break;
                case PageTypeEnum.AddPanel:
                    // Device.OS picks the Android text on Android; every other platform gets the
                    // general add-panel text.
                    message = Device.OS == TargetPlatform.Android ? AppResources.InfoDialogMessageAddPanelAndroid : AppResources.InfoDialogMessageAddPanel;
                    break;
                case PageTypeEnum.ChangeControl:
                    message = AppResources.InfoDialogMessageChangeControl;
                    break;
                case PageTypeEnum.Dashboard:
                    message = AppResources.InfoDialogMessageDashboard;
                    break;
                case PageTypeEnum.Pain:
                    message = AppResources.InfoDialogMessagePain;
                    break;
                // Any value without its own case, including an undefined value cast to the enum,
                // shows the relax-legs message.
                default:
                    message = AppResources.InfoDialogMessageRelaxLegsControl;
                    break;
            }
            // DisplayAlert's task is not awaited, so this method returns before the user closes
            // the alert.
            page.DisplayAlert(page.Title, message, AppResources.InfoDialogCancelButton);
        }
    }
}
