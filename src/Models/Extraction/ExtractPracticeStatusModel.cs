/*
 * Holds a practice id, its extraction status text and a nullable last extract time.
 */
using System;

namespace LanraTec.Models.Extraction
{
    public class ExtractPracticeStatusModel
    {
        public DateTime? LastExtract { get; set; }

        public int PracticeId { get; set; }

        public string Status { get; set; }
    }
}
