/*
 * Builds and owns the service graph for one running application. The constructor loads the
 * settings file that matches the Applications value into a typed field and into
 * ApplicationSettings, then wraps most services in Lazy instances so each is built only on first
 * Value access. Every service it creates has its StatusChanged subscribed to OnStatusChanged, so
 * their reports are raised again from this object with the original sender. On Desktop, a registry
 * watcher reports practitioner changes in the practice software; these are resolved through
 * DesktopService and saved to the practitioner settings. Dispose tears down only the services that
 * were actually created.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Status;
using LanraTec.Data.AutoMapper;
using LanraTec.Common.Settings;

namespace LanraTec.Common.Services
{
    public class ApplicationServices : BaseStatusClass, IDisposable
    {
        public readonly Applications Application;

        /// <summary>
        /// Assigned only when Application is Desktop and null otherwise, so callers running as
        /// another application must not read Value.
        /// </summary>
        public readonly Lazy<DesktopService> Desktop;

        private bool _disposed;

        public readonly FileService Files;

        public readonly ApplicationInformation Information;

        /// <summary>
        /// The constructor fills at most one of the typed settings fields below, chosen by
        /// Application, and ApplicationSettings refers to that same instance; the others stay null.
        /// </summary>
        public DesktopSettings DesktopSettings;
        public ExtractorSettings ExtractorSettings;
        public ACGProcessToolSettings ACGProcessToolSettings;
        public IAppSettings ApplicationSettings;
        /// <summary>
        /// Null when Application is Setup, and so is Security.
        /// </summary>
        public PractitionerSettings PractitionerSettings;

        public readonly Lazy<ReportsService> Reports;

        public readonly Lazy<TemplatesService> Templates;

        public Lazy<SecurityService> Security;

        public readonly Lazy<TelemetryService> Telemetry;

        /// <summary>
        /// Created only for Desktop; SaveSettings on Desktop relies on it being there.
        /// </summary>
        public RegistryWatcherService RegistryWatcher;

        public readonly Lazy<UpdaterService> Updater;
              
        /// <summary>
        /// Builds the ApplicationInformation from the enum and defers to the main constructor.
        /// </summary>
        public ApplicationServices(Applications application)
            : this(new ApplicationInformation(application))
        {
        }

        public ApplicationServices(ApplicationInformation information)
        {
            // Runs before any service or settings object is created, on every construction.
            AutoMapperConfig.Register();

            Application = information.Application;
            Information = information;

            Files = new FileService(Information);
            // From here, FileService status messages are raised again through this object's
            // StatusChanged.
            Files.StatusChanged += OnStatusChanged;
            
            // An Applications value with no case here leaves every typed settings field and
            // ApplicationSettings null.
            switch (Application)
            {
                case Applications.Desktop:
                    DesktopSettings = Files.LoadDesktopSettings();
                    ApplicationSettings = DesktopSettings;
                    break;
                case Applications.Extractor:
                // Setup and the Updater share the Extractor settings file.
                case Applications.Setup:
                case Applications.Updater:
                    ExtractorSettings = Files.LoadExtractorSettings();
                    ApplicationSettings = ExtractorSettings;
                    break;
                case Applications.ACGProcessTool:
                    ACGProcessToolSettings = Files.LoadACGProcessToolSettings();
                    ApplicationSettings = ACGProcessToolSettings;
                    break;
            }

            // Setup gets neither practitioner settings nor a Security factory.
            if (Application != Applications.Setup)
            {
                PractitionerSettings = Files.LoadPractitionerSettings();
                Security = new Lazy<SecurityService>(() => new SecurityService(Files));
            }

            // Each factory captures this and runs on first Value access, after the constructor has
            // loaded settings. The default Lazy mode builds each service at most once, even when
            // several threads ask at the same time.
            Reports = new Lazy<ReportsService>(() =>
            {
                var reportsService = new ReportsService(this);

                reportsService.StatusChanged += OnStatusChanged;

                return reportsService;
            });

            Templates = new Lazy<TemplatesService>(() =>
            {
                var templatesService = new TemplatesService(this);
                
                templatesService.StatusChanged += OnStatusChanged;
                
                return templatesService;
            });

            Telemetry = new Lazy<TelemetryService>(() =>
            {
                var telemetryService = new TelemetryService();
                telemetryService.StatusChanged += OnStatusChanged;
                return telemetryService;
            });

            Updater = new Lazy<UpdaterService>(() =>
            {
                // The updater keeps the ApplicationSettings instance that is current at its first
                // access; a later Desktop SaveSettings replaces that field with a reloaded
                // instance, which an updater already created does not see.
                var updaterService = new UpdaterService(ApplicationSettings, Information);
                updaterService.StatusChanged += OnStatusChanged;
                return updaterService;
            });

            if (Application == Applications.Desktop)
            {
                Desktop = new Lazy<DesktopService>(() =>
                {
                    var desktopService = new DesktopService(this);               
                    desktopService.StatusChanged += OnStatusChanged;
                    return desktopService;
                });

                // The watcher exists for every Desktop instance but is started only when a
                // practice package is set; SaveSettings starts it once a package is saved.
                RegistryWatcher = new RegistryWatcherService();
                RegistryWatcher.RegistryChange += RegistryWatcherRegistryChange;
                if (!string.IsNullOrEmpty(DesktopSettings.PracticePackage))
                    RegistryWatcher.Initialise(DesktopSettings.PracticePackage);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each service is disposed in its own try block, so a failure is reported through
        /// OnStatusChanged and the remaining services are still disposed. Only Lazy values that
        /// already exist are touched, so disposing never builds a service. A second call returns at
        /// once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;
                        
            if (disposing)
            {
                try
                {
                    if (Desktop != null && Desktop.IsValueCreated)
                        Desktop.Value.Dispose();
                }
                catch (Exception ex)
                {
                    OnStatusChanged(ex);
                }

                try
                {
                    if (Updater.IsValueCreated)
                        Updater.Value.Dispose();
                }
                catch (Exception ex)
                {
                    OnStatusChanged(ex);
                }

                try
                {
                    RegistryWatcher?.Dispose();
                }
                catch (Exception ex)
                {
                    OnStatusChanged(ex);
                }

                try
                {
                    if (Telemetry.IsValueCreated)
                        Telemetry.Value.Dispose();
                }
                catch (Exception ex)
                {
                    OnStatusChanged(ex);
                }
            }

            _disposed = true;
        }          

        /// <summary>
        /// Turns the registry value from the watcher into an ID and name. For Best Practice the
        /// value is cast to an int ID and the name is looked up; for Medical Director the value is
        /// the name and the ID is looked up. Any exception, including a failed cast, is reported
        /// instead of thrown back into the watcher.
        /// </summary>
        private void RegistryWatcherRegistryChange(object sender, RegistryChangeEventArgs e)
        {            
            try
            {                
                int practitionerID = 0;
                string practitionerName = string.Empty;

                // A missing value is reported as an error and leaves the stored practitioner as it
                // was.
                if (e.Value == null)
                {
                    OnStatusChanged(new Exception("Practice Software Username seting is not defined!"));
                    return;
                }

                switch (DesktopSettings.PracticePackage.ToLower())
                {
                    case Constants.PracticeSoftware.BestPractice:
                        practitionerID = (int)e.Value;
                        var practitioner = Desktop.Value.GetPractitioner(practitionerID);
                        // An ID that finds no practitioner keeps the ID and stores an empty name.
                        practitionerName = (practitioner == null) ? string.Empty : practitioner.Name;
                        
                        break;
                    case Constants.PracticeSoftware.MedicalDirector:
                        practitionerName = e.Value.ToString();
                        practitionerID = Desktop.Value.GetPractitionerId(practitionerName);
                        break;
                }

                // A package that matches neither case reaches here with ID 0 and an empty name.
                UpdatePractitionerDetails(practitionerID, practitionerName);

            }
            catch (Exception ex)
            {
                OnStatusChanged(ex);
            }
        }

        /// <summary>
        /// The file is saved and a message raised even when UpdatePractitioner returns false
        /// because nothing changed.
        /// </summary>
        private void UpdatePractitionerDetails(int practitionerID, string practitionerName)
        {
            PractitionerSettings.UpdatePractitioner(practitionerID, practitionerName);
            SaveSettings(PractitionerSettings);
            OnStatusChanged($"Practitioner changed to {PractitionerSettings.PractitionerId}: {PractitionerSettings.PractitionerName}");
        }

        /// <summary>
        /// Stores and writes the settings of the running application. Desktop then reloads the
        /// file, so DesktopSettings and ApplicationSettings hold the instance read back from disk,
        /// and it restarts the registry watcher for the saved package. Each cast throws
        /// InvalidCastException when settings has a different type. Other Application values fall
        /// through without saving.
        /// </summary>
        public void SaveSettings(ISettings settings)
        {
            switch (Application)
            {
                case Applications.Desktop:
                    DesktopSettings = (DesktopSettings)settings;
                    Files.SaveSettings(DesktopSettings);
                    DesktopSettings = Files.LoadDesktopSettings();
                    ApplicationSettings = DesktopSettings;
                    if (!string.IsNullOrEmpty(DesktopSettings.PracticePackage))
                        RegistryWatcher.Initialise(DesktopSettings.PracticePackage);
                    break;

                case Applications.Extractor:
                case Applications.Setup:
                    ExtractorSettings = (ExtractorSettings)settings;
                    Files.SaveSettings(ExtractorSettings);
                    break;
            }
        }

        /// <summary>
        /// This overload is chosen at compile time for PractitionerSettings and keeps the in-memory
        /// copy and the file in step.
        /// </summary>
        public void SaveSettings(PractitionerSettings settings)
        {
            PractitionerSettings = settings;
            Files.SaveSettings(settings);
        }

        /// <summary>
        /// True when at least one process with this name is running; GetProcessesByName takes the
        /// name without its extension.
        /// </summary>
        private static bool CheckForRunningProcess(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            return processes.Length > 0;
        }

        /// <summary>
        /// Maps the configured package, lower-cased with ToLowerInvariant, to the process name of
        /// that practice software and checks whether it is running.
        /// </summary>
        public bool CheckForRunningPracticeSoftware()
        {
            var process = string.Empty;

            switch (ApplicationSettings.PracticePackage.ToLowerInvariant())
            {
                case Constants.PracticeSoftware.BestPractice:
                    process = Constants.PracticeSoftware.BPSoftwareName;
                    break;
                case Constants.PracticeSoftware.MedicalDirector:
                    process = Constants.PracticeSoftware.MDSoftwareName;
                    break;
            }

            return CheckForRunningProcess(process);
        }
    }
}
