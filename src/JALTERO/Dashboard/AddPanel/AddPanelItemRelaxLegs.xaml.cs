/*
 * Xamarin.Forms content view for an add-panel item; its constructor builds the controls declared
 * in the paired XAML markup.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPanelItemRelaxLegs : ContentView
    {
        public AddPanelItemRelaxLegs()
        {
            InitializeComponent();
        }

        async void OnAddPanelItemRelaxLegsTapped(object sender, EventArgs args)
        {
          
        }
    }
}
