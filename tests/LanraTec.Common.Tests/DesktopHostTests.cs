/*
 * Exercises the desktop side of ApplicationServices against the current-user registry and live
 * processes. It writes practitioner values under two registry keys and waits for the watch to pick
 * them up. It checks that a non-numeric value is raised as an error status. It starts a copied
 * process to see the running-software check change, and asks for a log on a clean start. Every
 * test except the disposed-watch one builds its services through TestEnvironment, which wipes the
 * data folder first, so registry values and the temp program folder are the only state left
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Services;
using LanraTec.Common.Status;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// The Desktop application's hold on the practice software: the registry watch (Mono's own
    /// registry), the running-software check and the log the shell would open.
    /// </summary>
    public class DesktopHostTests
    {
        private const string BPKey = @"HKEY_CURRENT_USER\Software\Best Practice Software\Best Practice\General";
        private const string MDKey = @"HKEY_CURRENT_USER\Software\Health Communication Network\MRUList\Medical Director";

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 200 ms for up to 15 seconds and returns either way, so a condition that
            // never comes true lets the test fall through to its assertions, which then fail
            // showing the actual values.
            var until = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(200);
        }

        [Theory]
        [InlineData("Best Practice", BPKey, "LastUser", 2, "Robert Smith")]
        [InlineData("Medical Director", MDKey, "Username", "anguyen", "anguyen")]
        public void TheLoggedInPractitionerIsFollowedAndSaved(string package, string key, string value, object loggedIn, string name)
        {
            // Seeds a different value of the same kind (99 for the integer key, "nobody" for the
            // string key) before the services start, so the later write is a change the watch must
            // notice rather than a value present at start.
            Registry.SetValue(key, value, loggedIn is int ? (object)99 : "nobody");
            using (var services = TestEnvironment.Desktop(package))
            {
                Registry.SetValue(key, value, loggedIn);
                // The id the practitioner lookup must give: the username case expects 1, the
                // numeric case expects 2, the same number that was written.
                var expected = name == "anguyen" ? 1 : 2;
                WaitFor(() => services.PractitionerSettings.PractitionerId == expected);

                Assert.Equal((expected, name), (services.PractitionerSettings.PractitionerId, services.PractitionerSettings.PractitionerName));
                // The settings are also checked on disk in the per-user practitioner file, so the
                // test fails if the update is held only in memory.
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(services.Files.SettingsPath, $"{Environment.UserName}_practitioner.json")));
                Assert.Equal((expected, name), ((int)saved["PractitionerId"], (string)saved["PractitionerName"]));
            }
        }

        [Fact]
        public void ACheckThatEndsAfterTheWatchIsDisposedStopsQuietly()
        {
            var watcher = new RegistryWatcherService();
            watcher.Initialise("Best Practice");
            watcher.Dispose();
            // There is no assertion: the test passes only if this call, made with null after
            // Dispose, returns without throwing.
            watcher.CheckRegistry(null);
        }

        [Fact]
        public void ABestPracticeUserThatIsNotANumberIsReported()
        {
            Registry.SetValue(BPKey, "LastUser", 99);
            using (var services = TestEnvironment.Desktop("Best Practice"))
            {
                var errors = new List<StatusChangedEventArgs>();
                // The handler can run on another thread than the test, hence the lock both here
                // and around the read in WaitFor.
                services.StatusChanged += (sender, e) => { if (e.Category == StatusCategory.Error) lock (errors) errors.Add(e); };
                Registry.SetValue(BPKey, "LastUser", "Dr Smith");
                WaitFor(() => { lock (errors) return errors.Any(); });

                // A string where a number is expected must give exactly one error carrying an
                // InvalidCastException, and the practitioner id stays 0.
                Assert.IsType<InvalidCastException>(Assert.Single(errors).Exception);
                Assert.Equal(0, services.PractitionerSettings.PractitionerId);
            }
        }

        [Theory]
        [InlineData("Best Practice", "Best Practice")]
        [InlineData("Medical Director", "MDW3")]
        public void RunningPracticeSoftwareIsFound(string package, string process)
        {
            var folder = Path.Combine(Path.GetTempPath(), "practice-software");
            Directory.CreateDirectory(folder);
            var program = Path.Combine(folder, process);
            // The sleep binary is copied under the package's process name so a real process by
            // that name can run; the file is overwritten on each run, and the argument 30 keeps it
            // alive long enough for the checks.
            File.Copy("/bin/sleep", program, true);

            using (var services = TestEnvironment.Desktop(package))
            {
                Assert.False(services.CheckForRunningPracticeSoftware());
                using (var running = Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false }))
                {
                    // Gives the new process time to appear in the process list before the check.
                    Thread.Sleep(300);
                    Assert.True(services.CheckForRunningPracticeSoftware());
                    running.Kill();
                    running.WaitForExit();
                }
                Assert.False(services.CheckForRunningPracticeSoftware());
            }
        }

        [Fact]
        public void OpeningTheLogWithoutALogFails()
        {
            // A clean start deletes the data folder, so no log exists and OpenLog throws a plain
            // Exception with exactly this message.
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
                Assert.Equal("No log file found", Assert.Throws<Exception>(() => services.Files.OpenLog()).Message);
        }
    }
}
