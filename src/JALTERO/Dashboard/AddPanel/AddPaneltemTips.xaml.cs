using Xamarin.Forms;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPaneltemTips : ContentView
    {

        public AddPaneltemTips()
        {
            InitializeComponent();

        }

        public async void OnAddPanelItemTipsTapped(object sender, System.EventArgs args)
        {

        }

    }
}
