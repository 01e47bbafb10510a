/*
 * Keeps the product's folders under the common application data folder, along with the JSON
 * settings, log and message files in them. The constructor derives every path, prunes the older
 * logs of this application title, and then loads the settings that the running application needs;
 * Desktop and ACGProcessTool leave MessagesPath unset. Settings loads write a default file on
 * first use through the same private save method that the public SaveSettings overloads use.
 * Folder and delete failures are reported through the status event, while reads, settings saves,
 * log writes and message writes throw. The class also turns lists into CSV text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using LanraTec.Common.Encryption;
using LanraTec.Common.Messages;
using LanraTec.Common.Settings;
using LanraTec.Common.Status;
using LanraTec.Models.Enumerations;

namespace LanraTec.Common.Services
{
    public class FileService : BaseStatusClass
    {
        /// <summary>
        /// These hold the last loaded settings of each kind; only the constructor and the Load
        /// methods assign them, and each Load call replaces the previous value.
        /// </summary>
        DesktopSettings _desktopSettings;
        ExtractorSettings _extractorSettings;
        PractitionerSettings _practitionerSettings;
        ACGProcessToolSettings _acgProcessToolSettings;

        public FileService(ApplicationInformation information)
        {
            // Every other path hangs off this root, which is named after the product, so all
            // applications of one product share the same folders.
            RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), information.Product);
            SettingsPath = Path.Combine(RootPath, Constants.Folders.SettingsFolder);
            LogsPath = Path.Combine(RootPath, Constants.Folders.LogsFolder);

            // Spaces become underscores and the case is folded so the title can sit in a file
            // name; for example, "Lanra Tec" gives "lanra_tec".
            var title = information.Title.Replace(" ", "_").ToLowerInvariant();
            // One log per day, user and application title, for example
            // "20240105_jsmith_lanratec.txt" for the title "LanraTec".
            LogFile = Path.Combine(LogsPath, $"{DateTime.Today:yyyyMMdd}_{Environment.UserName}_{title}.txt");
            // This runs before any settings load and creates the logs and settings folders as a
            // side effect, so later settings saves find SettingsPath in place. Only files whose
            // names contain this title are pruned.
            DeleteLogs(title);

            // Applications not listed here load no settings, and practitioner settings are never
            // loaded by the constructor.
            switch (information.Application)
            {
                case Enumerations.Applications.Desktop:
                    LoadDesktopSettings();
                    break;

                // Updater and Setup share the extractor settings file, and its HL7 import folder
                // becomes the folder that SaveMessage writes into.
                case Enumerations.Applications.Extractor:
                case Enumerations.Applications.Updater:
                case Enumerations.Applications.Setup:
                    LoadExtractorSettings();
                    MessagesPath = _extractorSettings.HL7ImportFolder;
                    break;
                case Enumerations.Applications.ACGProcessTool:
                    LoadACGProcessToolSettings();
                    break;
            }
        }

        public string LogFile { get; }
        public string LogsPath { get; }
        public string MessagesPath { get; }
        public string RootPath { get; }
        public string SettingsPath { get; }

        public void CreateFolders()
        {
            CreateFolder(LogsPath);
            CreateFolder(SettingsPath);
        }

        /// <summary>
        /// Null or empty names and existing folders are skipped, and creation errors are reported
        /// rather than thrown, so callers carry on as if the folder existed.
        /// </summary>
        public void CreateFolder(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder))
                    return;
                if (Directory.Exists(folder))
                    return;

                Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                OnStatusChanged(e);
            }
        }

        public void DeleteFiles(string directory, string productName)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    return;
                }

                // The pattern matches the name anywhere in the file name, so it catches files such
                // as the dated per-user logs that carry the title.
                var files = Directory.GetFiles( directory, $"*{productName}*.*" );
                if ( !files.Any() )
                {
                    return;
                }

                foreach ( var file in files )
                {
                    // Only files created more than a day before now are deleted, so a log created
                    // at 09:00 survives until 09:00 the next day. Each failing delete is reported
                    // and the loop goes on.
                    if ( File.GetCreationTime( file ) < DateTime.Now.AddDays( -1 ) )
                    {
                        try
                        {
                            File.Delete( file );
                        }
                        catch ( Exception e )
                        {
                            OnStatusChanged( e );
                        }
                    }
                }
            }
            catch ( Exception e )
            {
                OnStatusChanged( e );
            }
        }

        public void DeleteLogs(string productName)
        {
            // The folders are created first so that a later Log call has a directory to append to.
            CreateFolders();
            DeleteFiles(LogsPath, productName);
        }

        public DesktopSettings LoadDesktopSettings()
        {
            _desktopSettings = LoadSettings<DesktopSettings>(Path.Combine(SettingsPath, Constants.Settings.DesktopFile));
            // Integration is read back as Production and Undefined as Development. The change
            // exists only in memory until SaveSettings writes it.
            if (_desktopSettings.Environment == CodeEnvironment.Integration)
                _desktopSettings.Environment = CodeEnvironment.Production;
            if (_desktopSettings.Environment == CodeEnvironment.Undefined)
                _desktopSettings.Environment = CodeEnvironment.Development;

            // The token is decrypted to an integer practice ID on every load, and the stored token
            // itself is left unchanged.
            if (!string.IsNullOrEmpty(_desktopSettings.PracticeToken))
            {
                //Decrypt
                var decryptHelper = new EncryptHelper();
                var practiceID = decryptHelper.DecryptInteger(_desktopSettings.PracticeToken);
                _desktopSettings.UpdatePracticeID(practiceID);
            }

            return _desktopSettings;           
        }

        public ExtractorSettings LoadExtractorSettings()
        {
            _extractorSettings = LoadSettings<ExtractorSettings>(Path.Combine(SettingsPath, Constants.Settings.ExtractorFile));

            if (!string.IsNullOrEmpty(_extractorSettings.PracticeToken))
            {
                //Decrypt
                var decryptHelper = new EncryptHelper();
                var practiceID = decryptHelper.DecryptInteger(_extractorSettings.PracticeToken);
                _extractorSettings.UpdatePracticeID(practiceID);
            }
            // An empty import folder falls back to a "Messages" folder under the root, which is
            // created here since CreateFolders does not create it.
            if (string.IsNullOrEmpty(_extractorSettings.HL7ImportFolder))
            {
                _extractorSettings.HL7ImportFolder = Path.Combine(RootPath, Constants.Folders.MessagesFolder);
                CreateFolder(_extractorSettings.HL7ImportFolder);
            }

            return _extractorSettings;
        }

        public ACGProcessToolSettings LoadACGProcessToolSettings()
        {
            _acgProcessToolSettings = LoadSettings<ACGProcessToolSettings>(Path.Combine(SettingsPath, Constants.Settings.ACGProcessToolFile));
            return _acgProcessToolSettings;
        }

        public PractitionerSettings LoadPractitionerSettings()
        {
            // There is one file per Windows user, prefixed with the user name, so users sharing a
            // machine keep separate practitioner settings.
            _practitionerSettings = LoadSettings<PractitionerSettings>(Path.Combine(SettingsPath, $"{Environment.UserName}_{Constants.Settings.PractitionerFile}"));
            // A zero or negative period becomes 10000.
            if (_practitionerSettings.PromptPollingPeriod <= 0)
                _practitionerSettings.PromptPollingPeriod = 10000;

            return _practitionerSettings;
        }

        /// <summary>
        /// When the file is missing, defaults are built through the new() constraint and
        /// ISettings.Default, then written and returned, so the next start reads the same values.
        /// Passing the full path to SaveSettings works because Path.Combine returns its second
        /// argument when that argument is rooted.
        /// </summary>
        TSettings LoadSettings<TSettings>(string file) where TSettings : ISettings, new()
        {
            if (!File.Exists(file))
            {
                CreateFolders();
                var settings = new TSettings();
                settings.Default();
                SaveSettings(settings, file);

                return settings;
            }

            // An existing file is deserialized as it is, with no defaults filled in, and malformed
            // JSON throws to the caller.
            var content = File.ReadAllText(file);
            return JsonConvert.DeserializeObject<TSettings>(content);
        }

        public void Log(StatusChangedEventArgs e)
        {
            // ScreenOnly events are meant for display only and never reach the file.
            if (e.Category == StatusCategory.ScreenOnly)
            {
                return;
            }

            // The category is right-aligned in eight characters so that messages line up; for
            // example, "Error" is padded with three leading spaces.
            var log = $"{e.Date:yyyyMMdd HH:mm:ss} {e.Category,8} {e.Message}{Environment.NewLine}";
            // LogFile is fixed at construction, so a run that passes midnight keeps appending to
            // the file named for the day the service was created.
            File.AppendAllText(LogFile, log, System.Text.Encoding.UTF8);
        }

        public void OpenFolder()
        {
            CreateFolders();
            Process.Start(RootPath);
        }

        public void OpenLog()
        {
            CreateFolders();
            // This throws until something has been logged to the file named at construction.
            if (!File.Exists(LogFile))
                throw new Exception("No log file found");

            Process.Start(LogFile);
        }

        public void SaveMessage(Hl7Message message)
        {
            var contents = message.ToString();
            try
            {
                // MessagesPath is set only for Extractor, Updater and Setup; otherwise
                // Path.Combine receives null and the failure surfaces as the wrapped exception
                // below. ASCII encoding writes any non-ASCII character as '?'.
                File.WriteAllText(Path.Combine(MessagesPath, message.Filename), contents, System.Text.Encoding.ASCII);
            }
            catch (Exception ex)
            {
                // Only the message text of the original exception is carried into the new one.
                throw new Exception("SaveMessage: error writing message - " + ex.Message);
            }
        } // SaveMessage

        public void SaveSettings(DesktopSettings settings)
        {
            // Each overload passes a bare file name, which the private SaveSettings combines with
            // SettingsPath; the name matches the one its Load method reads.
            SaveSettings(settings, Constants.Settings.DesktopFile);
        }

        public void SaveSettings(ExtractorSettings settings)
        {
            SaveSettings(settings, Constants.Settings.ExtractorFile);
        }

        public void SaveSettings(PractitionerSettings settings)
        {
            // This uses the per-user name, matching the file that LoadPractitionerSettings reads.
            SaveSettings(settings, $"{Environment.UserName}_{Constants.Settings.PractitionerFile}");
        }

        public void SaveSettings(ACGProcessToolSettings settings)
        {
            SaveSettings(settings, Constants.Settings.ACGProcessToolFile);
        }

        void SaveSettings(object settings, string file)
        {
            // The JSON is written indented and replaces any existing file. The folder must already
            // exist, which the constructor's DeleteLogs call normally ensures.
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(Path.Combine(SettingsPath, file), json, System.Text.Encoding.UTF8);
        }

		/// <summary>
		/// Builds CSV text with a header row of property names and one row per item, with the
		/// columns in the order that GetProperties returns.
		/// </summary>
		public string ExecuteListToCSV<T>(List<T> items) where T : class
		{
			var csv = "";
			char delimiter = ',';
			char[] quoted = { delimiter, '"', '\r', '\n' };
			// Only these property types are exported; properties of other types, such as long,
			// double or int?, are left out of the header and of every row.
			IEnumerable<PropertyInfo> properties = typeof(T).GetProperties().Where(n => n.PropertyType == typeof(string) || n.PropertyType == typeof(bool) || n.PropertyType == typeof(char) || n.PropertyType == typeof(byte) || n.PropertyType == typeof(decimal) ||
																					    n.PropertyType == typeof(int) || n.PropertyType == typeof(DateTime) || n.PropertyType == typeof(DateTime?));

			using (var writer = new StringWriter())
			{
				// Aggregate throws InvalidOperationException when T has no matching properties.
				// Values holding the delimiter, a quote or a line break are quoted, with their
				// quotes doubled, so they stay in their column.
				string titleRow = properties.Select(n => n.Name).Aggregate((a, b) => a + delimiter + b);
				writer.WriteLine(titleRow);

				foreach (var item in items)
				{
					IEnumerable<object> values = properties.Select(n => n.GetValue(item, null));
					// A null value is written as the text null, and other values use ToString in
					// the current culture; for example, He said "hi" becomes "He said ""hi""",
					// wrapped in quotes.
					IEnumerable<string> texts = values.Select(n => n == null ? "null" : n.ToString())
					                                  .Select(n => n.IndexOfAny(quoted) < 0 ? n : "\"" + n.Replace("\"", "\"\"") + "\"");
					// With a single property, Aggregate returns that value alone with no
					// delimiter, and an empty list still yields the header row.
					string valueRow = texts.Aggregate((a, b) => a + delimiter + b);
					writer.WriteLine(valueRow);
				}
				csv = writer.ToString();
			}
			return csv;
		}
	}
}
