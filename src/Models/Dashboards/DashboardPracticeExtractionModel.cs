/*
 * Holds three plain integer counts: consultations, patients and prescriptions.
 */
namespace LanraTec.Models.Dashboards
{
    public class DashboardPracticeExtractionModel
    {
        public int Consultations { get; set; }

        public int Patients { get; set; }

        public int Prescriptions { get; set; }
    }
}
