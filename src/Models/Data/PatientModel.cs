/*
 * Receives each patient row from PracticeSoftwareContext, whose column aliases match these
 * property names one for one. PatientName is built in SQL from first names and surnames.
 */
using System;

namespace LanraTec.Models.Data
{
    public class PatientModel
    {
        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        /// <summary>
        /// An integer here, while MDStatusCode is a string.
        /// </summary>
        public int BPStatusCode { get; set; }

        /// <summary>
        /// Nullable, so a patient row with no date of birth keeps null here.
        /// </summary>
        public DateTime? DateOfBirth { get; set; }

        public bool Enabled { get; set; }

        public string FirstNames { get; set; }

        public string Gender { get; set; }

        public string HomePhone { get; set; }

        public int Id { get; set; }

        public string MDStatusCode { get; set; }

        public string MiddleNames { get; set; }

        public string MobilePhone { get; set; }

        public string PatientName { get; set; }

        public string Postcode { get; set; }

        public string State { get; set; }

        public string Suburb { get; set; }

        public string Surnames { get; set; }
    }
}
