/*
 * Defines a Xamarin.Forms content view whose layout comes entirely from its paired XAML file.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPanelItemActivateKnee : ContentView
    {
        public AddPanelItemActivateKnee()
        {
            // Loads the XAML layout; without this call the view shows nothing.
            InitializeComponent();
        }

        async void OnAddPanelItemActivateKneeTapped(object sender, EventArgs args)
        {
        }
    }
}
