/*
 * Holds one syncable alert record: user tokens, the alert time, two integer limits, and the device
 * it concerns by type, tag and physical address.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace JALTERO.Model
{
    public class MuscleActivityAlert
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }

        /// <summary>
        /// Server-managed version used for optimistic concurrency on push.
        /// </summary>
        [Version]
        public string AzureVersion { get; set; }

        public string UserToken {get; set;}
        public string UserTokenAuth {get; set;} 
        public DateTime AlertTime { get; set; }
        public int RestTime { get; set; }
        public int AlertLimitSec {get; set;}
        public int DeviceType { get; set; }     
        public string DeviceTag { get; set; }    
        public string DevicePhysicalAddress { get; set; } 

    }
}
