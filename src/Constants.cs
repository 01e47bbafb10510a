/*
 * Holds fixed values shared across the application as nested static classes grouped by area: API
 * endpoints and headers, web links, practice-system names and error texts, Azure AD B2C and Graph
 * settings, registry paths, executable names and settings file names. Nothing here holds state or
 * behaviour. Each member is either const, which the compiler copies into every assembly that uses
 * it, or static readonly, which is read from this assembly at run time. Changing a const therefore
 * needs the code that uses it rebuilt, while changing a static readonly value does not.
 */
using System;

namespace LanraTec.Common {
    public static class Constants {
        public const string EncryptionKey = "REPLACE_WITH_24CHAR_KEY!";
        /// <summary>
        /// -28 days is four weeks. The negative sign gives a point in the past if it is added to a
        /// date, unlike DefaultMapStartHours, which is positive.
        /// </summary>
        public const Int32 DefaultGraphStartDays = -28;
        public const Int32 DefaultMapStartHours = 48;

        public static class Api {
            public const string AuthenticationTokenHeader = "X-Auth-Token";
            public const string JsonContentType = "application/json";

            public static readonly Uri DefaultInternalUrl = new Uri("http://localhost:9000/", UriKind.Absolute);
            public static readonly Uri DevelopmentUrl = new Uri("https://api-dev.vendor.example/", UriKind.Absolute);
            public static readonly Uri LocalDevelopmentUrl = new Uri("https://localhost:5001/", UriKind.Absolute);
            public static readonly Uri ProductionUrl = new Uri("https://api.vendor.example/", UriKind.Absolute);

            public static readonly String[] CorsOrigins = new String[] { 
                "http://localhost",
                "https://psapi.portal.example",
                "https://portal.example",
                "https://vendor.example",
                "https://www.vendor.example",
                "https://api.vendor.example",
                "https://api-dev.vendor.example"
            };

            /// <summary>
            /// Names of response headers that IIS and ASP.NET add to report server software and
            /// framework versions.
            /// </summary>
            public static readonly String[] RemoveHeaders = new String[] {
                "Server", "X-AspNet-Version", "X-AspNetMvc-Version", "X-Powered-By"
            };

            public static class UserAgents {
                public const string LanraTecPractice = "LanraTecPractice";
                public const string LanraTecServer = "LanraTecServer";
                public const string LanraTecServerSetup = "LanraTecServerSetup";
                public const string LanraTecUpdater = "LanraTecUpdater";
                public const string ACGProcessTool = "ACGProcessTool";
            }
        }

        public static class Web {
            public const string ApplicationsFile = "installers/applications.json";
            public const string DevUrl = "https://dev.portal.example/";
            public const string DevReleasesUrl = "https://dev.portal.example/installers/releases";
            public const string ProdUrl = "https://portal.example/";
            public const string ReleasesUrl = "https://portal.example/installers/releases";
            public const string ZALREVEXUrl = "https://network.example/";

            /// <summary>
            /// These are static readonly rather than const, so callers read them at run time
            /// instead of copying them in at compile time.
            /// </summary>
            public static readonly String EulaUrl = "https://portal.example/eula";
            public static readonly String LanraTecUrl = "https://www.vendor.example/";
            public static readonly String HelpUrl = "https://www.vendor.example/";
        }

        public static class PracticeSoftware {
            /// <summary>
            /// Lower-case identifiers for each practice system. Only Best Practice and Medical
            /// Director also have a display name, and MDSoftwareName shares no text with its
            /// identifier.
            /// </summary>
            public const string BestPractice = "best practice";
            public const string BPSoftwareName = "Best Practice";
            public const string MedicalDirector = "medical director";
            public const string MDSoftwareName = "MDW3";
            public const string ZedMed = "zedmed";
            public const string Practix = "practix";
            public const string Genie = "genie";
            public const string GPComplete = "gp complete";
            public const string Healthmax = "healthmax";
            public const string Monet = "monet";

            /// <summary>
            /// Same value as Extract.Buffer, but a separate constant, so changing one leaves the
            /// other at 1000.
            /// </summary>
            public const Int32 ExtractBuffer = 1000;

            /// <summary>
            /// These are upper-case copies of database error texts, so a match against an exception
            /// message works only if that message is upper-cased first.
            /// </summary>
            public const string BestPracticeNoPartnersError = "EXECUTENONQUERY REQUIRES AN OPEN AND AVAILABLE CONNECTION. THE CONNECTION'S CURRENT STATE IS CLOSED";
            public const string BestPracticePartnerLoginError = "THE SELECT PERMISSION WAS DENIED ON THE OBJECT 'USERS', DATABASE 'BPSPATIENTS', SCHEMA 'DBO'";
            public const string BestPracticeRawDataLoginError = "LOGIN FAILED FOR USER 'BPSRAWDATA'";
            /// <summary>
            /// This must be static readonly because it interpolates Environment.NewLine, a run-time
            /// property that a const cannot hold. Doubled quotes inside the verbatim string become
            /// single quote marks.
            /// </summary>
            public static readonly String BestPracticeConfigurationErrorMessage = $@"LanraTec™ could not connect to your Best Practice database.{Environment.NewLine}{Environment.NewLine}This may be because ""Contoso Health Services"" is not enabled in Best Practice third-party integrations.{Environment.NewLine}{Environment.NewLine}In Best Practice, go to Setup → Configuration → Database → Setup third-party integrations, then tick ""Contoso Health Services"" and save.";
        }

        public static class ActiveDirectory {
            public static class B2C {
                /// <summary>
                /// The policy segment in this path repeats SignInPolicy, so changing the policy
                /// means updating both.
                /// </summary>
                public const string Authority = "https://login.microsoftonline.com/tfp/sampletenant.example/B2C_1_sign-in-policy/oauth2/v2.0/authorize";
                /// <summary>
                /// GroupUrl and UserUrl end with a slash after the id label, so appending an object
                /// id gives a direct portal link.
                /// </summary>
                public const string GroupUrl = "https://portal.azure.com/#@sampletenant.example/blade/Microsoft_AAD_IAM/GroupDetailsMenuBlade/Overview/groupId/";
                public const string PracticeClientId = "00000000-0000-0000-0000-000000000000";
                public const string SignInPolicy = "B2C_1_sign-in-policy";
                public const string UserUrl = "https://portal.azure.com/#@sampletenant.example/blade/Microsoft_AAD_IAM/UserDetailsMenuBlade/Overview/userId/";

                public static readonly string[] ApiScopes = new string[] { "https://sampletenant.example/api-signin/read" };
            }

            public static class Claims {
                /// <summary>
                /// Claim type URI under which Azure AD issues a user's object id.
                /// </summary>
                public const string ObjectIdentifier = "http://schemas.microsoft.com/identity/claims/objectidentifier";
            }

            public static class Graph {
                public const string Endpoint = "https://graph.windows.net/";
                public const string Instance = "https://login.microsoftonline.com/";
                /// <summary>
                /// This has no leading ? or &amp;, so the caller must add the separator when
                /// appending it to a Graph request URL.
                /// </summary>
                public const string Version = "api-version=1.6";
            }
        }

        public static class Practice {
            public const string Executable = "LanraTec.Desktop.exe";
            public const string ReportsFolderPath = "Reports";
            public const string TemplatesFolderPath = "Quality Improvement";

            public static class UriSchema {
                public const string CommandKey = "\\shell\\open\\command";
                public const string IconKey = "DefaultIcon";
                /// <summary>
                /// Schema is const, so its value is available here even though it is declared
                /// below; a static readonly Schema would still be null at this point. The result is
                /// Software\Classes\lanratec, with no hive. CommandKey starts with a backslash, so
                /// appending it gives Software\Classes\lanratec\shell\open\command, while IconKey
                /// is a plain subkey name.
                /// </summary>
                public static readonly string UriKey = $"Software\\Classes\\{Schema}";
                public const string ProtocolName = "LanraTec Protocol";
                public const string Schema = "lanratec";
            }
        }

        public static class Extract {
            public const int Buffer = 1000;
        }

        public static class Folders {
            public const string LogsFolder = "Logs";
            public const string MessagesFolder = "Messages";
            public const string SettingsFolder = "Settings";
        }

        public static class Registry {
            public const int RegistryWatchPollingPeriod = 5000;

            /// <summary>
            /// These are full key paths that begin with the hive name, unlike UriSchema.UriKey.
            /// </summary>
            public const string BPSubKey = @"HKEY_CURRENT_USER\Software\Best Practice Software\Best Practice\General";
            public const string BPDoctorKey = "LastUser";

            public const string MDSubKey = @"HKEY_CURRENT_USER\Software\Health Communication Network\MRUList\Medical Director";
            public const string MDDoctorKey = "Username";
        }

        public static class Server {
            public const string Executable = "LanraTec.Services.exe";
            public const string ExtractArgument = "/extract";
            public const string SetupExecutable = "LanraTec.Services.Setup.exe";
            /// <summary>
            /// This name contains a space, so it must be quoted when placed on a command line.
            /// </summary>
            public const string UpdaterExecutable = "LanraTec Updater.exe";
        }

        public static class Settings {
            /// <summary>
            /// Bare file names with no folder part.
            /// </summary>
            public const string MsalCacheFile = "msalcache.config";
            public const string DesktopFile = "desktop.json";
            public const string ExtractorFile = "extractor.json";
            public const string PractitionerFile = "practitioner.json";
            public const string ExtractionSettingsFile = "extractionsettings.json";
            public const string ACGProcessToolFile = "acgprocesssettings.json";
        }
    }
}
