/*
 * A generic wrapper whose Groups list is read from the JSON property named "value".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanraTec.Models.Azure
{
    public class GroupsModel<TModel>
    {
        [JsonProperty("value")]
        public List<TModel> Groups { get; set; }
    }
}
