/*
 * Fetches a report through the lazily created DesktopService and fills in the HTML elements
 * carrying data-ps markers. Patient ids in square brackets are decrypted in parallel first. Marker
 * nodes are then grouped by patient or practitioner id, the people are loaded from the local
 * database, and their names or phone numbers are written into the nodes. For disabled patients,
 * the element two levels above one of their nodes is removed, and their status codes are sent back
 * under encrypted ids. Progress and errors go through OnStatusChanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanraTec.Common.Encryption;
using LanraTec.Common.Status;
using LanraTec.Models.Data;
using LanraTec.Models.Patients;
using LanraTec.Models.Reports;

using HtmlAgilityPack;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTec.Common.Services
{
    public class ReportsService : LanraTec.Common.Status.BaseStatusClass
    {
        /// <summary>
        /// Lazy, so the DesktopService is only created on the first call that needs it.
        /// </summary>
        private readonly System.Lazy<DesktopService> _desktop;
        /// <summary>
        /// Lower-cased once here, then compared with the PracticeSoftware constants to choose which
        /// status code is sent for removed patients.
        /// </summary>
        private readonly string _package;
        /// <summary>
        /// Not readonly. UpdatePractitionerID changes it for every later GetReport call.
        /// </summary>
        private int _practitionerId;
        private readonly bool _phnUser;

        /// <summary>
        /// Captures the text between the first pair of square brackets, non-greedily. For example,
        /// "patient[abc]" gives "abc" in group 1. The Groups.Count checks below rely on this single
        /// capture group.
        /// </summary>
        private readonly Regex _idregex = new Regex(@"\[(.*?)\]");

        public ReportsService(System.Lazy<DesktopService> desktop, 
            LanraTec.Common.Settings.DesktopSettings practiceSettings, 
            LanraTec.Common.Settings.PractitionerSettings practionerSettings)
        {
            _desktop = desktop;
            if (practiceSettings == null) throw new System.ArgumentNullException("practiceSettings");
            if (practionerSettings == null) throw new System.ArgumentNullException("practionerSettings");

            this._practitionerId = practionerSettings.PractitionerId;
            _phnUser = practiceSettings.PHNUser;
            // A null PracticePackage throws NullReferenceException here.
            _package = practiceSettings.PracticePackage.ToLowerInvariant();
        }

        /// <summary>
        /// A null services argument throws NullReferenceException before the argument checks run.
        /// </summary>
        public ReportsService(LanraTec.Common.Services.ApplicationServices services) :
            this(services.Desktop, services.DesktopSettings, services.PractitionerSettings)
        {
            
        }

        public void UpdatePractitionerID(int practitionerID)
        {
            _practitionerId = practitionerID;
        }

        /// <summary>
        /// Called on every return path of ProcessContent after the HTML is parsed. It removes all
        /// data-ps markers and writes the whole document back to report.Content, so the returned
        /// content never keeps the markers.
        /// </summary>
        static void FinaliseReport(HtmlAgilityPack.HtmlDocument html, LanraTec.Models.Reports.ReportModel report)
        {
            //strip out data-ps attributes that are no longer needed
            HtmlNodeCollection nodesToProcess = html.DocumentNode.SelectNodes("//*[@data-ps]");

            // HtmlAgilityPack returns null rather than an empty collection when nothing matches.
            if (nodesToProcess != null)
            {
                foreach (var node in nodesToProcess)
                {
                    HtmlAttribute attribute = node.Attributes["data-ps"];
                    if (attribute != null)
                        attribute.Remove();
                }
            }

            report.Content = html.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Nothing is awaited, so the work runs synchronously and the returned task is already
        /// complete. Any failure is reported and then rethrown.
        /// </summary>
        public async Task<LanraTec.Models.Reports.ReportModel> GetReportAsync(int reportId, CancellationToken cancellationToken)
        {
            try
            {
                OnStatusChanged("Analysing and retrieving report data, please wait...");

                int maxRetries = 6;
                int tries = 0;

                LanraTec.Models.Reports.ReportModel report = null;

                do
                {
                    try
                    {
                        report =  _desktop.Value.GetReport(reportId, _practitionerId, _phnUser, cancellationToken);
                        // Setting tries to the maximum ends the loop even when GetReport returned
                        // null, so a null result is not retried. Only exceptions are retried, up
                        // to 6 calls in all with no delay between them; a cancellation is not
                        // retried, and the sixth failure is thrown.
                        tries = maxRetries;
                    }
                    catch (Exception ex)
                    {
                        // A cancelled token throws OperationCanceledException, which the outer
                        // catch reports and rethrows.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (++tries == maxRetries)
                            throw;
                        // Each failure before the sixth is reported and the loop tries again.
                        OnStatusChanged(ex);
                    }
                } while (report == null && tries < maxRetries);

                // A null report is returned without processing, but the completion message is
                // still sent.
                if (report != null)
                {
                    OnStatusChanged(string.Format("Processing report {0} for practitioner {1}", reportId, _practitionerId));

                    ProcessContent(report);
                }

                OnStatusChanged(string.Format("Completed processing report {0} for practitioner {1}", reportId, _practitionerId));

                return report;
            }
            catch (Exception ex)
            {
                OnStatusChanged(ex);
                throw;
            }
        }

        /// <summary>
        /// Only the Id is used. The model passed in is not updated here; the caller gets the model
        /// fetched by the other overload.
        /// </summary>
        public async Task<LanraTec.Models.Reports.ReportModel> GetReportAsync(LanraTec.Models.Reports.ReportModel report, CancellationToken cancellationToken)
        {
            if(report == null) throw new System.ArgumentNullException("report");
            return await GetReportAsync(report.Id, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the reports as fetched, without running ProcessContent on them.
        /// </summary>
        public List<LanraTec.Models.Reports.ReportModel> GetReports()
        {
            return _desktop.Value.GetReports();
        }

        /// <summary>
        /// Rewrites report.Content in place. Any exception is reported and rethrown, so the report
        /// is not returned to GetReportAsync's caller.
        /// </summary>
        private void ProcessContent(LanraTec.Models.Reports.ReportModel report)
        {
            List<PatientsToRemoveModel> patientsToRemove = new List<PatientsToRemoveModel>();

            try
            {
                // Empty content is left untouched and FinaliseReport is not called.
                if (string.IsNullOrEmpty(report.Content))
                {
                    return;
                }

                HtmlAgilityPack.HtmlDocument html = new HtmlAgilityPack.HtmlDocument();
                html.LoadHtml(report.Content);

                //identify which part of the report to update
                HtmlNodeCollection nodesToProcess = html.DocumentNode.SelectNodes("//*[@data-ps]");

                if (nodesToProcess == null || !nodesToProcess.Any()) 
                {
                    FinaliseReport(html, report);
                    return;
                }

                List<int> patient_ids = new List<int>();
                List<int> practitioner_ids = new List<int>();

                // Keyed by the decrypted numeric id. Each bag holds every marker node for that id,
                // and the maps are later read from Parallel.ForEach workers.
                ConcurrentDictionary<int, ConcurrentBag<HtmlNode>> patientNodes = new ConcurrentDictionary<int, ConcurrentBag<HtmlNode>>();
                ConcurrentDictionary<int, ConcurrentBag<HtmlNode>> practitionerNodes = new ConcurrentDictionary<int, ConcurrentBag<HtmlNode>>();

                // Divides the marker count by three, so 12 marked nodes are reported as 4
                // patients.
                OnStatusChanged(string.Format("Re-identifying patient details for {0} patients", nodesToProcess.Count/3));

                // Started and waited on at once. Decryption must finish before the loop below,
                // because int.Parse would throw on the still-encrypted bracket text.
                Task decryptTask = new Task(() => { DecryptPatientNodes(nodesToProcess); });
                decryptTask.Start();

                Task.WaitAll(new[] { decryptTask });

                foreach (var node in nodesToProcess)
                {
                    HtmlAttribute attribute = node.Attributes["data-ps"];
                    if (attribute != null)
                    {
                        // This test ignores case, but the branches below do not. A value starting
                        // with "Patient" passes here, matches neither branch and is skipped.
                        if (attribute.Value.StartsWith("patient", StringComparison.InvariantCultureIgnoreCase) ||
                            attribute.Value.StartsWith("practitioner", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Match m = _idregex.Match(attribute.Value);

                            if (m.Groups.Count == 2) 
                            {
                                if (attribute.Value.StartsWith("patient"))
                                {
                                    // Patient ids use int.Parse, so non-numeric bracket text
                                    // throws into the outer catch. Practitioner ids below use
                                    // TryParse instead.
                                    int patientID = int.Parse(m.Groups[1].Value);

                                    if (!patientNodes.ContainsKey(patientID))
                                    {
                                        patientNodes.TryAdd(patientID, new ConcurrentBag<HtmlNode>() { node });
                                    }
                                    else
                                    {
                                       patientNodes.First(x => x.Key == patientID).Value.Add(node);
                                    }

                                    // Collects duplicates when a patient has several markers; they
                                    // are removed with Distinct before the lookup.
                                    patient_ids.Add(patientID);
                                }
                                else
                                    if (attribute.Value.StartsWith("practitioner"))
                                    {
                                        int practitionerID;

                                        // Non-numeric, zero or negative practitioner ids are
                                        // skipped, so those nodes keep their original content.
                                        if (int.TryParse(m.Groups[1].Value, out practitionerID))
                                        {
                                            if (practitionerID > 0)
                                            {
                                                practitioner_ids.Add(practitionerID);

                                                if (!practitionerNodes.ContainsKey(practitionerID))
                                                {
                                                    practitionerNodes.TryAdd(practitionerID, new ConcurrentBag<HtmlNode>() { node });
                                                }
                                                else
                                                {
                                                    practitionerNodes.First(x => x.Key == practitionerID).Value.Add(node);
                                                }
                                            }
                                        }
                                    }
                            }
                        }
                    }
                }

                // Reached when every marker was some other kind or failed the checks above.
                if (!patient_ids.Any() && !practitioner_ids.Any())
                {
                    FinaliseReport(html, report);
                    return;
                }

                patient_ids = patient_ids.Distinct().ToList();

                //get patients from our database
                OnStatusChanged("Retrieving patient details from local database");

                List<PatientModel> patients = _desktop.Value.GetPatients(patient_ids);

                practitioner_ids = practitioner_ids.Distinct().ToList();

                List<PractitionerModel> practitioners = _desktop.Value.GetPractitioners(practitioner_ids);

                // Each marker node sits in at most one of the two maps, so the two tasks below
                // edit different nodes.
                if (!patients.Any() && !practitioners.Any())
                {
                    FinaliseReport(html, report);
                    return;
                }

                //process nodes

                Task patientsTask = new Task(() => { patientsToRemove = UpdatePatients(patientNodes, patients); });
                // The lambda reassigns patientsToRemove. The value is read only after WaitAll has
                // returned.
                patientsTask.Start();

                Task practitionersTask = new Task(() => { UpdatePractitioners(practitionerNodes, practitioners); });
                practitionersTask.Start();

                Task.WaitAll(new[] { patientsTask, practitionersTask });

                //remove any nodes that are physically linked to patients that must be removed
                if (patientsToRemove.Any())
                {
                   List<HtmlNode> rows = new List<HtmlNode>();

                    foreach (var patient in patientsToRemove)
                    {
                        try
                        {
                            // Every entry came from a key of patientNodes, so First finds it.
                            ConcurrentBag<HtmlNode> nodes = patientNodes.First(x => x.Key == patient.PatientID).Value;

                            if (nodes != null)
                            {
                                // ConcurrentBag has no fixed order, so any of the patient's nodes
                                // may be chosen. A missing first parent throws
                                // NullReferenceException, which the empty catch swallows, and that
                                // patient's content then stays.
                                var parentNode = nodes.First().ParentNode.ParentNode;

                                if (parentNode != null)
                                {
                                    // The rows themselves are collected first and removed
                                    // afterwards, so removing one row does not disturb the parent
                                    // lookups for the others.
                                    rows.Add(parentNode);
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }
                    }

                    foreach (var item in rows)
                    {
                        try
                        {
                            // Each row is removed from its own parent, so the rows removed before
                            // it do not change which row goes.
                            item.Remove();

                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Finalised before the status update, which catches its own errors, so the content
                // is set whatever that update does.
                FinaliseReport(html, report);

                //process any patients where the status has changed
                ProcessPatientsWithUpdatedStatuses(report.Id, patientsToRemove);

            }
            catch (Exception ex)
            {
                OnStatusChanged(ex);
                throw;
            }
        }

        /// <summary>
        /// Errors are reported but not rethrown, so a failed status update does not stop the report
        /// being returned.
        /// </summary>
        private void ProcessPatientsWithUpdatedStatuses(int reportId, List<PatientsToRemoveModel> patientsToRemove)
        {
            if (!patientsToRemove.Any())
            {
                OnStatusChanged(string.Format("No patients to remove for report {0}.", reportId));
                return;
            }

            EncryptHelper enc = new EncryptHelper();

            try
            {
                PatientReportStatusModel status = new PatientReportStatusModel()
                {
                    ReportId = reportId,
                    Patients = new List<PatientStatusModel>()
                };

                foreach (var patient in patientsToRemove)
                {
                    // Under BestPractice, the BP code is sent as an invariant-culture string.
                    // Under MedicalDirector, the MD code is sent. Any other package sends an empty
                    // string.
                    status.Patients.Add(new PatientStatusModel()
                    {
                        EncryptedId = enc.EncryptInteger(patient.PatientID),
                        Status = _package == Constants.PracticeSoftware.BestPractice ?
                                patient.BPStatusCode.ToString(CultureInfo.InvariantCulture) :
                                    _package == Constants.PracticeSoftware.MedicalDirector ?
                                        patient.MDStatusCode : string.Empty
                    });
                }

                OnStatusChanged(string.Format("Sending {0} patients to remove for report {1}.", status.Patients.Count, reportId));

                _desktop.Value.UpdatePatientStatuses(status);
            }
            catch (Exception ex)
            {
                OnStatusChanged(ex);
            }
        }

        /// <summary>
        /// Rewrites the bracket text of patient markers from encrypted to plain integer ids,
        /// working in parallel.
        /// </summary>
        private void DecryptPatientNodes(HtmlNodeCollection nodes)
        {
            if (!nodes.Any()) return;

            // Keyed by encrypted text, so a patient with several markers is normally decrypted
            // once. ContainsKey and TryAdd are separate steps, so two threads can both decrypt the
            // same value, and TryAdd keeps a single entry.
            var cache = new ConcurrentDictionary<string, int>();
            EncryptHelper enc = new EncryptHelper();

            //decrypt patient nodes
            Parallel.ForEach(nodes, (node) =>
            {
                HtmlAttribute attribute = node.Attributes["data-ps"];

                if (attribute != null && attribute.Value.StartsWith("patient", StringComparison.InvariantCultureIgnoreCase))
                {
                    Match m = _idregex.Match(attribute.Value);

                    if (m.Groups.Count == 2)
                    {
                        if (attribute.Value.StartsWith("patient"))
                        {
                            string encrypted = m.Groups[1].Value;

                            int id = -1;
                            //decrypt patient number
                            if (!cache.ContainsKey(encrypted))
                            {
                                id = enc.DecryptInteger(encrypted);
                                cache.TryAdd(encrypted, id);
                            }
                            else
                            {
                                id = cache[encrypted];
                            }

                            // Replace swaps every occurrence of the encrypted text in the value.
                            // For example, "patient[abc]" becomes "patient[42]" when abc decrypts
                            // to 42.
                            attribute.Value = attribute.Value.Replace(encrypted, id.ToString());
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reads the node's first attribute, which is not necessarily data-ps. A value containing
        /// both words gets the name first and then the phone number; a node matching neither keeps
        /// its content.
        /// </summary>
        private void ProcessPatientNode(HtmlNode node, PatientModel patient)
        {
            if (node.Attributes.First().Value.Contains("PatientName"))
            {
                node.InnerHtml = patient.PatientName;
            }
            if (node.Attributes.First().Value.Contains("MobilePhone"))
            {
                node.InnerHtml = patient.MobilePhone;
            }
        }

        private void ProcessPractitionerNode(HtmlNode node, PractitionerModel practitioner)
        {
            // An option element always gets the practitioner's name, whatever its attributes say.
            if (node.OuterHtml.ToLower().Contains("<option"))
            {
                node.InnerHtml = practitioner.Name;
            }
            else if (node.Attributes.First().Value.Contains("Name"))
            {
                node.InnerHtml = practitioner.Name;
            }
        }

        /// <summary>
        /// Enabled patients get their nodes filled in. Disabled ones are collected for removal. Ids
        /// with no matching patient keep their original node content, and their markers are still
        /// stripped later.
        /// </summary>
        private List<PatientsToRemoveModel> UpdatePatients(ConcurrentDictionary<int, ConcurrentBag<HtmlNode>> patientNodes, List<PatientModel> patients)
        {
            // Progress<T> captures the SynchronizationContext current when it is constructed. Here
            // it is built inside the task started in ProcessContent, so reports are queued and may
            // arrive after this method returns.
            IProgress<string> progress = new Progress<string>(x => ReportProgress(x));

            List<PatientsToRemoveModel> patientsToRemove = new List<PatientsToRemoveModel>();

            Parallel.ForEach(patientNodes, (item) =>
            {
                PatientModel patient = patients.FirstOrDefault(x => x.Id == item.Key);

                if (patient != null)
                {
                    if (patient.Enabled)
                    {
                        progress.Report("Updating report for " + patient.PatientName);

                        foreach (var node in item.Value)
                        {
                            ProcessPatientNode(node, patient);
                        }
                    }
                    else
                    {
                        // List<T> is not thread-safe, and several Parallel.ForEach workers can add
                        // to it at once.
                        lock (patientsToRemove)
                        {
                            patientsToRemove.Add(new PatientsToRemoveModel()
                            {
                                PatientID = patient.Id,
                                BPStatusCode = patient.BPStatusCode,
                                MDStatusCode = patient.MDStatusCode
                            });
                        }
                    }
                }
            });

            return patientsToRemove;
        }

        private void ReportProgress(string message)
        {
            this.OnStatusChanged(StatusCategory.ScreenOnly, message);
        }

        /// <summary>
        /// Unlike UpdatePatients, this calls OnStatusChanged directly from the parallel workers.
        /// </summary>
        private void UpdatePractitioners(ConcurrentDictionary<int, ConcurrentBag<HtmlNode>> practitionerNodes, List<PractitionerModel> practitioners)
        {
            Parallel.ForEach(practitionerNodes, (item) =>
            {
                PractitionerModel practitioner = practitioners.FirstOrDefault(x => x.Id == item.Key);

                if (practitioner != null)
                {
                    OnStatusChanged(StatusCategory.ScreenOnly, "Updating report for " + practitioner.Name);

                    foreach (var node in item.Value)
                    {
                        ProcessPractitionerNode(node, practitioner);
                    }
                }
            });
        }
    }
}
