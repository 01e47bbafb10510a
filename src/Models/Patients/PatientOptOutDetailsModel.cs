/*
 * Holds one encrypted id with three flags: opt-out, data linking and secondary usage.
 */
namespace LanraTec.Models.Patients
{
    public class PatientOptOutDetailsModel
    {
        public string EncryptedId { get; set; }

        public bool LinkMyData { get; set; }

        public bool OptOut { get; set; }

        public bool SecondaryUsage { get; set; }
    }
}
