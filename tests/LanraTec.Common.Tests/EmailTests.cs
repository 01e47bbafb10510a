/*
 * Sends real messages through EmailService to an SMTP server on localhost port 2525, then finds
 * them as files in that server's mail drop folder. The folder is located by walking up from the
 * test output folder to the first one holding a stubs directory. Each test tags a subject or
 * surname with a fresh GUID marker so Received can pick its own message out of a folder shared
 * with earlier runs. The static subject and body builders are also checked directly, including
 * missing practice data and a null settings object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Services;
using LanraTec.Models.Api;
using LanraTec.Models.Azure;
using LanraTec.Models.Utilities;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// Email through SMTP, against the stand-in SMTP server and its mailbox folder.
    /// </summary>
    public class EmailTests
    {
        /// <summary>
        /// Each test builds its own service with the same server, credentials and default
        /// recipient; the default recipient is where a Send with no user or model goes.
        /// </summary>
        private static EmailService Service() => new EmailService("localhost", 2525, "lanratec", "stand-in", "support@lanratec.example", "LanraTec Support");

        /// <summary>
        /// The one message in the stand-in's mailbox whose text holds the marker, with its
        /// quoted-printable soft breaks joined.
        /// </summary>
        private static string Received(string marker)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder per pass; TrimEnd drops a trailing separator so GetDirectoryName
            // yields the parent rather than the same folder.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return Directory.GetFiles(Path.Combine(folder, "stubs", "logs", "mail", "new"))
                            .Select(file => File.ReadAllText(file).Replace("=\r\n", "").Replace("=\n", "").Replace("=3D", "="))
                            .Single(text => text.Contains(marker));
        }

        [Fact]
        public void MessagesReachTheirRecipients()
        {
            var marker = Guid.NewGuid().ToString("N");
            using (var email = Service())
            {
                // The three calls cover each Send overload: subject and HTML to the default
                // recipient, a full EmailModel with Html false (expected as text/plain), and
                // subject and HTML to a UserModel's address and display name.
                email.Send("Default " + marker, "<p>to support</p>");
                email.Send(new EmailModel { Subject = "Model " + marker, Message = "plain text", RecipientEmail = "gp@practice.example", RecipientName = "Dr Who", Html = false });
                email.Send("User " + marker, "<p>hello</p>", new UserModel { Email = "user@practice.example", DisplayName = "Alice Nguyen" });
            }

            Assert.Contains("To: \"LanraTec Support\" <support@lanratec.example>", Received("Default " + marker));
            var model = Received("Model " + marker);
            Assert.Contains("To: \"Dr Who\" <gp@practice.example>", model);
            Assert.Contains("text/plain", model);
            Assert.Contains("To: \"Alice Nguyen\" <user@practice.example>", Received("User " + marker));
        }

        [Fact]
        public void WelcomeEmailCarriesThePracticeTable()
        {
            var marker = Guid.NewGuid().ToString("N");
            var user = new CreateUserModel { Email = "new@practice.example", GivenName = "Mary", Surname = marker, Username = "mjones", Password = "p@ss!", ChangePassword = true };
            using (var email = Service())
                email.Send(user, new List<PracticeDetailModel> { new PracticeDetailModel { PracticeName = "Northside", PracticeToken = "token-1" } });

            var message = Received(marker);
            Assert.Contains("Subject: Welcome to LanraTec", message);
            Assert.Contains("<tr><td>Northside</td><td>token-1</td></tr>", message);
            Assert.Contains("You will be required to change your password", message);
            // With an empty practice list the welcome body has no token table header, so "Practice
            // Token" appears only when practices are given.
            Assert.DoesNotContain("Practice Token", EmailService.GetWelcomeBody(user, new List<PracticeDetailModel>()));
        }

        [Fact]
        public void SupportSubjectAndBodyNameThePracticeAndPractitioner()
        {
            using (var services = TestEnvironment.Desktop())
            {
                services.PractitionerSettings.UpdatePractitioner(2, "Robert Smith");
                // Expected as title, " - ", the Localhost environment and practice id 1 from
                // TestEnvironment's default token, followed by a trailing space.
                Assert.Equal("Crash - Localhost 1 ", EmailService.GetSupportSubject("Crash", services));
                var body = EmailService.GetSupportBody("stack", services);
                // The practice block lists the practice id, then the practitioner id and name set
                // just above.
                Assert.Contains("<p><strong>Practice:</strong><br>1 <br>2 Robert Smith</p>", body);
                Assert.Contains("<pre>stack</pre>", body);
            }

            using (var services = TestEnvironment.CleanStart(Applications.Setup))
                Assert.StartsWith("<p><strong>Practice:</strong><br>Not Set</p>", EmailService.GetSupportBody("stack", services));

            // The cast selects the IAppSettings overload; a null settings object is refused with
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => EmailService.GetSupportSubject("Crash", (Settings.IAppSettings)null));
        }

        [Fact]
        public void AUserWithoutAnAddressIsRefused()
        {
            using (var email = Service())
            {
                // Both the welcome overload and the UserModel overload refuse a recipient with no
                // email with ArgumentException.
                Assert.Throws<ArgumentException>(() => email.Send(new CreateUserModel { GivenName = "No", Surname = "Mail" }, new List<PracticeDetailModel>()));
                Assert.Throws<ArgumentException>(() => email.Send("Subject", "Message", new UserModel()));
            }
        }
    }
}
