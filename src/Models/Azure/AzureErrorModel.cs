/*
 * Maps the top-level "odata.error" JSON property, whose name is no legal C# identifier.
 */
using Newtonsoft.Json;

namespace LanraTec.Models.Azure
{
    public class AzureErrorModel
    {
        [JsonProperty("odata.error")]
        public AzureODataErrorModel OdataError { get; set; }
    }
}
