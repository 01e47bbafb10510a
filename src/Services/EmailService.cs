/*
 * Sends email through one SMTP server over SSL and builds HTML bodies and subjects for support and
 * welcome messages. The constructor fixes the server, the credentials and one configured address.
 * That address is the sender of every message and the recipient whenever none is given. The static
 * builders need no instance. Each Send overload checks its input, picks a MailAddress and passes
 * on to Send(subject, message, recipient, html).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using LanraTec.Common.Settings;
using LanraTec.Common.Status;
using LanraTec.Models.Api;
using LanraTec.Models.Azure;
using LanraTec.Models.Utilities;

namespace LanraTec.Common.Services
{
    public class EmailService : BaseStatusClass, IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Created in the constructor, used by every send and released by Dispose.
        /// </summary>
        private readonly SmtpClient _smtp;
        /// <summary>
        /// Used as From on every message and as To when no recipient is supplied.
        /// </summary>
        private readonly string _smtpRecipient;
        private readonly string _smtpRecipientName;

        public EmailService(string smtpServer, int smtpPort, string smtpUsername, string smtpPassword, string smtpRecipient, string smtpRecipientName)
        {
            _smtpRecipient = smtpRecipient;
            _smtpRecipientName = smtpRecipientName;
            _smtp = new SmtpClient(smtpServer)
            {
                Port = smtpPort,
                Credentials = new NetworkCredential(smtpUsername, smtpPassword),
                EnableSsl = true
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeat calls return here, so the client is disposed only once.
            if (_disposed)
                return;

            if (disposing)
                _smtp?.Dispose();

            _disposed = true;
        }
        
        public static string GetSupportBody(string message, ApplicationServices services)
        {
            // Pulls the information and both settings objects from services; a null services
            // throws NullReferenceException.
            return GetSupportBody(message, services.Information, services.ApplicationSettings, services.PractitionerSettings);
        }

        public static string GetSupportBody(string message, ApplicationInformation information, IAppSettings applicationSettings, PractitionerSettings practitionerSettings = null)
        {
            // practitionerSettings may be null, but information and applicationSettings are
            // required.
            if (information == null || applicationSettings == null)
                throw new ApplicationException("Information and/or Practice Settings are not set.");

            var practice = "Not Set";
            // Reads Not Set unless PracticeID is positive. A practitioner with a positive id is
            // still appended on a new line, giving Not Set<br>7 Smith.
            if (applicationSettings.PracticeID > 0)
                practice = $"{applicationSettings.PracticeID} {applicationSettings.PracticeName}";
            if (practitionerSettings != null && practitionerSettings.PractitionerId > 0)
                practice += $"<br>{practitionerSettings.PractitionerId} {practitionerSettings.PractitionerName}";

            // Machine name and OS version come from Environment at call time, not from
            // information.
            return $"<p><strong>Practice:</strong><br>{practice}</p><p><strong>Application:</strong><br>{information.Title} ({information.Version}, {applicationSettings.Environment})<br>{Environment.MachineName} ({Environment.OSVersion})</p><p><strong>Message:</strong></p><pre>{message}</pre>";
        }

        public static string GetSupportSubject(string subject, ApplicationServices services)
        {
            return GetSupportSubject(subject, services.ApplicationSettings);
        }

        public static string GetSupportSubject(string subject, IAppSettings applicationSettings)
        {
            if (applicationSettings == null)
                throw new ApplicationException("Practice Settings are not set.");

            // For example, subject Error, environment Live, id 12 and name Central give Error -
            // Live 12 Central.
            return $"{subject} - {applicationSettings.Environment} {applicationSettings.PracticeID} {applicationSettings.PracticeName}";
        }
        
        public static string GetWelcomeBody(CreateUserModel user, List<PracticeDetailModel> practiceDetails)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            // ChangePassword chooses which first-sign-in paragraph goes into the body.
            var changePassword = user.ChangePassword
                ? "<p>You will be required to change your password and accept the LanraTec End User License Agreement when you first sign in.</p>"
                : "<p>You will be required to accept the LanraTec End User License Agreement when you first sign in.</p>";

            var practiceTable = "";
            // The practice table is added only when there is at least one entry; a null list
            // throws ArgumentNullException from Any.
            if (practiceDetails.Any())
            {   
                practiceTable += "<p>Use the practice details shown when prompted whilst setting up LanraTec Desktop or LanraTec Extractor tools.</p>";
                practiceTable += "<table border=\"0\">";
                practiceTable += "<tr><td><strong>Practice Name</strong></td><td><strong>Practice Token</strong></td></tr>";
                foreach (var practiceDetail in practiceDetails)
                    practiceTable += "<tr><td>" + practiceDetail.PracticeName + "</td><td>" + practiceDetail.PracticeToken + "</td></tr>";
                practiceTable += "</table></p>";
            }

            // The account table shows GivenName, Surname, Username and Password as the model holds
            // them, and the footer year comes from DateTime.Now.
            return $"<p>Hi {user.GivenName},</p><p>Welcome to <strong>LanraTec&trade;</strong>. Your new account has been created.</p><table border=\"0\"><tbody><tr><td><strong>Name:</strong></td><td>{user.GivenName} {user.Surname}</td></tr><tr><td><strong>Username:</strong></td><td>{user.Username}</td></tr><tr><td><strong>Password:</strong></td><td>{user.Password}</td></tr></tbody></table><p>Use your username and password to sign in at <a href=\"https://portal.contoso.example/signin\">https://portal.contoso.example/signin</a>.</p>{changePassword}<p>Change your account details at any time by visiting <a href=\"https://portal.contoso.example/me\">https://portal.contoso.example/me</a>.</p>{practiceTable}<p>If you did not request a <strong>LanraTec</strong> account, or are having trouble signing in, please contact <strong>LanraTec</strong> support at <a href=\"https://portal.contoso.example/contact\">https://portal.contoso.example/contact</a>.</p><p>&nbsp;</p><p>Regards,<br>The LanraTec Team</p><p><small>LanraTec &trade; and &copy; 2017-{DateTime.Now.Year} Contoso Group | Contoso Ltd (ABN 00000000000), trading as Contoso Clinics. All Rights Reserved.</small></p>";
        }

        public void Send(string subject, string message, MailAddress recipient = null, bool html = true)
        {
            // Empty subject or message text is replaced with fixed defaults instead of raising an
            // error.
            if (string.IsNullOrEmpty(subject))
                subject = "No Subject.";

            if (string.IsNullOrEmpty(message))
                message = "No Message.";

            var mailMessage = new MailMessage
            {
                Body = message,
                From = new MailAddress(_smtpRecipient, _smtpRecipientName),
                IsBodyHtml = html,
                Subject = subject
            };

            // With no recipient given, the message goes to the configured address, so it is sent
            // from and to the same mailbox.
            mailMessage.To.Add(recipient ?? new MailAddress(_smtpRecipient, _smtpRecipientName));
            // Sends synchronously; any SmtpClient failure propagates to the caller as an
            // exception.
            _smtp.Send(mailMessage);
        }

        public void Send(EmailModel email)
        {
            if (email == null)
                throw new ArgumentNullException(nameof(email));

            // An empty RecipientEmail leaves recipient null, which sends the mail to the
            // configured address.
            var recipient = !string.IsNullOrEmpty(email.RecipientEmail) ? new MailAddress(email.RecipientEmail, email.RecipientName) : null;
            Send(email.Subject, email.Message, recipient, email.Html);
        }

        public void Send(CreateUserModel user, List<PracticeDetailModel> practiceDetails)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            // The user's own address is required because this overload never falls back to the
            // configured address.
            if (string.IsNullOrEmpty(user.Email))
                throw new ArgumentException("The users email address has not been provided.", nameof(user));

            // Display name is GivenName and Surname joined by a space, and the body is sent as
            // HTML.
            Send("Welcome to LanraTec", GetWelcomeBody(user, practiceDetails), new MailAddress(user.Email, user.GivenName + " " + user.Surname));
        }

        public void Send(string subject, string message, UserModel user, bool html = true)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            if (string.IsNullOrEmpty(user.Email))
                throw new ArgumentException("The users email address has not been provided.", nameof(user));

            // Addresses the user by DisplayName and passes html through unchanged.
            Send(subject, message, new MailAddress(user.Email, user.DisplayName), html);
        }
    }
}
