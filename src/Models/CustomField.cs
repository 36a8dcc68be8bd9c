using Newtonsoft.Json;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// A device custom field; the value holds a JSON document as a string.
    /// </summary>
    public class CustomField
    {
        [JsonProperty("fieldId")]
        public string FieldId { get; set; }
        [JsonProperty("fieldValue")]
        public string FieldValue { get; set; }
    }
}
