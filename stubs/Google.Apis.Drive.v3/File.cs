// Drive File resource: replaces Google.Apis.Drive.v3.Data.File from the Google.Apis.Drive.v3
// package, with only the fields Melraren reads (name, modifiedTime).
using System;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        [JsonProperty("name")]
        public virtual string Name { get; set; }

        // RFC 3339 text as the API returns it.
        [JsonProperty("modifiedTime")]
        public virtual string ModifiedTimeRaw { get; set; }

        [JsonIgnore]
        public virtual DateTimeOffset? ModifiedTimeDateTimeOffset
        {
            get => Utilities.GetDateTimeOffsetFromString(ModifiedTimeRaw);
            set => ModifiedTimeRaw = Utilities.GetStringFromDateTimeOffset(value);
        }
    }
}
