/*
 * Routes each desktop operation to one of two backends, chosen on every call from
 * _settings.UseApiService. When it is true, the call goes to InternalApiClient. When it is false,
 * the call goes to ApiClient, or, for local reads of consultations, patients, practitioners,
 * prescriptions and the version, to a practice-software database context that is opened and
 * disposed within that call. Both clients are built lazily on first use and then shared by all
 * later calls. Progress and swallowed drug-lookup failures are reported through the base class's
 * OnStatusChanged.
 */
using LanraTec.Common.Clients;
using LanraTec.Common.Settings;
using LanraTec.Common.Status;
using LanraTec.Data.PracticeSoftware;
using LanraTec.Models.Actions;
using LanraTec.Models.Alerts;
using LanraTec.Models.Audit;
using LanraTec.Models.Core;
using LanraTec.Models.Dashboards;
using LanraTec.Models.Data;
using LanraTec.Models.Extraction;
using LanraTec.Models.Patients;
using LanraTec.Models.Prompts;
using LanraTec.Models.Reports;
using LanraTec.Models.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTec.Common.Services
{
    /// <summary>
    /// One instance owns both clients, so it should be disposed when finished. Every public
    /// operation reads settings at call time rather than caching the backend choice.
    /// </summary>
    public class DesktopService : BaseStatusClass, IDisposable
    {
        /// <summary>
        /// Remote client used when UseApiService is false. The Lazy defers construction until the
        /// first Value access.
        /// </summary>
        private readonly Lazy<ApiClient> _api;
        /// <summary>
        /// Client used for every call when UseApiService is true, also built on first Value access.
        /// </summary>
        private readonly Lazy<InternalApiClient> _internalApi;
        /// <summary>
        /// Set at the end of Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Held by reference, and UseApiService, PracticePackage and Connection are read from it on
        /// every call. Routing therefore follows this object's current values, not a snapshot taken
        /// at construction.
        /// </summary>
        private readonly DesktopSettings _settings;

        /// <summary>
        /// Only checks the arguments. The lambdas capture information and settings, so any
        /// exception from a client constructor surfaces at the first operation that uses that
        /// client, not here.
        /// </summary>
        public DesktopService(ApplicationInformation information, DesktopSettings settings)
        {
            // Checked first, so when both arguments are null the exception names "information".
            if (information == null)
                throw (new ArgumentNullException("information"));
            _settings = settings ?? throw (new ArgumentNullException("settings"));
            _api = new Lazy<ApiClient>(() => new ApiClient(information, settings));
            _internalApi = new Lazy<InternalApiClient>(() => new InternalApiClient(information, settings));
        }

        /// <summary>
        /// The null-conditional access turns a null services into two null arguments. The chained
        /// constructor then throws ArgumentNullException for "information" instead of a
        /// NullReferenceException here.
        /// </summary>
        public DesktopService(ApplicationServices services) :
            this(services?.Information, services?.DesktopSettings)
        { }

        #region IDisposable

        public void Dispose()
        {
            // The managed path disposes both clients. SuppressFinalize then tells the runtime no
            // finalizer pass is needed for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag separates an explicit Dispose call (true) from a finalizer-style call
        /// (false). Only the true path touches the clients.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so each client is disposed at most once through
            // this method.
            if (_disposed)
                return;
            if (disposing)
            {
                _api?.Value?.Dispose();

                _internalApi?.Value?.Dispose();
            }
            // Set in both paths, so any later call to Dispose(bool) is skipped.
            _disposed = true;
        }

        #endregion IDisposable

        /// <summary>
        /// Fire-and-forget post of an alert action. The null check runs before either client is
        /// touched, so a bad argument never triggers client construction.
        /// </summary>
        public void AlertAction(ActionAlertModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionAlert(model);
            }
            else
            {
                _api.Value.PostActionAlert(model);
            }
        }

        public void AuditTemplate(AuditTemplateModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostAuditTemplate(model);
            }
            else
            {
                _api.Value.PostAuditTemplate(model);
            }
        }

        public void ContactAction(ActionContactModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionContact(model);
            }
            else
            {
                _api.Value.PostActionContact(model);
            }
        }

        /// <summary>
        /// Packs the three arguments into a request. practitionerId is sent as StaffId. Unlike the
        /// action methods, encryptedId is not validated.
        /// </summary>
        public AlertsModel GetAlerts(int practitionerId, string encryptedId, int drugNumber)
        {
            var model = new AlertsRequestModel()
            {
                DrugNumber = drugNumber,
                EncryptedId = encryptedId,
                StaffId = practitionerId
            };

            // Raised before the request is sent, so a listener sees the attempt even if the post
            // then throws. Example: (12, "abc", 345) reports "Staff: 12, Patient: abc, Drug: 345".
            OnStatusChanged(string.Format("Sending Alerts Request: Staff: {0}, Patient: {1}, Drug: {2}", model.StaffId, model.EncryptedId, model.DrugNumber));

            return _settings.UseApiService ? _internalApi.Value.PostAlerts(model) : _api.Value.PostAlerts(model);
        }

        public void AlertUrlAction(ActionAlertUrlModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionAlertUrl(model);
            }
            else
            {
                _api.Value.PostActionAlertUrl(model);
            }
        }

        /// <summary>
        /// Returns up to count consultations for the practitioner, relative to lastId. Without the
        /// API service the query runs against the local practice database.
        /// </summary>
        public List<ConsultationModel> GetConsultations(int practionerId, int lastId, int count = 5)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetConsultations(practionerId, lastId, count);
            }
            else
            {
                // A fresh context is opened for this one query and disposed as the method returns.
                using (var context = GetDatabaseContext())
                {
                    // The context takes lastId before the practitioner id, the reverse of this
                    // method's parameter order.
                    return context.GetConsultations(lastId, practionerId, count);
                }
            }
        }

        /// <summary>
        /// Builds a new context from the configured practice package and connection on each call.
        /// The caller owns it, and every method here wraps it in using to dispose it.
        /// </summary>
        public IPracticeSoftwareContext GetDatabaseContext()
        {
            return PracticeSoftwareContext.Create(_settings.PracticePackage, _settings.Connection);
        }

        public DashboardPracticeExtractionModel GetDesktopDashboard()
        {
            return _settings.UseApiService ? _internalApi.Value.GetDashboardDesktop() : _api.Value.GetDashboardDesktop();
        }

        public ConsultationModel GetLastConsultation(int practionerId)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetLastConsultation(practionerId);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetLastConsultation(practionerId);
                }
            }
        }

        /// <summary>
        /// Without the API service, the prescription read from the local database may be enriched
        /// with its drug record before being returned.
        /// </summary>
        public MedicationModel GetLastPrescription(int practionerId)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetLastPrescription(practionerId);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    var result = context.GetLastPrescription(practionerId);

                    // The lowercased package name must equal the MedicalDirector constant. A null
                    // result skips the lookup and is returned as null.
                    if (result != null && _settings.PracticePackage.ToLowerInvariant() == Constants.PracticeSoftware.MedicalDirector)
                    {
                        try
                        {
                            // Looks up the drug by the prescription's DrugNumber on the same open
                            // context and replaces result.Drug.
                            result.Drug = context.GetDrug(result.DrugNumber);
                        }
                        catch (Exception ex)
                        {
                            // The lookup failure is reported and swallowed, so the prescription is
                            // still returned with Drug left as it was.
                            OnStatusChanged(ex);
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Wraps the encrypted ids in a request body. The list, even when null or empty, is passed
        /// unchanged to whichever client is chosen.
        /// </summary>
        public List<PatientOptOutDetailsModel> GetPatientOptOuts(List<string> eids)
        {
            var request = new PatientEncryptedIdsModel()
            {
                EncryptedIds = eids
            };

            return _settings.UseApiService ? _internalApi.Value.PostPatientOptOuts(request) : _api.Value.PostPatientOptOuts(request);
        }

        public List<PatientModel> GetPatients(string search)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPatients(search);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetPatients(search);
                }
            }
        }

        /// <summary>
        /// Fetches several patients by id in one call, via the API service or the local database.
        /// </summary>
        public List<PatientModel> GetPatients(List<int> patientIds)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPatients(patientIds);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetPatients(patientIds);
                }
            }
        }

        public string GetPing()
        {
            return _settings.UseApiService ? _internalApi.Value.GetPing() : _api.Value.GetPing();
        }

        public PracticeModel GetPractice(int practiceId)
        {
            return _settings.UseApiService ? _internalApi.Value.GetPractice(practiceId) : _api.Value.GetPractice(practiceId);
        }

        public ExtractPracticeStatusModel GetPracticeStatus()
        {
            return _settings.UseApiService ? _internalApi.Value.GetExtractStatus() : _api.Value.GetExtractStatus();
        }

        public PractitionerModel GetPractitioner(int practitionerId)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPractitioner(practitionerId);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetPractitioner(practitionerId);
                }
            }
        }

        /// <summary>
        /// Looks up an id from a practitioner's name. In local mode this goes through the context's
        /// GetPractitionerID.
        /// </summary>
        public int GetPractitionerId(string practitionerName)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPractitionerId(practitionerName);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetPractitionerID(practitionerName);
                }
            }
        }

        public List<PractitionerModel> GetPractitioners()
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPractitioners();
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetPractitioners();
                }
            }
        }

        public List<PractitionerModel> GetPractitioners(List<int> practitionerIds)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPractitioners(practitionerIds);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    return context.GetPractitioners(practitionerIds);
                }
            }
        }

        /// <summary>
        /// Like GetConsultations, passes lastId first to the context. The MedicalDirector drug step
        /// runs only on a non-null, non-empty list.
        /// </summary>
        public List<MedicationModel> GetPrescriptions(int practionerId, int lastId, int count = 5)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPrescriptions(practionerId, lastId, count);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    var results = context.GetPrescriptions(lastId, practionerId, count);

                    if (results != null && results.Any() && _settings.PracticePackage.ToLowerInvariant() == Constants.PracticeSoftware.MedicalDirector)
                    {
                        try
                        {
                            // Drug details are looked up for the whole list in one call. Any
                            // return value is ignored, and results is returned as it stands
                            // afterwards.
                            context.GetDrugs(results);
                        }
                        catch (Exception ex)
                        {
                            // Only the message is reported, as a Warning. GetLastPrescription and
                            // GetRepeatPrescriptions pass the exception object instead, and all
                            // three keep the results.
                            OnStatusChanged(StatusCategory.Warning, ex.Message);
                        }
                    }

                    return results;
                }
            }
        }

        public PromptsModel GetPrompts(int practitionerId, string encryptedId)
        {
            var model = new PromptsRequestModel()
            {
                EncryptedId = encryptedId,
                StaffId = practitionerId
            };

            // Example: (12, "abc") reports "Sending Prompts Request: Staff: 12, Patient: abc"
            // before the post.
            OnStatusChanged(string.Format("Sending Prompts Request: Staff: {0}, Patient: {1}", model.StaffId, model.EncryptedId));

            return _settings.UseApiService ? _internalApi.Value.PostPrompts(model) : _api.Value.PostPrompts(model);
        }

        /// <summary>
        /// pollingPeriod is passed through unchanged to either backend. As with the other local
        /// queries, lastId precedes the practitioner id in the context call.
        /// </summary>
        public List<MedicationModel> GetRepeatPrescriptions(int practionerId, int lastId, int pollingPeriod, int count)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetRepeatPrescriptions(practionerId, lastId, pollingPeriod, count);
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    var results = context.GetRepeatPrescriptions(lastId, practionerId, pollingPeriod, count);

                    if (results != null && results.Any() && _settings.PracticePackage.ToLowerInvariant() == Constants.PracticeSoftware.MedicalDirector)
                    {
                        try
                        {
                            context.GetDrugs(results);
                        }
                        catch (Exception ex)
                        {
                            // The exception is reported rather than rethrown, so repeat
                            // prescriptions are returned even when the drug lookup fails.
                            OnStatusChanged(ex);
                        }
                    }

                    return results;
                }
            }
        }

        /// <summary>
        /// The token reaches the chosen client. Its default, an empty token, never signals
        /// cancellation.
        /// </summary>
        public ReportModel GetReport(int reportId, int practitionerID, bool phnUser, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _settings.UseApiService ? _internalApi.Value.GetReport(reportId, practitionerID, phnUser, cancellationToken) : _api.Value.GetReport(reportId, practitionerID, phnUser, cancellationToken);
        }

        public List<ReportModel> GetReports()
        {
            return _settings.UseApiService ? _internalApi.Value.GetReports() : _api.Value.GetReports();
        }

        public List<TemplateModel> GetTemplates()
        {
            return _settings.UseApiService ? _internalApi.Value.GetTemplates() : _api.Value.GetTemplates();
        }

        public List<AlertOptOutDetailModel> GetUserAlertOptOuts(int practitionerId)
        {
            return _settings.UseApiService ? _internalApi.Value.GetAlertOptOuts(practitionerId) : _api.Value.GetAlertOptOuts(practitionerId);
        }

        public List<PromptOptOutDetailModel> GetUserPromptOptOuts(int practitionerId)
        {
            return _settings.UseApiService ? _internalApi.Value.GetPromptOptOuts(practitionerId) : _api.Value.GetPromptOptOuts(practitionerId);
        }

        /// <summary>
        /// The token is used only on the database path. With the API service the version is fetched
        /// synchronously, and the method completes without awaiting anything.
        /// </summary>
        public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
        {
            if (_settings.UseApiService)
            {
                return _internalApi.Value.GetPracticeVersion();
            }
            else
            {
                using (var context = GetDatabaseContext())
                {
                    // The await inside using keeps the context open until the query finishes.
                    // ConfigureAwait(false) lets the rest of the method continue without returning
                    // to the caller's synchronization context.
                    return await context.GetVersionAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public void PromptAction(ActionPromptModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            // The prompt ids are joined with ", ", so ids 3 and 7 appear as "Prompts: 3, 7" in the
            // status text.
            OnStatusChanged(string.Format("Sending Prompts Action: Staff: {0}, Patient: {1}, Action: {2}, Prompts: {3}", model.StaffId, model.EncryptedId, model.ActionId, string.Join(", ", model.PromptIds)));

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionPrompt(model);
            }
            else
            {
                _api.Value.PostActionPrompt(model);
            }
        }

        public void PromptCommentAction(ActionPromptCommentModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionPromptComment(model);
            }
            else
            {
                _api.Value.PostActionPromptComment(model);
            }
        }

        public void PromptUrlAction(ActionPromptUrlModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionPromptUrl(model);
            }
            else
            {
                _api.Value.PostActionPromptUrl(model);
            }
        }

        public void RecordDesktopDetail(AuditDesktopModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostAuditDesktop(model);
            }
            else
            {
                _api.Value.PostAuditDesktop(model);
            }
        }

        /// <summary>
        /// Posts free-text feedback. Both arguments must be non-empty.
        /// </summary>
        public void RecordFeedback(string subject, string feedback)
        {
            // Empty strings are rejected too, yet still reported as ArgumentNullException.
            if (string.IsNullOrEmpty(subject)) throw new ArgumentNullException("subject");
            if (string.IsNullOrEmpty(feedback)) throw new ArgumentNullException("feedback");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostFeedback(subject, feedback);
            }
            else
            {
                _api.Value.PostFeedback(subject, feedback);
            }
        }

        /// <summary>
        /// Posts a report response action, following the same null check and routing as the other
        /// action methods.
        /// </summary>
        public void ReportResponseAction(ActionReportModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PostActionReport(model);
            }
            else
            {
                _api.Value.PostActionReport(model);
            }
        }

        /// <summary>
        /// One PatientOptOutModel type serves three endpoints: this link-data put, SetPatientOptOut
        /// and SetPatientSecondaryUsage. The method chosen decides which setting the model updates.
        /// </summary>
        public void SetPatientLinkMyData(PatientOptOutModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PutPatientLinkData(model);
            }
            else
            {
                _api.Value.PutPatientLinkData(model);
            }
        }

        public void SetPatientOptOut(PatientOptOutModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PutPatientOptOut(model);
            }
            else
            {
                _api.Value.PutPatientOptOut(model);
            }
        }

        public void SetPatientSecondaryUsage(PatientOptOutModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PutPatientSecondaryUsage(model);
            }
            else
            {
                _api.Value.PutPatientSecondaryUsage(model);
            }
        }

        /// <summary>
        /// Stores a practitioner's alert opt-out. GetUserAlertOptOuts reads these back.
        /// </summary>
        public void SetUserAlertOptOut(AlertOptOutModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PutAlertOptOut(model);
            }
            else
            {
                _api.Value.PutAlertOptOut(model);
            }
        }

        /// <summary>
        /// Stores a practitioner's prompt opt-out. GetUserPromptOptOuts reads these back.
        /// </summary>
        public void SetUserPromptOptOut(PromptOptOutModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PutPromptOptOut(model);
            }
            else
            {
                _api.Value.PutPromptOptOut(model);
            }
        }

        /// <summary>
        /// Sends a batch of patient report statuses via PutPatientsStatuses on the chosen client.
        /// </summary>
        public void UpdatePatientStatuses(PatientReportStatusModel model)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (_settings.UseApiService)
            {
                _internalApi.Value.PutPatientsStatuses(model);
            }
            else
            {
                _api.Value.PutPatientsStatuses(model);
            }
        }

        /// <summary>
        /// Pushes new settings only into clients already built. A client built later still uses the
        /// DesktopSettings captured by the constructor, and _settings, and so the backend choice,
        /// stays unchanged.
        /// </summary>
        public void UpdateSettings(IAppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            // IsValueCreated is checked first so that updating settings never forces a client into
            // existence.
            if (_api.IsValueCreated)
                _api.Value.UpdateSettings(settings);
            if (_internalApi.IsValueCreated)
                _internalApi.Value.UpdateSettings(settings);
        }
    }
}
