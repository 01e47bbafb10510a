/*
 * Per-practitioner preferences that ApplicationServices loads for every application except Setup:
 * alert and prompt polling, alert behaviour, telemetry opt-in, two last-seen IDs, and the current
 * practitioner's ID and name, which are updated when the registry watcher reports a change.
 */
namespace LanraTec.Common.Settings
{
    public class PractitionerSettings : ISettings
    {
        public bool AlertPlaySound { get; set; }

        public int AlertPollingCount { get; set; }

        public int AlertPollingPeriod { get; set; }

        public bool AlertPopToFront { get; set; }

        public int LastConsultationId { get; set; }

        public int LastPrescriptionId { get; set; }
        
        public int PractitionerId { get; set; }

        public string PractitionerName { get; set; }

        public int PromptPollingPeriod { get; set; }

        public bool Telemetry { get; set; }

        /// <summary>
        /// Shallow copy; all properties are value types or strings.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Default sets 2000 for alert polling and 10000 for prompt polling, with alerts set to
        /// play a sound and come to the front.
        /// </summary>
        public void Default()
        {
            AlertPlaySound = true;                        
            AlertPollingCount = 5;                        
            AlertPollingPeriod = 2000;                               
            AlertPopToFront = true;                       
                                                          
            LastConsultationId = 0;                       
            LastPrescriptionId = 0;
                                                          
            PractitionerId = 0;                           
            PractitionerName = string.Empty;
            PromptPollingPeriod = 10000;                  
            Telemetry = true;                             
        }

        /// <summary>
        /// Returns false only when both ID and name already match. ID 0 always stores an empty
        /// name: (0, "abc") sets ID 0 and name "", so repeating (0, "abc") no longer matches and
        /// returns true again.
        /// </summary>
        public bool UpdatePractitioner(int id, string name)
        {
            if (id == PractitionerId && name == PractitionerName)
                return false;

            PractitionerId = id;
            PractitionerName = id == 0 ? string.Empty : name;
            
            return true;
        }
    }
}
