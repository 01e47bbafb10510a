/*
 * Sends Application Insights events, traces and exceptions through one TelemetryClient, attaching
 * a string property bag to each item. The many TrackEvent and TrackTrace overloads build a
 * dictionary from an id, entity, result or item count and pass it to one core overload, which adds
 * user properties and sends. TrackException does the same and returns a short error id.
 * AddDesktopProperties and AddUserProperties also write to Telemetry.Context, which lives on the
 * shared client, so values set by one call stay on every later item until they are overwritten.
 * Dispose flushes buffered items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using LanraTec.Common.Settings;
using LanraTec.Common.Status;

namespace LanraTec.Common.Services
{
    public class TelemetryService : BaseStatusClass, IDisposable
    {
        // PROPERTIES
        private bool _disposed;
        /// <summary>
        /// Created once in the constructor; its Context carries the device, session and user values
        /// that the helpers below set.
        /// </summary>
        public TelemetryClient Telemetry { get; private set; }

        public TelemetryService()
        {
            Telemetry = new TelemetryClient();
        }

        /// <summary>
        /// Fills both the property bag and the client context from each of the three sources that
        /// is not null, and skips a null source. Dictionary.Add throws on a duplicate key, so the
        /// bag passed in must not already hold any key added here.
        /// </summary>
        private void AddDesktopProperties(Dictionary<string, string> properties, ApplicationInformation application, DesktopSettings settings, PractitionerSettings practitioner)
        {
            // Add known properties.
            if (application != null)
            {
                Telemetry.Context.Component.Version = application.Build;
                Telemetry.Context.Device.Id = Environment.MachineName;
                Telemetry.Context.Device.OperatingSystem = Environment.OSVersion.VersionString;
                // Ensure session uses UPPER_CASE.
                Telemetry.Context.Session.Id = application.Session.ToString().ToUpperInvariant();
                // Both user ids start as the Windows user; AddUserProperties replaces them when a
                // Guid userId is given.
                Telemetry.Context.User.AuthenticatedUserId = application.WindowsUser;
                Telemetry.Context.User.Id = application.WindowsUser;
                properties.Add("Application", application.UserAgent);
                properties.Add("Application Version", application.Version.ToString());
                // For example, a user agent of Desk with version 1.2 gives "Desk\1.2".
                properties.Add("Client", $"{application.UserAgent}\\{application.Version}");
            }

            if (settings != null)
            {
                properties.Add("Practice Id", settings.PracticeID.ToString(CultureInfo.InvariantCulture));
                properties.Add("Practice", settings.PracticeName);
                properties.Add("Practice Software", settings.PracticePackage);
                properties.Add("Environment", settings.Environment.ToString());
            }

            if (practitioner != null)
            {
                properties.Add("Staff Id", practitioner.PractitionerId.ToString(CultureInfo.InvariantCulture));
                properties.Add("Staff", practitioner.PractitionerName);
            }
        }

        /// <summary>
        /// Adds "user" only for an authenticated identity and "userid" only when a Guid is given,
        /// so with neither the bag is left unchanged.
        /// </summary>
        private void AddUserProperties(Dictionary<string, string> properties, IPrincipal user = null, Guid? userId = null)
        {
            // Add authenticated user if available.
            if (user != null && user.Identity != null && user.Identity.IsAuthenticated)
                properties.Add("user", user.Identity.Name);

            if (userId != null)
            {
                // Authenticated and current user account ids populated to allow correlation in workspace insights.
                Telemetry.Context.User.AuthenticatedUserId = userId?.ToString();
                Telemetry.Context.User.Id = userId?.ToString();
                // The same Guid text as the context ids, so properties and context can be matched.
                properties.Add("userid", userId.ToString());
            }
        }

        /// <summary>
        /// Cleanup of components before application ends.This program only.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Flush sends buffered telemetry before shutdown; any exception it throws is
            // swallowed, so a failed flush does not escape Dispose.
            if (disposing)
                try
                {
                    Telemetry?.Flush();
                }
                catch
                {
                }

            _disposed = true;
        }

        /// <summary>
        /// Core event overload that every other TrackEvent reaches. A caller's dictionary is
        /// changed in place, so it afterwards holds the "user" and "userid" keys, and reusing it
        /// for another call with the same user makes Add throw.
        /// </summary>
        public void TrackEvent(string name, IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            if (properties == null)
                properties = new Dictionary<string, string>();

            AddUserProperties(properties, user, userId);

            Telemetry.TrackEvent(name, properties);
        }

        /// <summary>
        /// Adds the id and optional entity text, then passes them to the core overload; the int and
        /// Guid overloads below come here after turning their id into text.
        /// </summary>
        public void TrackEvent(string name, string id, object entity = null, IPrincipal user = null, Guid? userId = null)
        {
            var properties = new Dictionary<string, string>
            {
                { "id", id }
            };
            if (entity != null)
                properties.Add("entity", entity.ToString());

            TrackEvent(name, user, userId, properties);
        }

        public void TrackEvent(string name, int id, bool result, IPrincipal user = null, Guid? userId = null)
        {
            var properties = new Dictionary<string, string>
            {
                { "id", id.ToString() },
                { "result", result.ToString() }
            };

            TrackEvent(name, user, userId, properties);
        }

        public void TrackEvent<TEntity>(string name, List<TEntity> items, IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            if (properties == null)
                properties = new Dictionary<string, string>();

            // Only the item count is sent, never the items; a null list throws here.
            properties.Add("count", items.Count.ToString());
            TrackEvent(name, user, userId, properties);
        }

        public void TrackEvent(string name, int id, object entity = null, IPrincipal user = null, Guid? userId = null)
        {
            TrackEvent(name, id.ToString(), entity, user, userId);
        }

        public void TrackEvent(string name, Guid id, object entity = null, IPrincipal user = null, Guid? userId = null)
        {
            TrackEvent(name, id.ToString(), entity, user, userId);
        }

        /// <summary>
        /// Desktop details are attached but no user is passed, so AddUserProperties adds nothing
        /// and the user ids stay as the Windows user set when Information is present. The error id
        /// is discarded.
        /// </summary>
        public void TrackException(StatusChangedEventArgs args, ApplicationServices services)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            var properties = new Dictionary<string, string>();
            if (services != null)
                AddDesktopProperties(properties, services.Information, services.DesktopSettings, services.PractitionerSettings);
            TrackException(args.Exception, args.Message, null, null, properties);
        }

        public string TrackException(StatusChangedEventArgs args, IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            return TrackException(args.Exception, args.Message, user, userId, properties);
        }

        /// <summary>
        /// Core exception overload; it returns the same error id it sends as "errorid", so the
        /// caller can quote it to find the logged item.
        /// </summary>
        public string TrackException(Exception exception, string name = "", IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            // null keyword does not allow for parameterless calls.
            if (properties == null)
                properties = new Dictionary<string, string>();

            // A Guid's text has five dash-separated groups, and joining the first two gives 12 hex
            // characters, e.g. a1b2c3d4-e5f6-... gives a1b2c3d4e5f6.
            var ids = Guid.NewGuid().ToString().Split('-');
            var errorId = ids[0] + ids[1];

            // The default empty name adds no "function" property.
            if (!string.IsNullOrEmpty(name))
                properties.Add("function", name);

            properties.Add("errorid", errorId);

            AddUserProperties(properties, user, userId);
            Telemetry?.TrackException(exception, properties);

            return errorId;
        }

        public void TrackTrace(StatusChangedEventArgs args, ApplicationServices services)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            var properties = new Dictionary<string, string>();
            if (services != null)
                AddDesktopProperties(properties, services.Information, services.DesktopSettings, services.PractitionerSettings);
            TrackTrace(args.Message, args.Category, null, null, properties);
        }

        public void TrackTrace(StatusChangedEventArgs args, IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            TrackTrace(args.Message, args.Category, user, userId, properties);
        }

        /// <summary>
        /// Core trace overload. Error and Warning map to their own severity levels, and every other
        /// category, including Info, maps to Information.
        /// </summary>
        public void TrackTrace(string name, StatusCategory status = StatusCategory.Info, IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            if (properties == null)
                properties = new Dictionary<string, string>();

            AddUserProperties(properties, user, userId);

            SeverityLevel severity;
            switch (status)
            {
                case StatusCategory.Error:
                    severity = SeverityLevel.Error;
                    break;

                case StatusCategory.Warning:
                    severity = SeverityLevel.Warning;
                    break;

                default:
                    severity = SeverityLevel.Information;
                    break;
            }

            Telemetry.TrackTrace(name, severity, properties);
        }

        public void TrackTrace(string name, string id, object entity = null, StatusCategory status = StatusCategory.Info, IPrincipal user = null, Guid? userId = null)
        {
            var properties = new Dictionary<string, string>
            {
                { "id", id }
            };
            if (entity != null)
                properties.Add("entity", entity.ToString());

            TrackTrace(name, status, user, userId, properties);
        }

        public void TrackTrace(string name, int id, bool result, StatusCategory status = StatusCategory.Info, IPrincipal user = null, Guid? userId = null)
        {
            var properties = new Dictionary<string, string>
            {
                { "id", id.ToString() },
                { "result", result.ToString() }
            };

            TrackTrace(name, status, user, userId, properties);
        }

        public void TrackTrace<TEntity>(string name, List<TEntity> items, StatusCategory status = StatusCategory.Info, IPrincipal user = null, Guid? userId = null, Dictionary<string, string> properties = null)
        {
            if (properties == null)
                properties = new Dictionary<string, string>();

            // As with events, only the count is sent, and a null list throws.
            properties.Add("count", items.Count.ToString());
            TrackTrace(name, status, user, userId, properties);
        }

        public void TrackTrace(string name, int id, object entity = null, StatusCategory status = StatusCategory.Info, IPrincipal user = null, Guid? userId = null)
        {
            TrackTrace(name, id.ToString(), entity, status, user, userId);
        }

        public void TrackTrace(string name, Guid id, object entity = null, StatusCategory status = StatusCategory.Info, IPrincipal user = null, Guid? userId = null)
        {
            TrackTrace(name, id.ToString(), entity, status, user, userId);
        }
    }
}
