/*
 * Pairs an encrypted patient id with a status string.
 */
namespace LanraTec.Models.Patients
{
    public class PatientStatusModel
    {
        public string EncryptedId { get; set; }

        public string Status { get; set; }
    }
}
