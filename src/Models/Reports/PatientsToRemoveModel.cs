/*
 * Holds a patient id with an integer status code and a string status code.
 */
namespace LanraTec.Models.Reports
{
    public class PatientsToRemoveModel
    {
        public int BPStatusCode { get; set; }

        public string MDStatusCode { get; set; }

        public int PatientID { get; set; }
    }
}
