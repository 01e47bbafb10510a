/*
 * Checks the updater in the test environment. For each application in turn, a fresh start reports
 * whether a newer version is listed. An application missing from the version list must throw.
 * Installing the latest Desktop release must download an installer, refuse it, delete it and end
 * on an error. The install test collects every status event in a list, so each step's message can
 * be inspected after the install returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Services;
using LanraTec.Common.Status;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// The update check and install against the stand-in update server, reached through the tunnel.
    /// </summary>
    public class UpdaterTests
    {
        [Theory]
        [InlineData(Applications.Desktop, true)]
        [InlineData(Applications.Extractor, false)]
        [InlineData(Applications.Setup, false)]
        [InlineData(Applications.Updater, true)]
        public void ANewerListedVersionIsAnUpdate(Applications application, bool newer)
        {
            // Each case opens its own CleanStart and disposes it at the end of the using
            // statement. The expected flag is true only for Desktop and Updater.
            using (var services = TestEnvironment.CleanStart(application))
                Assert.Equal(newer, services.Updater.Value.CheckForUpdate());
        }

        [Fact]
        public void AnApplicationMissingFromTheListThrows()
        {
            // The message must name the application in parentheses, so this checks both the
            // exception type and which application was looked up.
            using (var services = TestEnvironment.CleanStart(Applications.ACGProcessTool))
                Assert.Equal("Version information could not be found (ACGProcessTool)", Assert.Throws<ApplicationException>(() => services.Updater.Value.CheckForUpdate()).Message);
        }

        [Fact]
        public void AnUnsignedInstallerIsRefusedAndDeleted()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                var statuses = new List<StatusChangedEventArgs>();
                // The handler must be attached before GetLatestVersion and Install run, otherwise
                // the download and delete messages would not be captured.
                services.StatusChanged += (sender, e) => statuses.Add(e);
                var latest = services.Updater.Value.GetLatestVersion();
                Assert.Equal(new Version(9, 1, 0), latest.Version);

                services.Updater.Value.Install(latest);

                var downloaded = statuses.First(s => s.Message.StartsWith("Desktop downloaded update")).Message;
                // The path is the text between the first two double quotes. For example, the
                // message Desktop downloaded update "C:\x.msi" splits into three pieces, and index
                // 1 is the path.
                var file = downloaded.Split('"')[1];
                Assert.EndsWith(".msi", file);
                Assert.False(File.Exists(file));
                Assert.Contains(statuses, s => s.Category == StatusCategory.Error && s.Exception != null && !(s.Exception is FileNotFoundException));
                Assert.Contains(statuses, s => s.Category == StatusCategory.Success && s.Message == $"Desktop update deleted file \"{file}\"");
                // The absence of any MSI update message shows that the refused installer was never
                // run.
                Assert.DoesNotContain(statuses, s => s.Message.StartsWith("Updating Desktop using MSI file"));
                Assert.True(statuses.Last().Category == StatusCategory.Error);
            }
        }
    }
}
