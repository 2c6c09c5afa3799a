/*
 * Minimal syncable record: an id, the server-managed version column and the user token stored with
 * the row.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace JALTERO.Model
{
    public class SyncItem
    {
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }

        [Version]
        public string AzureVersion { get; set; }

        public string UserToken { get; set; }

    }
}
