using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using LanraTec.Common.Encryption;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Services;
using LanraTec.Models.Enumerations;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: AssemblyTrademark("LanraTec")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// Builds the real ApplicationServices on a clean data folder, pointed at this machine's
    /// stand-ins.
    /// </summary>
    public static class TestEnvironment
    {
        public const string Connection = "Host=localhost;Username=practice;Password=practice;Database=practice";

        public static readonly string PracticeToken = new EncryptHelper().EncryptInteger(1);

        public static string RootPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanraTec.Common.Tests");

        public static ApplicationServices CleanStart(Applications application)
        {
            if (Directory.Exists(RootPath))
                Directory.Delete(RootPath, true);

            return new ApplicationServices(application);
        }

        /// <summary>
        /// A Desktop start whose saved settings name the package, the stand-in database and, with
        /// the local environment, the stand-in web service.
        /// </summary>
        public static ApplicationServices Desktop(string package = "Best Practice", bool useApiService = false, string token = null)
        {
            var services = CleanStart(Applications.Desktop);
            var settings = services.DesktopSettings;
            settings.Connection = Connection;
            settings.Environment = CodeEnvironment.Localhost;
            settings.PracticePackage = package;
            settings.UseApiService = useApiService;
            settings.PracticeToken = token ?? PracticeToken;
            services.SaveSettings(settings);
            return services;
        }

        /// <summary>
        /// What the stand-in web service kept of the posts and puts it was sent, oldest first.
        /// </summary>
        public static JArray Posts()
        {
            using (var client = new HttpClient())
                return JArray.Parse(client.GetStringAsync("https://localhost:5001/standin/posts").Result);
        }
    }
}
