// Slides data classes: replace Presentation, Page, PageElement, Group, Video and VideoProperties
// from the Google.Apis.Slides.v1 package, with only the fields Melraren reads to find videos.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Slides.v1.Data
{
    public class Presentation
    {
        [JsonProperty("slides")]
        public virtual IList<Page> Slides { get; set; }
    }

    public class Page
    {
        [JsonProperty("pageElements")]
        public virtual IList<PageElement> PageElements { get; set; }
    }

    public class PageElement
    {
        [JsonProperty("video")]
        public virtual Video Video { get; set; }

        [JsonProperty("elementGroup")]
        public virtual Group ElementGroup { get; set; }
    }

    public class Group
    {
        [JsonProperty("children")]
        public virtual IList<PageElement> Children { get; set; }
    }

    public class Video
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        // "DRIVE" or "YOUTUBE".
        [JsonProperty("source")]
        public virtual string Source { get; set; }

        [JsonProperty("videoProperties")]
        public virtual VideoProperties VideoProperties { get; set; }
    }

    public class VideoProperties
    {
        [JsonProperty("mute")]
        public virtual bool? Mute { get; set; }
    }
}
