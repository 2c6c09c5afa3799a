/*
 * Defines a syncable dashboard panel record and three panel variants. The base record carries the
 * user, a panel code, a device and a pain region. Each derived class adds one integer history or
 * list number, and two of them declare again properties the base already has.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace JALTERO.Model
{
    public class PanelSyncItem
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }


        [Version]
        public string AzureVersion { get; set; }

        public string UserToken { get; set; }

        public string UserTokenAuth { get; set; }
        public int DashboardPanelCode { get; set; }

        //device
        public int DeviceTypeCode { get; set; }     //B1/B2
        public string DeviceTag { get; set; }    //removable/resetable
        public string DevicePhysicalAddress { get; set; } //bluejay physical address

        // pain region
        public int PainRegionCode { get; set; }
        public string PainRegionTag { get; set; }

    }

    class PanelItemTips : PanelSyncItem
    {
        public int TipsListDb { get; set; }
    }
    class PanelItemPain: PanelSyncItem
    {
        /// <summary>
        /// These redeclarations hide the base properties of the same names, so code holding a
        /// PanelSyncItem reference reads and writes the base values, not these.
        /// </summary>
        public int PainRegionCode { get; set; }
        public string PainRegionTag { get; set; }
        public int PainHistoryDb { get; set; }
    }
    class PanelItemDevice : PanelSyncItem
    {
        /// <summary>
        /// Hides the base device properties in the same way as the pain variant above.
        /// </summary>
        public int DeviceTypeCode { get; set; }
        public string DeviceTag { get; set; }    //removable/resetable
        public string DevicePhysicalAddress { get; set; } //bluejay physical address
        public int DataHistoryDb { get; set; }
    }
}
