/*
 * Reads clinical data through services.Desktop.Value for each practice package, against the
 * database in TestEnvironment.Connection with UseApiService left false. Both packages are expected
 * to give the same ids, names and version from that data. A separate test checks that drug details
 * are filled for one package and left null for the other. Another checks that an unknown package
 * name is refused, both by PracticeSoftwareContext.Create and by the desktop reads after the name
 * is changed in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraTec.Data.PracticeSoftware;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// The clinical reads on the practice database path (UseApiService false), against the stand-in database.
    /// </summary>
    public class PracticeDatabaseTests
    {
        /// <summary>
        /// The second package name is in lower case, so it must be accepted regardless of case.
        /// </summary>
        [Theory]
        [InlineData("Best Practice")]
        [InlineData("medical director")]
        public async Task ClinicalReadsComeFromThePracticeDatabase(string package)
        {
            using (var services = TestEnvironment.Desktop(package))
            {
                var desktop = services.Desktop.Value;

                // Arguments 0, 2 return the first two ids; 2 alone returns only 4, the same
                // consultation GetLastConsultation gives.
                Assert.Equal(new[] { 1, 2 }, desktop.GetConsultations(1, 0, 2).Select(c => c.Id));
                Assert.Equal(new[] { 4 }, desktop.GetConsultations(1, 2).Select(c => c.Id));
                Assert.Equal(4, desktop.GetLastConsultation(1).Id);
                // A patient with no consultations gives null, not an exception.
                Assert.Null(desktop.GetLastConsultation(99));

                Assert.Equal(new[] { 1, 2 }, desktop.GetPrescriptions(1, 0, 2).Select(p => p.Id));
                Assert.Equal(new[] { 4 }, desktop.GetPrescriptions(1, 2).Select(p => p.Id));
                // The third argument narrows the repeats: 0 returns ids 2 and 4, 86400000 returns
                // only 4.
                Assert.Equal(new[] { 2, 4 }, desktop.GetRepeatPrescriptions(1, 0, 0, 5).Select(p => p.Id));
                Assert.Equal(new[] { 4 }, desktop.GetRepeatPrescriptions(1, 0, 86400000, 5).Select(p => p.Id));
                Assert.Equal(5003, desktop.GetLastPrescription(1).DrugNumber);

                var patient = Assert.Single(desktop.GetPatients("jones"));
                Assert.Equal((102, "Mary Jones", "0400 000 002", true), (patient.Id, patient.PatientName, patient.MobilePhone, patient.Enabled));
                var patients = desktop.GetPatients(new List<int> { 101, 103 });
                Assert.Equal(new[] { "John Citizen", "Peter Brown" }, patients.Select(p => p.PatientName));
                // The disabled patient has a status code in each package's own form, the number 2
                // and the letter I.
                Assert.Equal((false, 2, "I"), (patients[1].Enabled, patients[1].BPStatusCode, patients[1].MDStatusCode));
                // Date of birth comes back as a date with no time part.
                Assert.Equal(new DateTime(1970, 3, 14), patients[0].DateOfBirth);

                Assert.Equal(new[] { "Alice Nguyen", "Robert Smith" }, desktop.GetPractitioners().Select(p => p.Name));
                // HL7Name puts the surname first.
                Assert.Equal("Smith Robert", Assert.Single(desktop.GetPractitioners(new List<int> { 2 })).HL7Name);
                Assert.Equal("Alice Nguyen", desktop.GetPractitioner(1).Name);
                Assert.Equal(2, desktop.GetPractitionerId("rsmith"));
                // An unknown username gives 0 rather than throwing.
                Assert.Equal(0, desktop.GetPractitionerId("nobody"));
                Assert.Equal("4.1.0.22", await desktop.GetVersionAsync(CancellationToken.None));
            }
        }

        [Fact]
        public void DrugDetailsAreFilledForMedicalDirectorOnly()
        {
            using (var services = TestEnvironment.Desktop("Medical Director"))
            {
                var desktop = services.Desktop.Value;
                // Under this package each prescription carries a Drug with its name; the same
                // reads under the other package below leave Drug null.
                Assert.Equal("Atorvastatin 20 mg tablet", desktop.GetLastPrescription(1).Drug.Name);
                Assert.Equal(new[] { "Amoxicillin 500 mg capsule", "Metformin 500 mg tablet" }, desktop.GetPrescriptions(1, 0, 2).Select(p => p.Drug.Name));
                Assert.Equal(new[] { "Metformin 500 mg tablet", "Atorvastatin 20 mg tablet" }, desktop.GetRepeatPrescriptions(1, 0, 0, 5).Select(p => p.Drug.Name));
            }

            using (var services = TestEnvironment.Desktop("Best Practice"))
            {
                var desktop = services.Desktop.Value;
                Assert.Null(desktop.GetLastPrescription(1).Drug);
                Assert.All(desktop.GetPrescriptions(1, 0, 5), p => Assert.Null(p.Drug));
            }
        }

        [Fact]
        public void AnUnknownPackageIsRefused()
        {
            Assert.Throws<NotSupportedException>(() => PracticeSoftwareContext.Create("zedmed", TestEnvironment.Connection));

            using (var services = TestEnvironment.Desktop())
            {
                // The unknown name is set after start, and the desktop reads then refuse it with
                // the same NotSupportedException.
                services.DesktopSettings.PracticePackage = "genie";
                Assert.Throws<NotSupportedException>(() => services.Desktop.Value.GetPractitioners());
            }
        }
    }
}
