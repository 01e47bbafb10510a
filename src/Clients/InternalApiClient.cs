/*
 * Adds retrieval calls for consultations, prescriptions, patients and practitioners on top of
 * ApiClient, reusing its HttpClient and JsonOptions. These calls therefore share its base address,
 * token header, timeout and camelCase JSON, and a rebuild by UpdateSettings affects them too. Each
 * call validates numeric arguments locally, sends a GET with values in the path (or a POST whose
 * body is a JSON array of ids), blocks for the result, throws on a non-success status and
 * deserializes the body. The paged calls take a last-seen id and a count so a caller can poll for
 * records after the last one received.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using LanraTec.Common.Services;
using LanraTec.Common.Settings;
using LanraTec.Models.Data;

namespace LanraTec.Common.Clients
{
    /// <summary>
    /// Has no state of its own; all connection and serializer state lives in the base class.
    /// </summary>
    public class InternalApiClient : ApiClient
    {
        #region Constructors

        /// <summary>
        /// The base constructor builds the client and JSON options, so the calls below can be used
        /// straight after construction.
        /// </summary>
        public InternalApiClient(ApplicationInformation application, IAppSettings settings) : base(application, settings) { }

        #endregion

        #region Retrieval Api Calls

        /// <summary>
        /// lastId may be 0 but not negative, and count must be at least 1; practitioner 4, lastId 0
        /// and the default count give "consultations/4/0/5".
        /// </summary>
        public List<ConsultationModel> GetConsultations(int practitionerId, int lastId, int count = 5)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            if (lastId < 0)
                throw new ArgumentOutOfRangeException("lastId");

            if (count < 1)
                throw new ArgumentOutOfRangeException("count");

            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri($"consultations/{practitionerId}/{lastId}/{count}", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<List<ConsultationModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public ConsultationModel GetLastConsultation(int practitionerId)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            // The path uses the singular "consultation" here, unlike the plural list path above.
            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri($"consultation/last/{practitionerId}", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<ConsultationModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public MedicationModel GetLastPrescription(int practitionerId)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri($"prescriptions/last/{practitionerId}", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<MedicationModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// The search text is URL-encoded into a single path segment, so "Ann Lee" becomes
        /// "patients/Ann+Lee".
        /// </summary>
        public List<PatientModel> GetPatients(string search)
        {
            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri("patients/" + WebUtility.UrlEncode(search), System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<List<PatientModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// Same result type as the search overload, but the ids are posted as a JSON array body
        /// (for example [1,2,3]) to "patients".
        /// </summary>
        public List<PatientModel> GetPatients(IEnumerable<int> ids)
        {
            using (System.Net.Http.StringContent body = GetJsonContent(ids))
            {
                System.Net.Http.HttpResponseMessage response = HttpClient.PostAsync(new System.Uri("patients", System.UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<List<PatientModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        /// <summary>
        /// Returns the raw body of "practice/ping" as text, without JSON parsing.
        /// </summary>
        public string GetPracticeVersion()
        {
            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri("practice/ping", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return response.Content.ReadAsStringAsync().Result;
        }

        public PractitionerModel GetPractitioner(int practitionerId)
        {
            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri($"practitioners/{practitionerId}", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<PractitionerModel>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// The name is URL-encoded into the path, and the response body must be a bare JSON number,
        /// which becomes the returned id.
        /// </summary>
        public int GetPractitionerId(string practitionerName)
        {
            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri("practitioners/search/" + WebUtility.UrlEncode(practitionerName), System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<int>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        public List<PractitionerModel> GetPractitioners()
        {
            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri("practitioners", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<List<PractitionerModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// Shares the "practitioners" path with the parameterless overload but uses POST with a
        /// JSON array of ids to fetch only those practitioners.
        /// </summary>
        public List<PractitionerModel> GetPractitioners(IEnumerable<int> ids)
        {
            using (System.Net.Http.StringContent body = GetJsonContent(ids))
            {
                System.Net.Http.HttpResponseMessage response = HttpClient.PostAsync(new System.Uri("practitioners", System.UriKind.Relative), body).Result;
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<List<PractitionerModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
            }
        }

        /// <summary>
        /// Paged in the same way as GetConsultations; for example practitioner 4, lastId 120 and
        /// count 10 request "prescriptions/4/120/10".
        /// </summary>
        public List<MedicationModel> GetPrescriptions(int practitionerId, int lastId, int count = 5)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            if (lastId < 0)
                throw new ArgumentOutOfRangeException("lastId");

            if (count < 1)
                throw new ArgumentOutOfRangeException("count");

            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri($"prescriptions/{practitionerId}/{lastId}/{count}", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<List<MedicationModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        /// <summary>
        /// Adds pollingPeriod to the path before count; it may be 0 but not negative, so (4, 0, 30)
        /// with the default count requests "prescriptions/repeats/4/0/30/5".
        /// </summary>
        public List<MedicationModel> GetRepeatPrescriptions(int practitionerId, int lastId, int pollingPeriod, int count = 5)
        {
            if (practitionerId < 1)
                throw new ArgumentOutOfRangeException("practitionerId");

            if (lastId < 0)
                throw new ArgumentOutOfRangeException("lastId");

            if (pollingPeriod < 0)
                throw new ArgumentOutOfRangeException("pollingPeriod");

            if (count < 1)
                throw new ArgumentOutOfRangeException("count");

            System.Net.Http.HttpResponseMessage response = HttpClient.GetAsync(new System.Uri($"prescriptions/repeats/{practitionerId}/{lastId}/{pollingPeriod}/{count}", System.UriKind.Relative)).Result;
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<List<MedicationModel>>(response.Content.ReadAsStringAsync().Result, JsonOptions);
        }

        #endregion
    }
}
