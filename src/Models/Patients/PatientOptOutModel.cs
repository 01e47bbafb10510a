/*
 * Pairs an encrypted id with a single true or false value.
 */
namespace LanraTec.Models.Patients
{
    public class PatientOptOutModel
    {
        public string EncryptedId { get; set; }

        public bool Value { get; set; }
    }
}
