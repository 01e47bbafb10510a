/*
 * Sends an event, a trace and an exception through services.Telemetry.Value, then fetches all
 * items the local ingestion endpoint recorded and picks each by a GUID marker. The trace must
 * carry the package, practitioner id and name, and environment from the settings set up in the
 * test. TrackException returns a 12-character error id that is also sent as the errorid property,
 * with the function name beside it.
 */
using System;
using System.Linq;
using System.Net.Http;
using LanraTec.Common.Enumerations;
using LanraTec.Common.Status;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// Events, traces and exceptions sent through Application Insights to the stand-in
    /// ingestion endpoint named by APPLICATIONINSIGHTS_CONNECTION_STRING.
    /// </summary>
    public class TelemetryTests
    {
        private static JToken Received(string marker)
        {
            // Single fails when the marker matches no recorded item or several, so each marker
            // text must be unique to its run.
            using (var client = new HttpClient())
                return JArray.Parse(client.GetStringAsync("https://localhost:5001/standin/telemetry").Result)
                             .Single(item => item.ToString().Contains(marker));
        }

        [Fact]
        public void EventsTracesAndExceptionsArrive()
        {
            var marker = Guid.NewGuid().ToString("N");
            string errorId;
            using (var services = TestEnvironment.Desktop())
            {
                services.PractitionerSettings.UpdatePractitioner(2, "Robert Smith");
                var telemetry = services.Telemetry.Value;
                telemetry.TrackEvent("event " + marker, 7, true);
                telemetry.TrackTrace(new StatusChangedEventArgs(StatusCategory.Warning, "trace " + marker), services);
                errorId = telemetry.TrackException(new InvalidOperationException("exception " + marker), "Report");
            }

            var data = Received("event " + marker)["data"]["baseData"];
            // Event values arrive as strings: id 7 as "7" and true as "True".
            Assert.Equal(("7", "True"), ((string)data["properties"]["id"], (string)data["properties"]["result"]));

            data = Received("trace " + marker)["data"]["baseData"];
            Assert.Equal("Warning", (string)data["severityLevel"]);
            Assert.Equal(("Best Practice", "2", "Robert Smith", "Localhost"), ((string)data["properties"]["Practice Software"], (string)data["properties"]["Staff Id"], (string)data["properties"]["Staff"], (string)data["properties"]["Environment"]));

            data = Received("exception " + marker)["data"]["baseData"];
            Assert.Equal(12, errorId.Length);
            Assert.Equal((errorId, "Report"), ((string)data["properties"]["errorid"], (string)data["properties"]["function"]));
        }
    }
}
