/*
 * Wraps an HttpClient in blocking calls to a JSON web API. Each public call resolves a relative
 * path against the base address taken from settings, sends the request, and waits on .Result. Any
 * non-success status throws through EnsureSuccessStatusCode, and calls that return data read the
 * body with JsonOptions. Request bodies are built by GetJsonContent using the same camelCase
 * settings, so outgoing and incoming JSON follow one naming rule. The constructor must build both
 * the client and the JSON options before any call; UpdateSettings later swaps only the client, and
 * Dispose releases it once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using LanraTec.Common.Services;
using LanraTec.Common.Settings;
using LanraTec.Models.Actions;
using LanraTec.Models.Alerts;
using LanraTec.Models.Audit;
using LanraTec.Models.Core;
using LanraTec.Models.Dashboards;
using LanraTec.Models.Extraction;
using LanraTec.Models.Patients;
using LanraTec.Models.Prompts;
using LanraTec.Models.Reports;
using LanraTec.Models.Templates;
using LanraTec.Models.Utilities;
using LanraTec.Models.Web;

namespace LanraTec.Common.Clients
{
    /// <summary>
    /// Holds one HttpClient for its lifetime (replaced only by UpdateSettings) and exposes it and
    /// the serializer settings to derived clients through protected getters.
    /// </summary>
    public class ApiClient : IDisposable
    {
        /// <summary>
        /// Supplies the session, machine, version and user-agent values stamped onto audit,
        /// feedback and email requests and onto the User-Agent header.
        /// </summary>
        private readonly ApplicationInformation _application;
        /// <summary>
        /// Set by Dispose(bool) so a second Dispose call returns without touching the client again.
        /// </summary>
        private bool _disposed;

        #region Api Calls

        /// <summary>
        /// Every Post/Put method below follows this shape: reject a null model before any network
        /// work, serialize, send, wait, and throw on a non-success status. The response body is not
        /// read.
        /// </summary>
        public void PostActionAlert(ActionAlertModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            // The using block disposes the serialized body once the response has arrived.
            using (StringContent body = GetJsonContent(model))
            {
                // .Result blocks the calling thread; network failures and the 225-second timeout
                // surface wrapped in an AggregateException rather than as the inner exception.
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/alert", UriKind.Relative), body).Result;
                // Throws HttpRequestException for any status outside 200–299, so callers learn of
                // server rejections only through this exception.
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostActionAlertUrl(ActionAlertUrlModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/alert/url", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostActionContact(ActionContactModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/contact", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostActionPrompt(ActionPromptModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/prompt", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostActionPromptComment(ActionPromptCommentModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/prompt/comment", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostActionPromptUrl(ActionPromptUrlModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/prompt/url", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostActionReport(ActionReportModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("actions/report", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Ids below 1 are rejected locally; for example practitionerId 42 requests
        /// "alerts/optouts/42".
        /// </summary>
        public System.Collections.Generic.List<AlertOptOutDetailModel> GetAlertOptOuts(int practitionerId)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            HttpResponseMessage response = HttpClient.GetAsync(new Uri($"alerts/optouts/{practitionerId}", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            // A response body of the JSON literal null deserializes to null, not to an empty list.
            return JsonConvert.DeserializeObject<System.Collections.Generic.List<AlertOptOutDetailModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public AlertsModel PostAlerts(AlertsRequestModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("alerts", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                // The return is evaluated before the using block exits, so the body is disposed
                // only after deserialization finishes.
                return JsonConvert.DeserializeObject<AlertsModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        /// <summary>
        /// Sends the opt-out with PUT rather than POST; otherwise the same as the action calls.
        /// </summary>
        public void PutAlertOptOut(AlertOptOutModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PutAsync(new Uri("alerts/optouts", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// The model is optional: a null argument is replaced with a fresh one, and the environment
        /// fields below are always overwritten, so values a caller sets on them are discarded.
        /// </summary>
        public void PostAuditDesktop(AuditDesktopModel model = null)
        {
            if (model == null)
                model = new AuditDesktopModel();

            // A missing .NET Core or Framework version is sent as an empty string rather than
            // null.
            model.DotNetCoreVersion = _application.DotNetCoreVersion != null ? _application.DotNetCoreVersion.ToString() : String.Empty;
            model.DotNetFrameworkVersion = _application.DotNetFrameworkVersion != null ? _application.DotNetFrameworkVersion.ToString() : String.Empty;
            model.MachineName = _application.MachineName;
            model.Session = _application.Session;
            // Version and WindowsVersion are read without a null check, so they must be set on the
            // application information before this call.
            model.Version = _application.Version.ToString();
            model.WindowsUser = _application.WindowsUser;
            model.WindowsVersion = _application.WindowsVersion.Version.ToString();

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("audit/desktop", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public void PostAuditTemplate(AuditTemplateModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("audit/template", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The application argument is stored before the client is built because CreateHttpClient
        /// reads its user agent and version for the User-Agent header.
        /// </summary>
        public ApiClient(ApplicationInformation application, IAppSettings settings)
        {
            _application = application ?? throw new ArgumentNullException("application");

            if (settings == null)
                throw new ArgumentNullException("settings");

            // Field initializers run before this body, so _timeout already holds 225 seconds when
            // the client is created here.
            CreateHttpClient(settings);
            CreateJsonOptions();
        }

        /// <summary>
        /// Builds a new client from the given settings, first tearing down any existing one; on the
        /// constructor's call the property is still null and that step is skipped.
        /// </summary>
        private void CreateHttpClient(IAppSettings settings)
        {
            if (HttpClient != null)
            {
                // Requests still running on the old client are cancelled, so callers blocked on
                // them receive a cancellation error.
                HttpClient.CancelPendingRequests();
                HttpClient.Dispose();
                HttpClient = null;
            }

            HttpClient = new HttpClient
            {
                BaseAddress = settings.ApiUrl,
                Timeout = this._timeout
            };

            // The practice token header is added only when a token is present; with an empty
            // token, requests go out without it.
            if (!String.IsNullOrEmpty(settings.PracticeToken))
                HttpClient.DefaultRequestHeaders.Add(Constants.Api.AuthenticationTokenHeader, settings.PracticeToken);

            // Accept is cleared before adding JSON so the header ends up with exactly one media
            // type.
            HttpClient.DefaultRequestHeaders.Accept.Clear();
            HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.Api.JsonContentType));
            // Product name and version must be valid HTTP header tokens (no spaces, for example),
            // or constructing this header value throws.
            HttpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(_application.UserAgent, _application.Version.ToString()));
        }

        /// <summary>
        /// Called once from the constructor; UpdateSettings does not rebuild these options.
        /// </summary>
        private void CreateJsonOptions()
        {
            // Property names are written and matched in camelCase, so DotNetCoreVersion travels as
            // "dotNetCoreVersion"; Formatting.None keeps the JSON on one line.
            JsonOptions = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                Formatting = Formatting.None
            };

            // Enums are written as camelCase names, and the true argument lets numeric enum values
            // in responses still be read.
            JsonOptions.Converters.Add(new StringEnumConverter(new CamelCaseNamingStrategy(), true));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Standard dispose pattern; GC.SuppressFinalize is called after cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup happens only when disposing is true; either way the flag is set so later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                HttpClient?.CancelPendingRequests();
                HttpClient?.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Shared by this class and derived clients so every request body uses the same serializer
        /// settings, UTF-8 and the JSON content type from the constants.
        /// </summary>
        protected StringContent GetJsonContent(object model)
        {
            return new StringContent(JsonConvert.SerializeObject(model, JsonOptions), Encoding.UTF8, Constants.Api.JsonContentType);
        }

        /// <summary>
        /// Replaces the client with one built from the new settings (base URL, token), cancelling
        /// anything in flight on the old one; serializer settings are kept.
        /// </summary>
        public void UpdateSettings(IAppSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            CreateHttpClient(settings);
        }

        #endregion

        #region Common Api Calls

        public DashboardPracticeExtractionModel GetDashboardDesktop()
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri("dashboards/desktop", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<DashboardPracticeExtractionModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public void PostFeedback(string subject, string comment)
        {
            // Only the session comes from the application; subject and comment are passed through
            // as given, including null.
            var model = new FeedbackModel
            {
                Comment = comment,
                Session = _application.Session,
                Subject = subject
            };

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("feedback", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Builds an HTML message that embeds practice, build, environment and machine details
        /// above the caller's text.
        /// </summary>
        public void PostEmail(ExtractorSettings settings, string subject, string message)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            // Stays "Not Set" unless PracticeID is positive; for example ID 12 named North becomes
            // "12 North", giving the subject "{subject} - {Environment} 12 North".
            string practiceDetails = "Not Set";

            if (settings.PracticeID > 0)
                practiceDetails = $"{settings.PracticeID} {settings.PracticeName}";

            EmailModel model = new EmailModel
            {
                Html = true,
                Message = $"<p><strong>Practice</strong><p><pre>{practiceDetails}</pre><p><strong>Application</strong></p><pre>{_application.Build}<br>{settings.Environment}<br>{_application.MachineName} ({_application.WindowsVersion.VersionString})</pre><p><strong>Message</strong></p><pre>{message}</pre>",
                RecipientEmail = String.Empty,
                RecipientName = String.Empty,
                Subject = $"{subject} - {settings.Environment} {practiceDetails}"
            };

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("emails", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Both a null model and an empty EncryptedIds collection are rejected with
        /// ArgumentNullException; if EncryptedIds is itself null, Any throws ArgumentNullException
        /// as well.
        /// </summary>
        public System.Collections.Generic.List<PatientOptOutDetailsModel> PostPatientOptOuts(PatientEncryptedIdsModel model)
        {
            if (model == null || !model.EncryptedIds.Any())
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("patients/optouts", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<System.Collections.Generic.List<PatientOptOutDetailsModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        /// <summary>
        /// These three PUT calls take the same PatientOptOutModel and return the updated details,
        /// differing only in path.
        /// </summary>
        public PatientOptOutDetailsModel PutPatientLinkData(PatientOptOutModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PutAsync(new Uri("patients/linkdata", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<PatientOptOutDetailsModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        public PatientOptOutDetailsModel PutPatientOptOut(PatientOptOutModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PutAsync(new Uri("patients/optout", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<PatientOptOutDetailsModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        public PatientOptOutDetailsModel PutPatientSecondaryUsage(PatientOptOutModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PutAsync(new Uri("patients/secondaryusage", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<PatientOptOutDetailsModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        public void PutPatientsStatuses(PatientReportStatusModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PutAsync(new Uri("patients/status", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public ExtractPracticeStatusModel GetExtractStatus()
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri("extract/status", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<ExtractPracticeStatusModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// Without an id the path is "practices"; with id 7 it is "practices/7".
        /// </summary>
        public PracticeModel GetPractice(int? practiceId = null)
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri(practiceId != null ? $"practices/{practiceId}" : "practices", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<PracticeModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// Same as GetAlertOptOuts but for prompts: ids below 1 throw before any request is made.
        /// </summary>
        public System.Collections.Generic.List<PromptOptOutDetailModel> GetPromptOptOuts(int practitionerId)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            HttpResponseMessage response = HttpClient.GetAsync(new Uri($"prompts/optouts/{practitionerId}", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<System.Collections.Generic.List<PromptOptOutDetailModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public PromptsModel PostPrompts(PromptsRequestModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PostAsync(new Uri("prompts", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<PromptsModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        public void PutPromptOptOut(PromptOptOutModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            using (StringContent body = GetJsonContent(model))
            {
                HttpResponseMessage response = HttpClient.PutAsync(new Uri("prompts/optouts", UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Both ids must be at least 1. The bool is formatted by interpolation as "True" or
        /// "False", so (3, 9, true) requests "reports/3/9/True".
        /// </summary>
        public ReportModel GetReport(int reportId, int practitionerId, bool phnUser, System.Threading.CancellationToken cancellationToken = new System.Threading.CancellationToken())
        {
            if (reportId < 1)
                throw new ArgumentOutOfRangeException("reportId");

            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            // The token is passed only to GetAsync; cancelling it while blocked on .Result throws
            // an AggregateException wrapping TaskCanceledException, and reading the body afterward
            // is not cancellable.
            HttpResponseMessage response = HttpClient.GetAsync(new Uri($"reports/{reportId}/{practitionerId}/{phnUser}", UriKind.Relative), cancellationToken).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<ReportModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }


        public System.Collections.Generic.List<ReportModel> GetReports()
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri("reports", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<System.Collections.Generic.List<ReportModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public System.Collections.Generic.List<TemplateModel> GetTemplates()
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri("templates", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<System.Collections.Generic.List<TemplateModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public ApplicationModel GetInfo()
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri("info", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<ApplicationModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// Returns the raw response body without JSON parsing.
        /// </summary>
        public string GetPing()
        {
            HttpResponseMessage response = HttpClient.GetAsync(new Uri("ping", UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return response.Content.ReadAsStringAsync().Result;
        }

        #endregion

        #region Members

        /// <summary>
        /// Derived clients can read the client, but only CreateHttpClient replaces it, so a
        /// reference held across UpdateSettings may point at a disposed instance.
        /// </summary>
        protected HttpClient HttpClient { get; private set; }
        /// <summary>
        /// Assigned once in CreateJsonOptions and used for both request serialization and response
        /// parsing.
        /// </summary>
        protected JsonSerializerSettings JsonOptions { get; private set; }

        /// <summary>
        /// A single request, including reading its response, may run this long before HttpClient
        /// cancels it.
        /// </summary>
        private readonly TimeSpan _timeout = TimeSpan.FromSeconds(225);

        #endregion
    }
}
