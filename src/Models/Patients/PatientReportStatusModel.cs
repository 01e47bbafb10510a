/*
 * Groups patient status entries under one report id, and the list starts null.
 */
using System.Collections.Generic;

namespace LanraTec.Models.Patients
{
    public class PatientReportStatusModel
    {
        public List<PatientStatusModel> Patients { get; set; }

        public int ReportId { get; set; }
    }
}
