/*
 * Gives two shapes for a tip. TipsTestCsvComma mirrors the cloud table row, with every content
 * field as text plus the service's system columns. TipsItem holds the same content with region,
 * description and favourite as integers and a creation date.
 */
using Microsoft.WindowsAzure.MobileServices;
using System;


namespace JALTERO.Model
{
    public class TipsTestCsvComma
    {
        public string ID { get; set; }

        /// <summary>
        /// These lowercase names match the mobile service's system columns, so the server's raw
        /// values land here as strings.
        /// </summary>
        public string createdAt { get; set; }
        public string updatedAt { get; set; }
        public string version { get; set; }
        [Version]
        public string Version { get; set; }
        public string UserToken { get; set; }

        public int Number { get; set; }
        public string Header { get; set; }
        public string ShortText { get; set; }
        public string FullText { get; set; }
        public string ScienceLink { get; set; }

        public string TipsLink { get; set; }
        public string PainRegion { get; set; }
        public string RegionDescription { get; set; }
        public string Favourite { get; set; }
        /// <summary>
        /// Soft-delete flag from the service's deleted system column.
        /// </summary>
        public bool deleted { get; set; }

    }

    public class TipsItem
    {
        public string ID { get; set; }

        [Version]
        public string Version { get; set; }

        public int Number { get; set; }
        public string Header { get; set; }
        public string ShortText { get; set; }
        public string FullText { get; set; }
        public string ScienceLink { get; set; }
        /// <summary>
        /// Integers here, unlike the string fields of the cloud row, so copying between the two
        /// needs a parse.
        /// </summary>
        public int PainRegion { get; set; }
        public int RegionDescription { get; set; }

        public int Favourite { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
