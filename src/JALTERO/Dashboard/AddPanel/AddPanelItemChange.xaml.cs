/*
 * A Xamarin.Forms content view whose layout is declared in its paired XAML file.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPanelItemChange : ContentView
    {
        public AddPanelItemChange()
        {
            // Builds the controls declared in the XAML before the view is displayed.
            InitializeComponent();
        }
       
        public async void OnAddPanelItemChangeTapped(object sender, EventArgs args)
        {
		}
    }
}
