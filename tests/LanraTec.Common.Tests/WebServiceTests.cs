/*
 * Exercises the Desktop application's services against the web service that TestEnvironment runs,
 * mostly by reading back the requests it recorded. Each test opens its own services in a using
 * block. Tests that inspect traffic first count TestEnvironment.Posts() and then take only the
 * newer entries through PostsSince, so earlier traffic does not affect them. Most theories run
 * once with the default client and once with useApiService, and expect the same results from both.
 * Other tests compare clinical reads from the practice database with reads from the internal
 * service, check report re-identification, and check that bad arguments, cancellation or an
 * unknown practice token fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using LanraTec.Common.Clients;
using LanraTec.Common.Encryption;
using LanraTec.Common.Services;
using LanraTec.Common.Settings;
using LanraTec.Models.Actions;
using LanraTec.Models.Alerts;
using LanraTec.Models.Audit;
using LanraTec.Models.Patients;
using LanraTec.Models.Prompts;
using LanraTec.Models.Enumerations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// The web-service calls and report re-identification through the Desktop application's
    /// services, against the stand-in web service.
    /// </summary>
    public class WebServiceTests
    {
        /// <summary>
        /// A single shared helper produces the encrypted patient and practice ids that the tests
        /// send as arguments or tokens and compare against request bodies.
        /// </summary>
        private static readonly EncryptHelper Encrypt = new EncryptHelper();

        /// <summary>
        /// Skips the first count recorded posts. A caller takes the count before acting and gets
        /// only the requests made after that point, in the order they were recorded.
        /// </summary>
        private static List<JToken> PostsSince(int count) => TestEnvironment.Posts().Skip(count).ToList();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UserActionsAreRecorded(bool useApiService)
        {
            using (var services = TestEnvironment.Desktop(useApiService: useApiService))
            {
                var desktop = services.Desktop.Value;
                var before = TestEnvironment.Posts().Count;

                desktop.AlertAction(new ActionAlertModel());
                desktop.AlertUrlAction(new ActionAlertUrlModel());
                desktop.ContactAction(new ActionContactModel());
                // This is the only action given data worth checking; the other models are empty,
                // and only their paths are asserted.
                desktop.PromptAction(new ActionPromptModel { ActionId = 2, EncryptedId = Encrypt.EncryptInteger(101), PromptIds = new List<int> { 1, 3 }, StaffId = 1 });
                desktop.PromptCommentAction(new ActionPromptCommentModel());
                desktop.PromptUrlAction(new ActionPromptUrlModel());
                desktop.ReportResponseAction(new ActionReportModel());

                var posts = PostsSince(before);
                // The paths must match the call order above, one post per call, so a missing or
                // extra request fails here.
                Assert.Equal(new[] { "actions/alert", "actions/alert/url", "actions/contact", "actions/prompt", "actions/prompt/comment", "actions/prompt/url", "actions/report" }, posts.Select(p => (string)p["path"]));
                // posts[3] comes from PromptAction, the fourth call, and its prompt id list must
                // arrive as [1, 3].
                Assert.Equal(new[] { 1, 3 }, posts[3]["body"]["promptIds"].Values<int>());
                // Each post must be tagged with practice 1, whichever client sent it.
                Assert.All(posts, p => Assert.Equal(1, (int)p["practiceId"]));
            }
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        public void AlertsLeaveOutWhatThePractitionerOptedOutOf(bool useApiService, int staffId)
        {
            using (var services = TestEnvironment.Desktop(useApiService: useApiService))
            {
                var desktop = services.Desktop.Value;
                // Before any opt-out, patient 103 gets alerts 1 and 2 and patient 101 gets only
                // alert 1. The third argument is 5003 in every call.
                Assert.Equal(new[] { 1, 2 }, desktop.GetAlerts(staffId, Encrypt.EncryptInteger(103), 5003).Alerts.Select(a => a.AlertId));
                Assert.Equal(new[] { 1 }, desktop.GetAlerts(staffId, Encrypt.EncryptInteger(101), 5003).Alerts.Select(a => a.AlertId));

                // Opting out of alert 2 removes it from patient 103's list and makes it the single
                // opt-out. Setting OptOut back to false must empty the list again.
                desktop.SetUserAlertOptOut(new AlertOptOutModel { AlertId = 2, OptOut = true, StaffId = staffId });
                Assert.Equal(new[] { 1 }, desktop.GetAlerts(staffId, Encrypt.EncryptInteger(103), 5003).Alerts.Select(a => a.AlertId));
                Assert.Equal("Statin over 70: review dose", Assert.Single(desktop.GetUserAlertOptOuts(staffId)).Title);

                desktop.SetUserAlertOptOut(new AlertOptOutModel { AlertId = 2, OptOut = false, StaffId = staffId });
                Assert.Empty(desktop.GetUserAlertOptOuts(staffId));
            }
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        public void PromptsLeaveOutWhatThePractitionerOptedOutOf(bool useApiService, int staffId)
        {
            using (var services = TestEnvironment.Desktop(useApiService: useApiService))
            {
                var desktop = services.Desktop.Value;
                // The same round trip as for alerts: prompt 1 disappears after the opt-out, is the
                // only opt-out listed, and the list is empty after the opt-out is undone.
                Assert.Equal(new[] { 1, 2 }, desktop.GetPrompts(staffId, Encrypt.EncryptInteger(101)).Prompts.Select(p => p.PromptId));

                desktop.SetUserPromptOptOut(new PromptOptOutModel { OptOut = true, PromptId = 1, StaffId = staffId });
                Assert.Equal(new[] { 2 }, desktop.GetPrompts(staffId, Encrypt.EncryptInteger(101)).Prompts.Select(p => p.PromptId));
                Assert.Equal(1, Assert.Single(desktop.GetUserPromptOptOuts(staffId)).PromptId);

                desktop.SetUserPromptOptOut(new PromptOptOutModel { OptOut = false, PromptId = 1, StaffId = staffId });
                Assert.Empty(desktop.GetUserPromptOptOuts(staffId));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DesktopDetailsAndTemplateUseAreAudited(bool useApiService)
        {
            using (var services = TestEnvironment.Desktop(useApiService: useApiService))
            {
                var before = TestEnvironment.Posts().Count;
                // The MachineName given here is not what gets sent. The body must carry
                // Environment.MachineName and the session from services.Information instead.
                services.Desktop.Value.RecordDesktopDetail(new AuditDesktopModel { MachineName = "overwritten" });
                services.Desktop.Value.AuditTemplate(new AuditTemplateModel { TemplateId = 2 });

                var posts = PostsSince(before);
                // Tuples compare path and body fields in one assertion; posts[0] and posts[1]
                // follow the two calls in order.
                Assert.Equal(("audit/desktop", Environment.MachineName, services.Information.Session.ToString()), ((string)posts[0]["path"], (string)posts[0]["body"]["machineName"], (string)posts[0]["body"]["session"]));
                Assert.Equal(("audit/template", 2), ((string)posts[1]["path"], (int)posts[1]["body"]["templateId"]));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PracticeInformation(bool useApiService)
        {
            using (var services = TestEnvironment.Desktop(useApiService: useApiService))
            {
                var desktop = services.Desktop.Value;
                // Each practice's name, the current practice status and the dashboard counts (6
                // patients, 5 consultations, 5 prescriptions) are fixed by the test data.
                Assert.Equal(("Northside Medical Centre", "Best Practice"), (desktop.GetPractice(1).Name, desktop.GetPractice(1).Software.Name));
                Assert.Equal("Riverside Clinic", desktop.GetPractice(2).Name);
                Assert.Equal((1, "Up to date"), (desktop.GetPracticeStatus().PracticeId, desktop.GetPracticeStatus().Status));
                var dashboard = desktop.GetDesktopDashboard();
                Assert.Equal((6, 5, 5), (dashboard.Patients, dashboard.Consultations, dashboard.Prescriptions));
                // Only the prefix of the ping reply is compared.
                Assert.StartsWith("pong ", desktop.GetPing());

                // A separate ApiClient built from the same information and settings must report
                // the local address and major version 1; it is disposed at the end of the block.
                using (var client = new ApiClient(services.Information, services.DesktopSettings))
                {
                    var info = client.GetInfo();
                    Assert.Equal(("https://localhost:5001/", 1), (info.Url, info.Version.Major));
                }
            }
        }

        [Fact]
        public void FeedbackAndDiagnosticEmailReachTheService()
        {
            using (var services = TestEnvironment.Desktop())
            {
                var before = TestEnvironment.Posts().Count;
                services.Desktop.Value.RecordFeedback("Slow", "The report took long");

                // The email goes through an ApiClient built on new ExtractorSettings. These are
                // defaulted and then given the localhost environment, the test practice token, a
                // name and practice id 1.
                var settings = new ExtractorSettings();
                settings.Default();
                settings.Environment = CodeEnvironment.Localhost;
                settings.PracticeToken = TestEnvironment.PracticeToken;
                settings.PracticeName = "Northside";
                settings.UpdatePracticeID(1);
                using (var client = new ApiClient(services.Information, settings))
                    client.PostEmail(settings, "Diagnostics", "disk full");

                var posts = PostsSince(before);
                Assert.Equal(("feedback", "Slow", "The report took long"), ((string)posts[0]["path"], (string)posts[0]["body"]["subject"], (string)posts[0]["body"]["comment"]));
                // The expected subject appends environment, practice id and practice name to the
                // given subject: "Diagnostics" becomes "Diagnostics - Localhost 1 Northside".
                Assert.Equal(("emails", "Diagnostics - Localhost 1 Northside"), ((string)posts[1]["path"], (string)posts[1]["body"]["subject"]));
                // The diagnostic text must appear wrapped in a pre element inside the message.
                Assert.Contains("<pre>disk full</pre>", (string)posts[1]["body"]["message"]);
            }
        }

        [Theory]
        [InlineData(false, 102)]
        [InlineData(true, 104)]
        public void PatientConsentReadsBackAsLastSet(bool useApiService, int patientId)
        {
            using (var services = TestEnvironment.Desktop(useApiService: useApiService))
            {
                var desktop = services.Desktop.Value;
                var id = Encrypt.EncryptInteger(patientId);
                // Three consent flags are set and read back as one record. Then two of them change
                // while LinkMyData must stay true, which shows each setter changes only its own
                // flag.
                desktop.SetPatientLinkMyData(new PatientOptOutModel { EncryptedId = id, Value = true });
                desktop.SetPatientOptOut(new PatientOptOutModel { EncryptedId = id, Value = true });
                desktop.SetPatientSecondaryUsage(new PatientOptOutModel { EncryptedId = id, Value = false });
                var details = Assert.Single(desktop.GetPatientOptOuts(new List<string> { id }));
                Assert.Equal((id, true, true, false), (details.EncryptedId, details.LinkMyData, details.OptOut, details.SecondaryUsage));

                desktop.SetPatientOptOut(new PatientOptOutModel { EncryptedId = id, Value = false });
                desktop.SetPatientSecondaryUsage(new PatientOptOutModel { EncryptedId = id, Value = true });
                details = Assert.Single(desktop.GetPatientOptOuts(new List<string> { id }));
                Assert.Equal((true, false, true), (details.LinkMyData, details.OptOut, details.SecondaryUsage));

                var before = TestEnvironment.Posts().Count;
                // A status update for one patient must produce exactly one patients/status post
                // carrying that patient's encrypted id.
                desktop.UpdatePatientStatuses(new PatientReportStatusModel { ReportId = 8, Patients = new List<PatientStatusModel> { new PatientStatusModel { EncryptedId = id, Status = "2" } } });
                var post = Assert.Single(PostsSince(before));
                Assert.Equal(("patients/status", id), ((string)post["path"], (string)post["body"]["patients"][0]["encryptedId"]));
            }
        }

        [Fact]
        public void ReportsAndTemplatesAreListed()
        {
            using (var services = TestEnvironment.Desktop())
            {
                // Exactly these two report names and template ids 1 and 2 must come back, in this
                // order.
                Assert.Equal(new[] { "Medication Safety Issues", "Preventative care" }, services.Reports.Value.GetReports().Select(r => r.Name));
                Assert.Equal(new[] { 1, 2 }, services.Templates.Value.GetTemplates().Select(t => t.Id));
            }
        }

        [Theory]
        [InlineData(1, "Best Practice")]
        [InlineData(2, "Medical Director")]
        public void InternalServiceAndPracticeDatabaseGiveTheSameClinicalReads(int practiceId, string package)
        {
            // Both services run the same reads with the same fixed arguments. Packing the results
            // into one array lets them serialize to a single JSON string for comparison.
            Func<DesktopService, object> reads = desktop => new object[]
            {
                desktop.GetConsultations(1, 0, 2), desktop.GetLastConsultation(2), desktop.GetPrescriptions(2, 0, 5), desktop.GetRepeatPrescriptions(1, 0, 86400000, 5),
                desktop.GetLastPrescription(1), desktop.GetPatients("a b"), desktop.GetPatients("mary"), desktop.GetPatients(new List<int> { 103, 104 }), desktop.GetPractitioners(),
                desktop.GetPractitioners(new List<int> { 2 }), desktop.GetPractitioner(1), desktop.GetPractitionerId("anguyen"), desktop.GetVersionAsync(CancellationToken.None).Result
            };

            // The first services read the practice database for the package. The second pass true
            // and the encrypted practice id, and must return identical results.
            using (var database = TestEnvironment.Desktop(package))
            using (var service = TestEnvironment.Desktop(package, true, Encrypt.EncryptInteger(practiceId)))
            {
                var fromDatabase = JsonConvert.SerializeObject(reads(database.Desktop.Value));
                var fromService = JsonConvert.SerializeObject(reads(service.Desktop.Value));
                // Comparing the serialized JSON checks every field and list order at once. The
                // Contains check stops the test from passing when both sides return nothing.
                Assert.Equal(fromDatabase, fromService);
                Assert.Contains("Mary Jones", fromService);
            }
        }

        // Peter Brown (103) and Grace Lee (105) are not enabled; Tom Quill (106) comes after them.
        [Theory]
        [InlineData(1, "Best Practice", "2", "3")]
        [InlineData(2, "Medical Director", "I", "D")]
        public async System.Threading.Tasks.Task ReportIsReidentifiedAndInactivePatientsDropped(int practiceId, string package, string status, string secondStatus)
        {
            using (var services = TestEnvironment.Desktop(package, token: Encrypt.EncryptInteger(practiceId)))
            {
                // The practitioner's name is set before the fetch because the re-identified row
                // for the first patient shows it in the practitioner column.
                services.PractitionerSettings.UpdatePractitioner(1, "Alice Nguyen");
                var before = TestEnvironment.Posts().Count;

                // The package and the encrypted practice id given as token decide which practice's
                // data and status codes the report uses.
                var report = await services.Reports.Value.GetReportAsync(8, CancellationToken.None);

                // Splitting on "<tr>" gives one more piece than there are rows, so 5 pieces mean 4
                // rows remain.
                Assert.Equal(4, report.Content.Split(new[] { "<tr>" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("<span>John Citizen</span></td><td><span>0400 000 001</span></td><td><span>Alice Nguyen</span>", report.Content);
                Assert.Contains("Mary Jones", report.Content);
                Assert.Contains("Tom Quill", report.Content);
                // Patients 103 and 105 must be missing from the content, and no data-ps attribute
                // may remain in it.
                Assert.DoesNotContain("Peter Brown", report.Content);
                Assert.DoesNotContain("Grace Lee", report.Content);
                Assert.DoesNotContain("data-ps", report.Content);

                // The dropped patients must be reported in one patients/status post for report 8
                // under the practice's id. It lists only 103 and 105, with the status codes given
                // for the package.
                var post = Assert.Single(PostsSince(before));
                Assert.Equal(("patients/status", 8, practiceId), ((string)post["path"], (int)post["body"]["reportId"], (int)post["practiceId"]));
                var statuses = post["body"]["patients"].ToDictionary(patient => (string)patient["encryptedId"], patient => (string)patient["status"]);
                Assert.Equal(new Dictionary<string, string> { { Encrypt.EncryptInteger(103), status }, { Encrypt.EncryptInteger(105), secondStatus } }, statuses);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task AReportFetchThatIsCancelledOrKeepsFailingThrows()
        {
            using (var services = TestEnvironment.Desktop())
            {
                services.PractitionerSettings.UpdatePractitioner(1, "Alice Nguyen");
                // A token that is already cancelled must end in OperationCanceledException or a
                // subclass of it, which is why ThrowsAnyAsync is used.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => services.Reports.Value.GetReportAsync(8, new CancellationToken(true)));
            }

            using (var services = TestEnvironment.Desktop(token: Encrypt.EncryptInteger(99)))
            {
                services.PractitionerSettings.UpdatePractitioner(1, "Alice Nguyen");
                // Practice id 99 is not known to the service, so the fetch must end in
                // HttpRequestException rather than return a report.
                await Assert.ThrowsAsync<HttpRequestException>(() => services.Reports.Value.GetReportAsync(8, CancellationToken.None));
            }
        }

        [Fact]
        public void ClientsCheckTheirArgumentsBeforeAnyRequest()
        {
            // With an unknown practice token every request would fail with an HTTP error, so each
            // argument exception expected here shows the check ran before anything was sent.
            using (var services = TestEnvironment.Desktop(token: Encrypt.EncryptInteger(99)))
            {
                var desktop = services.Desktop.Value;
                Assert.Throws<ArgumentOutOfRangeException>(() => desktop.GetUserAlertOptOuts(0));
                Assert.Throws<ArgumentOutOfRangeException>(() => desktop.GetUserPromptOptOuts(0));
                Assert.Throws<ArgumentOutOfRangeException>(() => desktop.GetReport(0, 1, false));
                Assert.Throws<ArgumentOutOfRangeException>(() => desktop.GetReport(8, 0, false));
                // An empty comment is rejected with ArgumentNullException, the same as a null one.
                Assert.Throws<ArgumentNullException>(() => desktop.RecordFeedback("Slow", ""));
                Assert.Throws<ArgumentNullException>(() => desktop.AlertAction(null));
                Assert.Throws<ArgumentNullException>(() => desktop.SetPatientOptOut(null));
                // An empty id list is rejected with ArgumentNullException before the post is made.
                Assert.Throws<ArgumentNullException>(() => new ApiClient(services.Information, services.DesktopSettings).PostPatientOptOuts(new PatientEncryptedIdsModel { EncryptedIds = new List<string>() }));

                using (var client = new InternalApiClient(services.Information, services.DesktopSettings))
                {
                    // The internal client rejects a negative second argument for consultations, a
                    // negative third argument for repeat prescriptions and a zero third argument
                    // for prescriptions.
                    Assert.Throws<ArgumentOutOfRangeException>(() => client.GetConsultations(1, -1));
                    Assert.Throws<ArgumentOutOfRangeException>(() => client.GetRepeatPrescriptions(1, 0, -1));
                    Assert.Throws<ArgumentOutOfRangeException>(() => client.GetPrescriptions(1, 0, 0));
                }
            }
        }

        [Fact]
        public void AnUnknownTokenIsRefused()
        {
            using (var services = TestEnvironment.Desktop(token: Encrypt.EncryptInteger(99)))
                Assert.Contains("401", Assert.Throws<HttpRequestException>(() => services.Desktop.Value.GetReports()).Message);
        }
    }
}
