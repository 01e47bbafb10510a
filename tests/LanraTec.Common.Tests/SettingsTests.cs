/*
 * Checks how ApplicationServices and the settings classes create, save and reload JSON files under
 * the settings folder. Each services-based test starts from a wiped data folder, so file contents
 * come only from first-start defaults and saves made in the test. Saved connections are stored
 * encrypted and read back in plain form, an unreadable one loads as empty, and the desktop
 * environment is adjusted on load. The Update methods return true on a change and false when given
 * the same values again, clearing related fields when the id is 0.
 */
using System.IO;
using LanraTec.Common.Encryption;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Services;
using LanraTec.Common.Settings;
using LanraTec.Models.Core;
using LanraTec.Models.Enumerations;
using Xunit;

namespace LanraTec.Common.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The updater shares the extractor's file; every case also expects the same defaults:
        /// command timeout 300, Production, prompt polling period 10000 and a per-user practitioner
        /// file.
        /// </summary>
        [Theory]
        [InlineData(Applications.Desktop, "desktop.json")]
        [InlineData(Applications.Extractor, "extractor.json")]
        [InlineData(Applications.Updater, "extractor.json")]
        [InlineData(Applications.ACGProcessTool, "acgprocesssettings.json")]
        public void FirstStartCreatesTheSettingsFilesWithDefaults(Applications application, string file)
        {
            using (var services = TestEnvironment.CleanStart(application))
            {
                Assert.True(File.Exists(Path.Combine(services.Files.SettingsPath, file)));
                Assert.Equal(300, services.ApplicationSettings.CommandTimeout);
                Assert.Equal(CodeEnvironment.Production, services.ApplicationSettings.Environment);
                Assert.Equal(10000, services.PractitionerSettings.PromptPollingPeriod);
                Assert.True(File.Exists(Path.Combine(services.Files.SettingsPath, $"{System.Environment.UserName}_practitioner.json")));
            }
        }

        [Fact]
        public void SetupSharesTheExtractorFileAndHasNoPractitionerSettings()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Setup))
            {
                Assert.NotNull(services.ExtractorSettings);
                Assert.True(File.Exists(Path.Combine(services.Files.SettingsPath, "extractor.json")));
                // Setup has neither practitioner settings nor a security service, so both are
                // null.
                Assert.Null(services.PractitionerSettings);
                Assert.Null(services.Security);
                // MessagesPath sits directly under the root folder.
                Assert.Equal(Path.Combine(services.Files.RootPath, "Messages"), services.Files.MessagesPath);
            }
        }

        [Fact]
        public void SavedConnectionIsEncryptedInTheFileAndReadBack()
        {
            using (var services = TestEnvironment.Desktop())
            {
                var text = File.ReadAllText(Path.Combine(services.Files.SettingsPath, "desktop.json"));
                // The password from the connection string must not be in the file text, yet the
                // live settings and a fresh load both return the exact string.
                Assert.DoesNotContain("Password=practice", text);
                Assert.Equal(TestEnvironment.Connection, services.DesktopSettings.Connection);
                Assert.Equal(TestEnvironment.Connection, services.Files.LoadDesktopSettings().Connection);
            }
        }

        [Fact]
        public void ExtractorSettingsSavedThroughTheServicesKeepTheirConnection()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Extractor))
            {
                services.ExtractorSettings.Connection = TestEnvironment.Connection;
                // Saved through services rather than Files; the reloaded connection must still
                // match.
                services.SaveSettings(services.ExtractorSettings);
                Assert.Equal(TestEnvironment.Connection, services.Files.LoadExtractorSettings().Connection);
            }
        }

        [Fact]
        public void UnreadableConnectionLoadsAsEmpty()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                var file = Path.Combine(services.Files.SettingsPath, "desktop.json");
                // Swaps the default null connection for a base64 value the settings encryption did
                // not produce; loading gives an empty string instead of throwing.
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"Connection\": null", "\"Connection\": \"bm90IGVuY3J5cHRlZA==\""));
                Assert.Equal(string.Empty, services.Files.LoadDesktopSettings().Connection);
            }
        }

        [Fact]
        public void PracticeIdComesFromTheEncryptedToken()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                // PracticeID is read back from the encrypted token: encrypting 42 gives PracticeID
                // 42.
                services.DesktopSettings.PracticeToken = new EncryptHelper().EncryptInteger(42);
                services.SaveSettings(services.DesktopSettings);
                Assert.Equal(42, services.DesktopSettings.PracticeID);
            }
        }

        /// <summary>
        /// Integration is saved and Production loaded; Undefined is saved and Development loaded.
        /// </summary>
        [Theory]
        [InlineData(CodeEnvironment.Integration, CodeEnvironment.Production)]
        [InlineData(CodeEnvironment.Undefined, CodeEnvironment.Development)]
        public void DesktopEnvironmentIsCorrectedOnLoad(CodeEnvironment saved, CodeEnvironment loaded)
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                services.DesktopSettings.Environment = saved;
                // Saved through Files directly and reloaded, so the change is made by
                // LoadDesktopSettings.
                services.Files.SaveSettings(services.DesktopSettings);
                Assert.Equal(loaded, services.Files.LoadDesktopSettings().Environment);
            }
        }

        [Fact]
        public void UpdatePracticeTakesTheIdentityAndClearsItForPracticeZero()
        {
            var settings = new DesktopSettings();
            settings.Default();
            var practice = new PracticeModel { Id = 7, Name = "Northside", Token = "token", Software = new PracticeSoftwareModel { Name = "Best Practice" } };

            Assert.True(settings.UpdatePractice(practice));
            Assert.Equal((7, "Northside", "Best Practice"), (settings.PracticeID, settings.PracticeName, settings.PracticePackage));
            // A second call with the same practice changes nothing and returns false.
            Assert.False(settings.UpdatePractice(practice));

            // Practice 0 clears the id, token, name and package, and the token passed in is not
            // kept.
            Assert.True(settings.UpdatePractice(new PracticeModel { Id = 0, Token = "other" }));
            Assert.Equal((0, "", "", ""), (settings.PracticeID, settings.PracticeToken, settings.PracticeName, settings.PracticePackage));
        }

        [Fact]
        public void ExtractorTakesThePracticeIdAndTheAcgToolKeepsNone()
        {
            var extractor = new ExtractorSettings();
            extractor.UpdatePracticeID(9);
            Assert.Equal(9, extractor.PracticeID);

            var tool = new ACGProcessToolSettings();
            Assert.True(tool.UpdatePractice(null));
            // The tool accepts a null practice and keeps -1 as its id.
            Assert.Equal(-1, tool.PracticeID);
        }

        [Fact]
        public void UpdatePractitionerDropsTheNameOfPractitionerZero()
        {
            var settings = new PractitionerSettings();
            settings.Default();

            Assert.True(settings.UpdatePractitioner(3, "Dr Who"));
            Assert.False(settings.UpdatePractitioner(3, "Dr Who"));
            // Id 0 counts as a change and clears the name even when one is passed.
            Assert.True(settings.UpdatePractitioner(0, "Dr Who"));
            Assert.Equal((0, ""), (settings.PractitionerId, settings.PractitionerName));
        }
    }
}
