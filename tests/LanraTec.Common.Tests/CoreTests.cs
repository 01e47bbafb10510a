/*
 * Checks the parts of LanraTec.Common that need no host: an HL7 patient message's segments, its
 * saving under each application, encryption, hashing and compression round trips, CSV export,
 * status relay, logging and log purging, role checks and small helpers. Each test that touches
 * files opens its own TestEnvironment.CleanStart in a using block, so that environment is disposed
 * when the block ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using LanraTec.Common.Encryption;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Exceptions;
using LanraTec.Common.Extensions;
using LanraTec.Common.Messages;
using LanraTec.Common.Status;
using LanraTec.Common.Threading;
using LanraTec.Models.Api;
using LanraTec.Models.Azure;
using LanraTec.Models.Core;
using LanraTec.Models.Data;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// What needs no host: HL7 messages, encryption and compression, CSV, the log, role
    /// checks and the small helpers.
    /// </summary>
    public class CoreTests
    {
        private static readonly PatientModel Patient = new PatientModel
        {
            Id = 101, FirstNames = "John", MiddleNames = "Paul", Surnames = "Citizen", PatientName = "John Citizen", DateOfBirth = new DateTime(1970, 3, 14),
            Gender = "male", AddressLine1 = "1 Main St", AddressLine2 = "Unit 2", Suburb = "Springfield", State = "NSW", Postcode = "2000", HomePhone = "02 9000 0001"
        };

        [Fact]
        public void PatientMessageIsBuiltAndSavedToTheMessagesFolder()
        {
            var message = new Hl7PatientMessage("Best Practice", "Northside", Patient, new PractitionerModel { HL7Name = "Nguyen Alice" }, "Check. Review | soon", "Review due");
            var lines = message.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            Assert.StartsWith("MSH|^~\\&|LanraTec|LanraTec - Alert|Best Practice|Northside|", lines[0]);
            Assert.EndsWith("||ORU^R01|00000001|P|2.3", lines[0]);
            // Id 101 fills two fields, the name is written Surnames^FirstNames, 14 March 1970
            // becomes 19700314, male becomes M and the address parts are joined with ^, while
            // MiddleNames does not appear.
            Assert.Equal("PID|1|101|101||Citizen^John||19700314|M|||1 Main St^Unit 2^Springfield^NSW^2000|AU|02 9000 0001", lines[1]);
            // HL7Name "Nguyen Alice" comes out as Dr^Nguyen^Alice, written in two fields.
            Assert.Equal("PV1|1|U||U|||Dr^Nguyen^Alice|Dr^Nguyen^Alice", lines[2]);
            Assert.StartsWith("OBR||1||GROUP951^Review due|||", lines[3]);
            // The text follows the title and "~~", and "Check. Review | soon" arrives as
            // "Check.~Review ~~ soon", so no bare | is left inside the segment.
            Assert.StartsWith("OBX|1|TX|Review due||Review due~~Check.~Review ~~ soon|||A|", lines[4]);
            Assert.StartsWith("OBX|2|NM|2823-3||4.2|mmol/L|3.5-5.2|A|||F|||", HL7Helper.GetOBX("NM", 2, "", "2823-3", "Potassium", 4.2, "mmol/L", "3.5-5.2", "F"));
            // Empty address arguments still give ^^^^, the separators between five empty address
            // parts.
            Assert.Equal("PID|1|7|7||Doe^Jane||||||^^^^|AU|", HL7Helper.GetPID(7, "Doe", "Jane", "", "", "", "", "", "", "", ""));

            // Under Extractor the saved file holds exactly ToString() and its name ends with the
            // patient's name, while under Desktop the same save must throw.
            using (var services = TestEnvironment.CleanStart(Applications.Extractor))
            {
                services.Files.SaveMessage(message);
                Assert.Equal(message.ToString(), File.ReadAllText(Path.Combine(services.Files.MessagesPath, message.Filename)));
                Assert.EndsWith(" John Citizen.hl7", message.Filename);
            }

            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
                Assert.StartsWith("SaveMessage: error writing message - ", Assert.Throws<Exception>(() => services.Files.SaveMessage(message)).Message);
        }

        [Fact]
        public void IdsAndStringsSurviveEncryption()
        {
            var helper = new EncryptHelper();
            Assert.Equal(42, helper.DecryptInteger(helper.EncryptInteger(42)));
            // EncryptInteger gives the same text for the same number every time and DecryptInteger
            // reverses it, while text that is not base64 throws FormatException.
            Assert.Equal(helper.EncryptInteger(42), helper.EncryptInteger(42));
            Assert.Equal("Mary Jones", helper.DecryptString(helper.EncryptString("Mary Jones")));
            Assert.NotEqual("Mary Jones", helper.EncryptString("Mary Jones"));
            Assert.Throws<FormatException>(() => helper.DecryptInteger("not base64!"));
        }

        [Fact]
        public void HashAndCompression()
        {
            // The expected value is the SHA-256 digest of "abc" in lowercase hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", new HashHelper().GetHash("abc"));

            var compression = new StringCompressionHelper();
            // The 500 repeated letters let Compress shrink the text, and the non-ASCII characters
            // check that both compressors keep them.
            var text = string.Join(" ", new string('a', 500), "Größe ✓");
            Assert.Equal(text, compression.GZipDecompress(compression.GZipCompress(text)));
            Assert.Equal(text, compression.Decompress(compression.Compress(text)));
            Assert.True(compression.Compress(text).Length < text.Length);
        }

        /// <summary>
        /// Skipped has no column in the expected CSV, so a list property is left out of the export.
        /// </summary>
        public class Row
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public DateTime? Seen { get; set; }
            public List<int> Skipped { get; set; }
        }

        [Fact]
        public void ListIsExportedToCsvWithNullCells()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                var csv = services.Files.ExecuteListToCSV(new List<Row> { new Row { Name = "a", Count = 1, Seen = new DateTime(2020, 1, 2) }, new Row { Name = null, Count = 2 }, new Row { Name = "Smith, \"Jo\"\nLee", Count = 3 } });
                // The expected output has a header of property names and null cells as the word
                // null. The DateTime is in the current culture's default form, a value with a
                // comma, quote or newline is quoted with its quotes doubled, and a line break
                // follows the last row.
                var lines = new[] { "Name,Count,Seen", $"a,1,{new DateTime(2020, 1, 2)}", "null,2,null", "\"Smith, \"\"Jo\"\"\nLee\",3,null", "" };
                Assert.Equal(string.Join(Environment.NewLine, lines), csv);
            }
        }

        [Fact]
        public void StatusIsLoggedExceptScreenOnlyAndOldLogsArePurged()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                var files = services.Files;
                var relayed = new List<StatusChangedEventArgs>();
                services.StatusChanged += (sender, e) => relayed.Add(e);
                // A status raised on the Reports service reaches the environment's StatusChanged,
                // with Warning mapped to the event log's Warning type.
                services.Reports.Value.OnStatusChanged(StatusCategory.Warning, "relayed");
                Assert.Equal(("relayed", System.Diagnostics.EventLogEntryType.Warning), (relayed[0].Message, relayed[0].EventLogType));

                // A ScreenOnly status is not logged, while an exception entry starts with its time
                // as yyyyMMdd HH:mm:ss (20240105 09:08:07), then four spaces, Error and the
                // message, with the exception text on the next line.
                files.Log(new StatusChangedEventArgs(StatusCategory.ScreenOnly, "screen"));
                files.Log(new StatusChangedEventArgs(new InvalidOperationException("broken"), new DateTime(2024, 1, 5, 9, 8, 7)));
                var log = File.ReadAllText(files.LogFile);
                Assert.StartsWith("20240105 09:08:07    Error broken" + Environment.NewLine + "System.InvalidOperationException: broken", log);
                Assert.DoesNotContain("screen", log);

                // A log named with the suffix given to DeleteLogs and dated three days back is
                // deleted, while the current log file stays.
                var old = Path.Combine(files.LogsPath, "20000101_someone_lanratec_tests.txt");
                File.WriteAllText(old, "old");
                File.SetCreationTime(old, DateTime.Now.AddDays(-3));
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
                files.DeleteLogs("lanratec_tests");
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(files.LogFile));
            }
        }

        [Fact]
        public void RolesAreCheckedAgainstGroupsPhnsAndPractices()
        {
            var group = Guid.NewGuid();
            var user = new GenericPrincipal(new GenericIdentity("user"), new[] { "reader", group.ToString() });
            var administrator = new GenericPrincipal(new GenericIdentity("admin"), new[] { "b8c53841-4953-452d-8adf-c07648bf1872" });

            // With several names, IsInRole is true if any one is held, and groups, PHNs and
            // practices match when their object id is one of the principal's roles.
            Assert.True(user.IsInRole("writer", "reader"));
            Assert.False(user.IsInRole("writer", "owner"));
            Assert.True(user.IsInRole(new GroupModel { ObjectId = group }));
            Assert.True(user.IsInRole(new PhnModel { GraphID = group }));
            Assert.True(user.IsInRole(new PracticeModel { GraphId = group }));
            Assert.False(user.IsInRole(new PracticeModel { GraphId = Guid.NewGuid() }));
            Assert.False(user.IsInRole((PracticeModel)null));
            // The administrator principal holds one fixed group id, and with it a practice with no
            // GraphId is refused but a PHN with any GraphID is accepted.
            Assert.False(administrator.IsInRole(new PracticeModel()));
            Assert.True(administrator.IsInRole(new PhnModel { GraphID = Guid.NewGuid() }));
        }

        [Fact]
        public void SmallHelpers()
        {
            ICollection<int> items = new List<int> { 1 };
            items.AddRange(new[] { 2, 3 });
            Assert.Equal(new[] { 1, 2, 3 }, items);
            Assert.Throws<ArgumentNullException>(() => items.AddRange(null));

            var thread = ThreadHelper.CreateThread(() => { }, "worker", ThreadPriority.BelowNormal);
            Assert.Equal(("worker", ThreadPriority.BelowNormal, ThreadState.Unstarted), (thread.Name, thread.Priority, thread.ThreadState));

            var inner = new InvalidOperationException("socket closed");
            var exception = new ConnectionException("Could not connect", inner);
            Assert.Equal("Could not connect", exception.Message);
            // ConnectionException keeps its own Message, but its ToString is the inner
            // exception's.
            Assert.Equal(inner.ToString(), exception.ToString());
        }
    }
}
