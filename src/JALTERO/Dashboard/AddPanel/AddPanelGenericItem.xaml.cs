/*
 * Wraps a XAML panel item and exposes its named frame and grid through public members so that
 * outside code can reach them; SetText fills in the title and the body text span.
 */
using System;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;

using JALTERO.Business;
using JALTERO.Model;
using JALTERO.DataAccess;
using JALTERO.Resx;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPanelGenericItem : ContentView
    {

        /// <summary>
        /// Set in the constructor and again on every size allocation.
        /// </summary>
        public Grid GenericItemGridPublic;

        public PanelSyncItem panelItem { get; set; }
        public Frame viewFrame { get; set; }
        public string DevicePhysicalAddress { get; set; }
        public AddPanelGenericItem()
        {
            InitializeComponent();

            viewFrame = ViewFrame;
            GenericItemGridPublic = GenericItemGrid;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Puts this public field back to the XAML-named grid if outside code has replaced it.
            GenericItemGridPublic = GenericItemGrid;
        }

        /// <summary>
        /// Puts the title on the label and the body text on the span.
        /// </summary>
        public void SetText(string title, string text)
        {
            AddPanelGenericTitle.Text = title;
            AddPanelGenericTextSpan.Text = text;
        }

        public async void OnAddPanelGenericItemTapped (object sender, EventArgs args)
        {        
        }
    }
}
