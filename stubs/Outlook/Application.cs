// Stand-in for a running Outlook application (Outlook is a host program, not rebuilt here). It has
// only the object-model members that the calendar importer calls, and reads its folders and
// appointments from the JSON file that the OUTLOOK_DATA_FILE setting names.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Outlook
{
    public class Application
    {
        public NameSpace GetNamespace(string type)
        {
            var path = Environment.GetEnvironmentVariable("OUTLOOK_DATA_FILE") ?? "outlook.json";
            return JsonConvert.DeserializeObject<NameSpace>(File.ReadAllText(path));
        }
    }

    public class NameSpace
    {
        public List<MAPIFolder> Folders { get; set; } = new();
    }

    public class MAPIFolder
    {
        public string Name { get; set; }
        public string EntryID { get; set; }

        /// <summary>What the folder holds: 1 is appointments (a calendar).</summary>
        public int DefaultItemType { get; set; }

        public List<MAPIFolder> Folders { get; set; } = new();
        public List<AppointmentItem> Items { get; set; } = new();
    }

    public class AppointmentItem
    {
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public string Location { get; set; }

        /// <summary>The category names, separated by commas.</summary>
        public string Categories { get; set; }
    }
}
