// Stand-in for the product's web service: its in-memory store, seeded from store.json and changed
// by the PUT and POST calls, and the JSON form the product's clients use.
using System.Collections.Concurrent;
using LanraTec.Models.Core;
using LanraTec.Models.Patients;
using LanraTec.Models.Reports;
using LanraTec.Models.Templates;
using LanraTec.Models.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace StandIn
{
    public class Practice : PracticeModel
    {
        public DateTime? LastExtract { get; set; }

        public string Status { get; set; }
    }

    public class Alert
    {
        public int AlertId { get; set; }

        public int DrugNumber { get; set; }

        public List<int> PatientIds { get; set; } = new List<int>();

        public string Title { get; set; }
    }

    public class Prompt
    {
        public List<int> PatientIds { get; set; } = new List<int>();

        public int PromptId { get; set; }

        public string Title { get; set; }
    }

    public class Post
    {
        public JToken Body { get; set; }

        public string Path { get; set; }

        public int PracticeId { get; set; }
    }

    public class Store
    {
        private readonly ConcurrentDictionary<string, PatientOptOutDetailsModel> _consents = new ConcurrentDictionary<string, PatientOptOutDetailsModel>();
        private readonly ConcurrentDictionary<string, bool> _optOuts = new ConcurrentDictionary<string, bool>();

        public List<Alert> Alerts { get; set; }

        public List<ApplicationModel> Applications { get; set; }

        public List<JObject> Directory { get; set; }

        public string Connection { get; set; }

        public ConcurrentQueue<Post> Posts { get; } = new ConcurrentQueue<Post>();

        public List<Practice> Practices { get; set; }

        public ConcurrentQueue<JToken> Telemetry { get; } = new ConcurrentQueue<JToken>();

        public List<Prompt> Prompts { get; set; }

        public List<ReportModel> Reports { get; set; }

        public List<TemplateModel> Templates { get; set; }

        public static Store Load(string file) => JsonConvert.DeserializeObject<Store>(File.ReadAllText(file), Api.Settings);

        public PatientOptOutDetailsModel Consent(int practiceId, string encryptedId) =>
            _consents.GetOrAdd($"{practiceId}/{encryptedId}", _ => new PatientOptOutDetailsModel { EncryptedId = encryptedId });

        public bool IsOptedOut(string kind, int practiceId, int staffId, int id) => _optOuts.TryGetValue($"{kind}/{practiceId}/{staffId}/{id}", out var optedOut) && optedOut;

        public void SetOptOut(string kind, int practiceId, int staffId, int id, bool optOut) => _optOuts[$"{kind}/{practiceId}/{staffId}/{id}"] = optOut;

        public void Keep(int practiceId, string path, JToken body) => Posts.Enqueue(new Post { Body = body, Path = path, PracticeId = practiceId });
    }

    public static class Api
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy(), true), new VersionConverter() }
        };

        public static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value, Settings), "application/json");

        public static async Task<T> Body<T>(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body);
            return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(), Settings);
        }
    }
}
