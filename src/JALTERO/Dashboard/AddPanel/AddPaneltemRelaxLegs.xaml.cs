using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPaneltemRelaxLegs : ContentView
    {
        public AddPaneltemRelaxLegs()
        {
            InitializeComponent();
        }

        async void OnAddPanelItemRelaxLegsTapped(object sender, EventArgs args)
        {
          
        }
    }
}
