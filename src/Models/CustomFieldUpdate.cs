using Newtonsoft.Json;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// Body of a custom field update; the field id is in the URL.
    /// </summary>
    public class CustomFieldUpdate
    {
        [JsonProperty("fieldValue")]
        public string FieldValue { get; set; }
    }
}
