/*
 * Wraps a list of encrypted patient id strings, which is null until assigned.
 */
using System.Collections.Generic;

namespace LanraTec.Models.Patients
{
    public class PatientEncryptedIdsModel
    {
        public List<string> EncryptedIds { get; set; }
    }
}
