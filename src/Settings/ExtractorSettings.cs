/*
 * Holds the Extractor settings that Json.NET persists; ApplicationServices also loads them for
 * Setup and the Updater. They cover command timeouts, the encrypted connection, environment,
 * practice identity, polling periods and record counts for normal and first runs, the quiet hours,
 * query logging, a set of Last…ID counters and LastTimeUpToDate. PracticeID is kept only in the
 * private _practiceID field, which is not serialised and is set through UpdatePractice or
 * UpdatePracticeID. Default resets every counter to 0 and LastTimeUpToDate to null, together with
 * the other starting values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanraTec.Models.Core;
using LanraTec.Models.Enumerations;
using System;

namespace LanraTec.Common.Settings
{
    public class ExtractorSettings : IAppSettings
    {
        /// <summary>
        /// Same mapping as the other settings classes: Localhost goes to the local URL, Production,
        /// ProductionTest and unlisted values to production, and the rest to development.
        /// JsonIgnore keeps it out of the file.
        /// </summary>
        [JsonIgnore]
        public Uri ApiUrl
        {
            get
            {
                switch (Environment)
                {
                    case CodeEnvironment.Development:
                    case CodeEnvironment.Live:
                    case CodeEnvironment.LiveTest:
                        return Constants.Api.DevelopmentUrl;
                    case CodeEnvironment.Localhost:
                        return Constants.Api.LocalDevelopmentUrl;
                    case CodeEnvironment.Production:
                    case CodeEnvironment.ProductionTest:
                        return Constants.Api.ProductionUrl;
                    default:
                        return Constants.Api.ProductionUrl;
                }
            }
        }

        public int CommandTimeout { get; set; }

        public int CommandTimeoutFirstRun { get; set; }

        public int CommandTimeoutMaximum { get; set; }

        /// <summary>
        /// Encrypted on write and decrypted on read by EncryptingJsonConverter; a value that cannot
        /// be decrypted loads as an empty string.
        /// </summary>
        [JsonConverter(typeof(EncryptingJsonConverter))]
        public string Connection { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public CodeEnvironment Environment { get; set; }

        /// <summary>
        /// Obsolete with error set to true, so any code that reads or writes this property fails to
        /// compile.
        /// </summary>
        [Obsolete("Terminal Services Site setting is obsolete.", true)]
        public bool TerminalServicesSite { get; set; }

        public string PracticeToken { get; set; }

        public string PracticeName { get; set; }

        public string PracticePackage { get; set; }

        /// <summary>
        /// Default sets 300 here and 600 for message polling.
        /// </summary>
        public int CheckForUpdatePollingPeriod { get; set; }

        public int MessagePollingPollingPeriod { get; set; }

        /// <summary>
        /// Default sets 20 for normal runs and 30 for the first run.
        /// </summary>
        public int ExtractPollingPeriod { get; set; }

        public int ExtractFirstRunPollingPeriod { get; set; }

        /// <summary>
        /// Default sets 10 records for normal runs and 20 for the first run.
        /// </summary>
        public int ExtractRecordCount { get; set; }

        /// <summary>
        /// Default sets the start to 20 and the end to 6, a start later than the end.
        /// </summary>
        public int ExtractQuietStartHour { get; set; }

        public int ExtractQuietEndHour { get; set; }

        public int ExtractFirstRunRecordCount { get; set; }

        public bool LogQueries { get; set; }

        public string HL7ImportFolder { get; set; }

        /// <summary>
        /// Each Last…ID below is a plain int saved with the file and set to 0 by Default.
        /// </summary>
        public int LastPatientID { get; set; }

        public int LastStaffID { get; set; }

        public int LastAllergicReactionRecordID { get; set; }

        public int LastAppointmentDateID { get; set; }

        public int LastClinicalHistoryID { get; set; }

        public int LastConsultationID { get; set; }

        public int LastDocumentID { get; set; }

        public int LastImmunisationID { get; set; }

        public int LastMBSBilledRecordID { get; set; }

        public int LastMedicationID { get; set; }

        public int LastObservationID { get; set; }

        public int LastPatientLifestyleID { get; set; }

        public int LastPatientVisitID { get; set; }

        public int LastPathologyRequestID { get; set; }

        public int LastPathologyResultID { get; set; }

        public int LastPregnancyID { get; set; }

        public int LastPrescriptionID { get; set; }

        public int LastVisitReasonID { get; set; }

        public int LastPapSmearID { get; set; }

        public int LastBirthID { get; set; }

        /// <summary>
        /// Nullable, so a file without this value loads as null; Default also sets it to null.
        /// </summary>
        public DateTime? LastTimeUpToDate { get; set; }

        /// <summary>
        /// Backing field for the get-only PracticeID. Only the two update methods write it, and it
        /// is not serialised, so it is 0 after loading.
        /// </summary>
        private int _practiceID;
        [JsonIgnore]
        public int PracticeID
        {
            get { return _practiceID; }
        }

        /// <summary>
        /// Shallow copy; every property is a value type, a nullable DateTime, an enum or a string.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Sets the starting values for a new settings file, including zero for every counter.
        /// </summary>
        public void Default()
        {
            CommandTimeout = 300;                     
            CommandTimeoutFirstRun = 900;             
            CommandTimeoutMaximum = 2400;             
                                                      
            Connection = string.Empty;                
            Environment = CodeEnvironment.Production; 
                                                      
            PracticeToken = ""; 
            PracticeName = string.Empty;
            PracticePackage = string.Empty;

            LastPatientID = 0;
            LastStaffID = 0;
            LastAllergicReactionRecordID = 0;                               
            LastAppointmentDateID = 0;                                      
            LastClinicalHistoryID = 0;                                      
            LastConsultationID = 0;                                         
            LastDocumentID = 0;                                             
            LastImmunisationID = 0;                                         
            LastMBSBilledRecordID = 0;                                      
            LastMedicationID = 0;                                            
            LastObservationID = 0;                                          
            LastPatientLifestyleID = 0;                                     
            LastPatientVisitID = 0;                                         
            LastPathologyRequestID = 0;                                     
            LastPathologyResultID = 0;                                      
            LastPregnancyID = 0;                                            
            LastPrescriptionID = 0;                                        
            LastVisitReasonID = 0;                                          
            LastPapSmearID = 0;                                             
            LastBirthID = 0;                                                

            MessagePollingPollingPeriod = 600;                        
            CheckForUpdatePollingPeriod = 300;                        
            ExtractPollingPeriod = 20;                                
            ExtractFirstRunPollingPeriod = 30;                                 
            ExtractRecordCount = 10;                                
            ExtractFirstRunRecordCount = 20;                  
            ExtractQuietStartHour = 20;               
            ExtractQuietEndHour = 6;                                 
            LogQueries = false;                      
            HL7ImportFolder = string.Empty;

            LastTimeUpToDate = null;
        }

        /// <summary>
        /// Returns false when practice is null or its token equals the stored one. For example, a
        /// practice with Id 12 and a new token copies its token, name and Software.Name, and the
        /// same practice passed again returns false. Id 0 stores ID 0 and clears the other three
        /// fields.
        /// </summary>
        public bool UpdatePractice(PracticeModel practice)
        {
            if (practice == null || practice.Token == PracticeToken)
                return false;

            _practiceID = practice.Id;
            PracticeToken = practice.Id == 0 ? string.Empty : practice.Token;
            PracticeName = practice.Id == 0 ? string.Empty : practice.Name;
            PracticePackage = practice.Id == 0 ? string.Empty : practice.Software.Name;
            return true;
        }

        /// <summary>
        /// Sets only the in-memory ID; token, name and package are left as they are.
        /// </summary>
        public void UpdatePracticeID(int practiceID)
        {
            _practiceID = practiceID;
        }
    }
}
