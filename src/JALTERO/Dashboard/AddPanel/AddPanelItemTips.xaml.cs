/*
 * Xamarin.Forms view whose constructor builds the elements declared in its XAML before any handler
 * runs.
 */
using Xamarin.Forms;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPanelItemTips : ContentView
    {

        public AddPanelItemTips()
        {
            InitializeComponent();

        }

        public async void OnAddPanelItemTipsTapped(object sender, System.EventArgs args)
        {

        }

    }
}
