/*
 * Holds one pain log entry synced through the mobile service: user tokens, a body region as code
 * and text, an intensity and the logged moment, plus two display strings.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace JALTERO.Model
{
    public class PainSyncItem
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }

        [Version]
        public string AzureVersion { get; set; }

        public string UserToken { get; set; }

        public string UserTokenAuth { get; set; }
        public int RegionCode { get; set; }
        public string RegionText { get; set; }

        public int Intensity { get; set; }
        public DateTime LoggedDate { get; set; }

        /// <summary>
        /// JsonIgnore keeps these computed strings out of serialization, so they are never sent to
        /// or read from the table.
        /// </summary>
        [JsonIgnore]
        public string DateDisplay
        {
            get
            {
                // ToLocalTime treats a LoggedDate of Unspecified kind as UTC; "d" is the current
                // culture's short date pattern and "t" below its short time pattern.
                return this.LoggedDate.ToLocalTime().ToString("d");
            }
        }
        [JsonIgnore]
        public string TimeDisplay
        {
            get
            {
                return this.LoggedDate.ToLocalTime().ToString("t");
            }
        }
    }
}
