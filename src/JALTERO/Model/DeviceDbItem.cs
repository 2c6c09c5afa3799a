using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace JALTERO.Model
{
    /// <summary>
    /// One row per physical device, keyed per user by the token fields.
    /// </summary>
    public class DeviceDbItem
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }

        /// <summary>
        /// Maps to the service's version column, which the sync handler relies on for conflict
        /// detection.
        /// </summary>
        [Version]
        public string AzureVersion { get; set; }

        public string UserToken { get; set; }

        public string UserTokenAuth { get; set; }

        public int   Type { get; set; }     // B1/B2
        public string Tag { get; set; }             //device dash variable - removable/resetable.  Reset if placed on 2nd body for example
        public string PhysicalAddress { get; set; } //bluejay physical address to identify each individual device

        /// <summary>
        /// Kept as text, so version comparisons must be done by the caller.
        /// </summary>
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }

    }
}
