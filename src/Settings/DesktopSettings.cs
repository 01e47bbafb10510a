/*
 * Holds the Desktop settings that Json.NET persists: command timeouts, the encrypted connection,
 * environment, practice identity and a few feature switches. ApiUrl is computed from Environment.
 * PracticeID exists only in memory and is set after loading by UpdatePractice or UpdatePracticeID.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanraTec.Models.Core;
using LanraTec.Models.Enumerations;
using System;

namespace LanraTec.Common.Settings
{
    public class DesktopSettings : IAppSettings
    {
        /// <summary>
        /// Uses the same mapping as the other settings classes: Localhost goes to the local URL,
        /// Production, ProductionTest and unlisted values to production, and the rest to
        /// development.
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

        [JsonConverter(typeof(EncryptingJsonConverter))]
        public string Connection { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public CodeEnvironment Environment { get; set; }

        public string PracticeToken { get; set; }

        public string PracticeName { get; set; }

        public string PracticePackage { get; set; }

        public bool PHNUser { get; set; }

        public string HL7ImportFolder { get; set; }

        /// <summary>
        /// Not in the file and has a private setter, so it is 0 after loading until one of the
        /// update methods sets it.
        /// </summary>
        [JsonIgnore]
        public int PracticeID { get; private set; }

        [Obsolete("Terminal Services Site setting is obsolete.", true)]
        public bool TerminalServicesSite { get; set; }

        public bool UseApiService { get; set; }

        /// <summary>
        /// Shallow copy; all properties are value types, enums or strings.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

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
            PHNUser = false;
            UseApiService = false;
        }

        /// <summary>
        /// Returns false and changes nothing when practice is null or its token equals the stored
        /// one. Otherwise the ID is always taken, while Id 0 clears token, name and package. For
        /// example, Id 0 with token "abc" stores an empty token, so passing the same practice again
        /// compares "abc" with "" and updates again. A non-zero Id needs a non-null Software.
        /// </summary>
        public bool UpdatePractice(PracticeModel practice)
        {
            if (practice == null || practice.Token == PracticeToken)
                return false;

            PracticeID = practice.Id;
            PracticeToken = practice.Id == 0 ? string.Empty : practice.Token;
            PracticeName = practice.Id == 0 ? string.Empty : practice.Name;
            PracticePackage = practice.Id == 0 ? string.Empty : practice.Software.Name;
            return true;
        }

        public void UpdatePracticeID(int practiceID)
        {
            PracticeID = practiceID;
        }
    }
}
