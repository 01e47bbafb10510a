/*
 * Runs one of the product's applications from the command line. The first argument picks the
 * application, and every status message is both logged through the file service and printed. For
 * any application but the Desktop, it prints the settings as indented JSON and stops. For the
 * Desktop, it saves local settings, then reads the practice, the practitioners and the reports,
 * and prints the first report for the first practitioner.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Services;
using LanraTec.Models.Enumerations;
using Newtonsoft.Json;

[assembly: AssemblyTrademark("LanraTec")]

namespace LanraTec.Example
{
    /// <summary>
    /// Starts the library's services the way the product's applications do. For the Desktop it
    /// points the settings at this machine and reads through the services; for the other
    /// applications it shows their settings.
    /// Usage: mono LanraTec.Example.exe [Desktop|Extractor|Setup|ACGProcessTool] [practice token] [connection]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Parses ignoring case, so "extractor" gives Extractor. An unknown name throws
            // ArgumentException, and no argument at all means Desktop.
            var application = args.Length > 0 ? (Applications)Enum.Parse(typeof(Applications), args[0], true) : Applications.Desktop;

            using (var services = new ApplicationServices(application))
            {
                services.StatusChanged += (sender, e) =>
                {
                    services.Files.Log(e);
                    Console.WriteLine($"[{e.Category}] {e.Message}");
                };

                if (application != Applications.Desktop)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(services.ApplicationSettings, Formatting.Indented));
                    return;
                }

                var settings = services.DesktopSettings;
                settings.Environment = CodeEnvironment.Localhost;
                // Keeps the stored token when no second argument is given, while the connection
                // falls back to a fixed local string.
                settings.PracticeToken = args.Length > 1 ? args[1] : settings.PracticeToken;
                settings.Connection = args.Length > 2 ? args[2] : "Host=localhost;Username=practice;Password=practice;Database=practice";
                settings.PracticePackage = "Best Practice";
                services.SaveSettings(settings);

                var desktop = services.Desktop.Value;
                var practice = desktop.GetPractice(services.DesktopSettings.PracticeID);
                Console.WriteLine($"Practice: {practice.Id} {practice.Name} ({practice.Software.Name})");
                if (services.DesktopSettings.UpdatePractice(practice))
                    services.SaveSettings(services.DesktopSettings);

                var practitioners = desktop.GetPractitioners();
                Console.WriteLine("Practitioners: " + string.Join(", ", practitioners.Select(p => $"{p.Id} {p.Name}")));

                var reports = services.Reports.Value.GetReports();
                Console.WriteLine("Reports: " + string.Join(", ", reports.Select(r => $"{r.Id} {r.Name}")));

                // First() throws InvalidOperationException if there are no practitioners or no
                // reports.
                services.Reports.Value.UpdatePractitionerID(practitioners.First().Id);
                // Result blocks until the report arrives and wraps any failure in an
                // AggregateException.
                var report = services.Reports.Value.GetReportAsync(reports.First(), CancellationToken.None).Result;
                Console.WriteLine($"Report {report.Id} for {practitioners.First().Name}:");
                Console.WriteLine(report.Content);
            }
        }
    }
}
