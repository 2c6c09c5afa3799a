/*
 * Describes one device session record stored through the mobile service: the user token fields,
 * when the session began and how long it ran, usage seconds per mode for massage, TENS and heat,
 * the programs and levels chosen, and the device by type, tag and physical address.
 */
using System;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;

namespace JALTERO.Model
{
    public class DeviceUsageDbItem
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }
        /// <summary>
        /// [Version] marks the server's concurrency column, which the sync handler copies back when
        /// a push conflicts.
        /// </summary>
        [Version]
        public string AzureVersion { get; set; }

        public string UserToken { get; set; }

        public string UserTokenAuth { get; set; }

        public DateTime SessionStart {get; set;}  
        public double SessionDurationSec {get;set;}   
        public bool SeperateSession {get;set;}    
        public double MassageUsageSec { get; set; }    
        public double TensUsageSec  { get; set; } 
        public double HeatUsageSec  { get; set; }     
        public int TensProgramUsed { get; set; }
        public double AverageTensIntensity { get; set; }
        public int MassageProgramUsed { get; set; }
        public int HeatLevelUsed { get; set; }
        public int DeviceType {get;set;} 
        public string DeviceTag { get; set; }    
        public string DevicePhysicalAddress { get; set; } 
      

    }
}
