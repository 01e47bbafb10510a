// Stand-in for the product's web service on https://localhost:5001/: the routes ApiClient and
// InternalApiClient call, answered from an in-memory store seeded from store.json and from the
// stand-in practice database (stubs/practice.sql). Also opens the CONNECT tunnel on localhost:5080.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using LanraTec.Common.Encryption;
using LanraTec.Data.AutoMapper;
using LanraTec.Data.PracticeSoftware;
using LanraTec.Models.Alerts;
using LanraTec.Models.Dashboards;
using LanraTec.Models.Data;
using LanraTec.Models.Extraction;
using LanraTec.Models.Patients;
using LanraTec.Models.Prompts;
using LanraTec.Models.Reports;
using LanraTec.Models.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIn;

var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "store.json"));
var certs = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "certs");
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key"));
certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
AutoMapperConfig.Register();
var encrypt = new EncryptHelper();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(5001, listen => listen.UseHttps(certificate)));
var app = builder.Build();
Tunnel.Start(5080, 5001);
StandIn.Directory.Map(app, store.Directory);

// The product's routes need the token of a known practice; the other hosts' routes and the
// stand-in's own routes have their own checks.
app.Use(async (context, next) =>
{
    var request = context.Request;
    if (request.Host.Host == "localhost" && !request.Path.StartsWithSegments("/standin") && !request.Path.StartsWithSegments("/v2"))
    {
        var practice = store.Practices.FirstOrDefault(p => p.Token == request.Headers["X-Auth-Token"].ToString());
        if (practice == null)
        {
            context.Response.StatusCode = 401;
            return;
        }
        context.Items["practice"] = practice;
    }
    await next();
});

Practice PracticeOf(HttpContext context) => (Practice)context.Items["practice"];
IPracticeSoftwareContext Database(HttpContext context) => PracticeSoftwareContext.Create(PracticeOf(context).Software.Name, store.Connection);

IResult FromDatabase(HttpContext context, Func<IPracticeSoftwareContext, object> read)
{
    using var database = Database(context);
    return Api.Json(read(database));
}
int PatientId(string encryptedId) => encrypt.DecryptInteger(encryptedId);

// Like the product's service, it fills the drug details of prescriptions for Medical Director.
List<MedicationModel> WithDrugs(HttpContext context, IPracticeSoftwareContext database, List<MedicationModel> prescriptions)
{
    if (prescriptions.Count > 0 && PracticeOf(context).Software.Name.ToLowerInvariant() == "medical director")
        database.GetDrugs(prescriptions);
    return prescriptions;
}

app.MapGet("/standin/posts", () => Api.Json(store.Posts.ToArray()));

// The update servers: the version list from the store, and at each listed Url an installer, which
// no one but the maker can sign, so it is an unsigned file.
app.MapGet("/installers/applications.json", () => Api.Json(store.Applications)).RequireHost("updates.example", "updates-dev.example");
app.MapGet("/installers/{file}", (HttpContext context, string file) =>
    store.Applications.Any(a => a.Url == "installers/" + file)
        ? Results.Bytes(System.Text.Encoding.UTF8.GetBytes($"Unsigned installer {file} from {context.Request.Host}"), "application/octet-stream")
        : Results.NotFound()).RequireHost("updates.example", "updates-dev.example");
app.MapGet("/standin/telemetry", () => Api.Json(store.Telemetry.ToArray()));

// Telemetry ingestion, as Application Insights' v2/track: JSON lines, gzip or plain.
app.MapPost("/v2/track", async (HttpContext context) =>
{
    var body = context.Request.Headers.ContentEncoding == "gzip" ? new GZipStream(context.Request.Body, CompressionMode.Decompress) : context.Request.Body;
    using var reader = new StreamReader(body);
    var items = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JToken.Parse).ToList();
    items.ForEach(store.Telemetry.Enqueue);
    // Every parsed line is reported as received and accepted with an empty errors list, unlike
    // Application Insights, which checks each item and lists the ones it rejects in errors.
    return Results.Json(new { itemsReceived = items.Count, itemsAccepted = items.Count, errors = Array.Empty<object>() });
});

foreach (var path in new[] { "actions/alert", "actions/alert/url", "actions/contact", "actions/prompt", "actions/prompt/comment", "actions/prompt/url", "actions/report", "audit/desktop", "audit/template", "feedback", "emails" })
    app.MapPost("/" + path, async (HttpContext context) => store.Keep(PracticeOf(context).Id, path, await Api.Body<JToken>(context)));

app.MapPut("/patients/status", async (HttpContext context) => store.Keep(PracticeOf(context).Id, "patients/status", await Api.Body<JToken>(context)));

app.MapPost("/alerts", async (HttpContext context) =>
{
    var request = await Api.Body<AlertsRequestModel>(context);
    var patientId = PatientId(request.EncryptedId);
    var practiceId = PracticeOf(context).Id;
    return Api.Json(new AlertsModel
    {
        Alerts = store.Alerts.Where(alert => alert.DrugNumber == request.DrugNumber && (alert.PatientIds.Count == 0 || alert.PatientIds.Contains(patientId)))
                             .Where(alert => !store.IsOptedOut("alert", practiceId, request.StaffId, alert.AlertId))
                             .Select(alert => new AlertOptOutDetailModel { AlertId = alert.AlertId, Title = alert.Title }).ToList()
    });
});

app.MapGet("/alerts/optouts/{practitionerId:int}", (HttpContext context, int practitionerId) =>
    Api.Json(store.Alerts.Where(alert => store.IsOptedOut("alert", PracticeOf(context).Id, practitionerId, alert.AlertId))
                         .Select(alert => new AlertOptOutDetailModel { AlertId = alert.AlertId, Title = alert.Title }).ToList()));

app.MapPut("/alerts/optouts", async (HttpContext context) =>
{
    var optOut = await Api.Body<AlertOptOutModel>(context);
    store.SetOptOut("alert", PracticeOf(context).Id, optOut.StaffId, optOut.AlertId, optOut.OptOut);
});

app.MapPost("/prompts", async (HttpContext context) =>
{
    var request = await Api.Body<PromptsRequestModel>(context);
    var patientId = PatientId(request.EncryptedId);
    var practiceId = PracticeOf(context).Id;
    return Api.Json(new PromptsModel
    {
        Prompts = store.Prompts.Where(prompt => prompt.PatientIds.Count == 0 || prompt.PatientIds.Contains(patientId))
                               .Where(prompt => !store.IsOptedOut("prompt", practiceId, request.StaffId, prompt.PromptId))
                               .Select(prompt => new PromptOptOutDetailModel { PromptId = prompt.PromptId, Title = prompt.Title }).ToList()
    });
});

app.MapGet("/prompts/optouts/{practitionerId:int}", (HttpContext context, int practitionerId) =>
    Api.Json(store.Prompts.Where(prompt => store.IsOptedOut("prompt", PracticeOf(context).Id, practitionerId, prompt.PromptId))
                          .Select(prompt => new PromptOptOutDetailModel { PromptId = prompt.PromptId, Title = prompt.Title }).ToList()));

app.MapPut("/prompts/optouts", async (HttpContext context) =>
{
    var optOut = await Api.Body<PromptOptOutModel>(context);
    store.SetOptOut("prompt", PracticeOf(context).Id, optOut.StaffId, optOut.PromptId, optOut.OptOut);
});

app.MapPost("/patients/optouts", async (HttpContext context) =>
{
    var request = await Api.Body<PatientEncryptedIdsModel>(context);
    return Api.Json(request.EncryptedIds.Select(id => store.Consent(PracticeOf(context).Id, id)).ToList());
});

foreach (var consent in new[] { "linkdata", "optout", "secondaryusage" })
    app.MapPut("/patients/" + consent, async (HttpContext context) =>
    {
        var change = await Api.Body<PatientOptOutModel>(context);
        var details = store.Consent(PracticeOf(context).Id, change.EncryptedId);
        lock (details)
        {
            if (consent == "linkdata") details.LinkMyData = change.Value;
            if (consent == "optout") details.OptOut = change.Value;
            if (consent == "secondaryusage") details.SecondaryUsage = change.Value;
        }
        return Api.Json(details);
    });

app.MapGet("/practices", (HttpContext context) => Api.Json(PracticeOf(context)));
app.MapGet("/practices/{id:int}", (int id) => store.Practices.FirstOrDefault(p => p.Id == id) is Practice practice ? Api.Json(practice) : Results.NotFound());

app.MapGet("/extract/status", (HttpContext context) =>
{
    var practice = PracticeOf(context);
    return Api.Json(new ExtractPracticeStatusModel { PracticeId = practice.Id, LastExtract = practice.LastExtract, Status = practice.Status });
});

app.MapGet("/dashboards/desktop", (HttpContext context) =>
{
    using var database = Database(context);
    var practitioners = database.GetPractitioners();
    return Api.Json(new DashboardPracticeExtractionModel
    {
        Patients = database.GetPatients(string.Empty).Count,
        Consultations = practitioners.Sum(p => database.GetConsultations(0, p.Id, int.MaxValue).Count),
        Prescriptions = practitioners.Sum(p => database.GetPrescriptions(0, p.Id, int.MaxValue).Count)
    });
});

app.MapGet("/info", (HttpContext context) => Api.Json(new ApplicationModel
{
    Application = typeof(Store).Assembly.GetName().Name,
    Url = $"{context.Request.Scheme}://{context.Request.Host}/",
    Version = typeof(Store).Assembly.GetName().Version
}));

app.MapGet("/ping", () => Results.Text($"pong {DateTimeOffset.UtcNow:O}"));

app.MapGet("/reports", () => Api.Json(store.Reports));
app.MapGet("/templates", () => Api.Json(store.Templates));

// A report made for the practitioner: one row per practice patient, its cells marked for
// re-identification in the form ReportsService reads.
app.MapGet("/reports/{reportId:int}/{practitionerId:int}/{phnUser}", (HttpContext context, int reportId, int practitionerId) =>
{
    var report = store.Reports.FirstOrDefault(r => r.Id == reportId);
    if (report == null)
        return Results.NotFound();

    using var database = Database(context);
    var rows = database.GetPatients(string.Empty).Select(patient =>
    {
        var id = encrypt.EncryptInteger(patient.Id);
        return $"<tr><td><span data-ps=\"patient[{id}]PatientName\">Patient</span></td><td><span data-ps=\"patient[{id}]MobilePhone\">Mobile</span></td>" +
               $"<td><span data-ps=\"practitioner[{practitionerId}]Name\">Practitioner</span></td></tr>";
    });
    return Api.Json(new ReportModel { Id = report.Id, Name = report.Name, Content = $"<h1>{report.Name}</h1><table>{string.Join("", rows)}</table>" });
});

// The internal service's clinical reads, from the same practice database as the data layer.
app.MapGet("/consultations/{practitionerId:int}/{lastId:int}/{count:int}", (HttpContext context, int practitionerId, int lastId, int count) =>
    FromDatabase(context, database => database.GetConsultations(lastId, practitionerId, count)));
app.MapGet("/consultation/last/{practitionerId:int}", (HttpContext context, int practitionerId) =>
    FromDatabase(context, database => database.GetLastConsultation(practitionerId)));
app.MapGet("/prescriptions/{practitionerId:int}/{lastId:int}/{count:int}", (HttpContext context, int practitionerId, int lastId, int count) =>
    FromDatabase(context, database => WithDrugs(context, database, database.GetPrescriptions(lastId, practitionerId, count))));
app.MapGet("/prescriptions/repeats/{practitionerId:int}/{lastId:int}/{pollingPeriod:int}/{count:int}", (HttpContext context, int practitionerId, int lastId, int pollingPeriod, int count) =>
    FromDatabase(context, database => WithDrugs(context, database, database.GetRepeatPrescriptions(lastId, practitionerId, pollingPeriod, count))));
app.MapGet("/prescriptions/last/{practitionerId:int}", (HttpContext context, int practitionerId) =>
    FromDatabase(context, database => database.GetLastPrescription(practitionerId) is MedicationModel last ? WithDrugs(context, database, new List<MedicationModel> { last }).Single() : null));
app.MapGet("/patients/{search?}", (HttpContext context, string search) =>
    FromDatabase(context, database => database.GetPatients(WebUtility.UrlDecode(search ?? string.Empty))));
app.MapPost("/patients", async (HttpContext context) =>
{
    var ids = await Api.Body<List<int>>(context);
    return FromDatabase(context, database => database.GetPatients(ids));
});
app.MapGet("/practitioners", (HttpContext context) =>
    FromDatabase(context, database => database.GetPractitioners()));
app.MapPost("/practitioners", async (HttpContext context) =>
{
    var ids = await Api.Body<List<int>>(context);
    return FromDatabase(context, database => database.GetPractitioners(ids));
});
app.MapGet("/practitioners/{id:int}", (HttpContext context, int id) =>
    FromDatabase(context, database => database.GetPractitioner(id)));
app.MapGet("/practitioners/search/{name}", (HttpContext context, string name) =>
    FromDatabase(context, database => database.GetPractitionerID(WebUtility.UrlDecode(name))));
app.MapGet("/practice/ping", async (HttpContext context, CancellationToken cancellationToken) =>
{
    using var database = Database(context);
    return Results.Text(await database.GetVersionAsync(cancellationToken));
});

app.Run();
