using LanraTec.Models.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTec.Data.PracticeSoftware
{
    /// <summary>
    /// Reads the practice software's database. Paged reads return the rows after lastId in id
    /// order, at most count of them.
    /// </summary>
    public interface IPracticeSoftwareContext : IDisposable
    {
        List<ConsultationModel> GetConsultations(int lastId, int practitionerId, int count);

        ConsultationModel GetLastConsultation(int practitionerId);

        List<MedicationModel> GetPrescriptions(int lastId, int practitionerId, int count);

        /// <summary>
        /// Repeat prescriptions written within the last pollingPeriod milliseconds; 0 takes them
        /// all.
        /// </summary>
        List<MedicationModel> GetRepeatPrescriptions(int lastId, int practitionerId, int pollingPeriod, int count);

        MedicationModel GetLastPrescription(int practitionerId);

        DrugModel GetDrug(int drugNumber);

        /// <summary>
        /// Fills the Drug of each prescription from its drug number.
        /// </summary>
        void GetDrugs(List<MedicationModel> prescriptions);

        List<PatientModel> GetPatients(string search);

        List<PatientModel> GetPatients(List<int> ids);

        PractitionerModel GetPractitioner(int id);

        /// <summary>
        /// The id of the practitioner with that user name, or 0 when there is none.
        /// </summary>
        int GetPractitionerID(string name);

        List<PractitionerModel> GetPractitioners();

        List<PractitionerModel> GetPractitioners(List<int> ids);

        Task<string> GetVersionAsync(CancellationToken cancellationToken);
    }
}
