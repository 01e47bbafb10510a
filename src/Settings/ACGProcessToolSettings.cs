/*
 * Holds the ACG process tool settings that Json.NET persists: command timeouts, input and output
 * file paths, the formats, batch and licence locations, practice identity and the target
 * environment. Connection passes through EncryptingJsonConverter, so it is stored encrypted and
 * read back as plain text. Environment is stored by name, and ApiUrl is computed from it and never
 * serialised.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanraTec.Models.Core;
using LanraTec.Models.Enumerations;
using System;

namespace LanraTec.Common.Settings
{
    public class ACGProcessToolSettings : IAppSettings
    {
        /// <summary>
        /// Localhost maps to the local development URL. Production, ProductionTest and any unlisted
        /// value map to the production URL, and the remaining listed values map to the development
        /// URL. JsonIgnore keeps it out of the file, so it always follows Environment.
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

        /// <summary>
        /// Default sets 300 here, 900 for the first run and 2400 for the maximum.
        /// </summary>
        public int CommandTimeout { get; set; }

        public int CommandTimeoutFirstRun { get; set; }

        public int CommandTimeoutMaximum { get; set; }

        public string InputFile1Name { get; set; }  

        public string InputFile2Name { get; set; }

        public string InputFile3Name { get; set; }

        public string InputFile4Name { get; set; }

        public string OutputFileName { get; set; }

        public string FormatsFileFolder { get; set; }

        public string BatchFileName { get; set; }

        public int CleanupFiles { get; set; }

        public string LicenceFile { get; set; }     
        
        /// <summary>
        /// Stored as base64 text of the IV followed by the AES ciphertext; an empty value is
        /// written as JSON null.
        /// </summary>
        [JsonConverter(typeof(EncryptingJsonConverter))]
        public string Connection { get; set; }

        /// <summary>
        /// Written as the enum member name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CodeEnvironment Environment { get; set; }

        /// <summary>
        /// Obsolete with error set to true, so any code that reads or writes this property fails to
        /// compile.
        /// </summary>
        [Obsolete("Terminal Services Site setting is obsolete.", true)]
        public bool TerminalServicesSite { get; set; }

        public string HL7ImportFolder { get; set; } 

        public string PracticeToken { get; set; }

        public string PracticeName { get; set; }

        public string PracticePackage { get; set; }

        /// <summary>
        /// Always -1 for this tool, whatever practice details are stored.
        /// </summary>
        public int PracticeID => -1;

        /// <summary>
        /// Shallow copy; every property is a value type, an enum or an immutable string, so the
        /// copy does not share mutable state with the source.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Sets the starting values for a new settings file; HL7ImportFolder is left as it is.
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

            CleanupFiles = 0;

            InputFile1Name = @"C:\LanraTec\ACG\Inputs\ACGFile1.csv";
            InputFile2Name = @"C:\LanraTec\ACG\Inputs\ACGFile2.csv";
            InputFile3Name = @"C:\LanraTec\ACG\Inputs\ACGFile3.csv";
            InputFile4Name = @"C:\LanraTec\ACG\Inputs\ACGFile4.csv";

            OutputFileName = @"C:\LanraTec\ACG\Results\ACGPatientTemp.csv";
            FormatsFileFolder = @"C:\LanraTec\ACG\Formats";
            BatchFileName  = @"C:\LanraTec\ACG\Batch_Files\generate.bat";
            LicenceFile = @"C:\LanraTec\ACG\LICENCE\Sample Practice 2019-06-30.acgl";
        }

        public bool UpdatePractice(PracticeModel practice)
        {
            return true;
        }

        public void UpdatePracticeID(int practiceID)
        {
        }
    }
}
