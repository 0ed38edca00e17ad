/*
 * Tests checkVersion, which reads a version list from the IMUpdateVersionsUrl setting and compares
 * it with the program's own version. Also tests WebServiceResultN3, which reports a result through
 * the SOAP client whose URL comes from the service setting. The tests change these settings in
 * memory through Private.Setting. Dispose puts the defaults back after every test because the
 * settings object is shared by the whole process. Version lists are local files passed as file
 * URIs, and reports go either to a local listener or to a port where nothing listens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SchemaReplacement_TPP.Tests
{
    // The report tests need the web service stand-in running (stubs/services.sh start).
    public class WebServiceTests : IDisposable
    {
        /// <summary>
        /// The SOAP client's constructor copies this setting into its Url. A client reads the value
        /// that is set at the moment it is created.
        /// </summary>
        private const string Service = "SchemaReplacement_TPP_IMKeyDeliveryN3_IMKeyDeliveryService";
        private const string StandIn = "http://127.0.0.1:8765/IMKeyDeliveryN3/IMKeyDeliveryService.asmx";
        /// <summary>
        /// Port 9 on the loopback address, where the connection is expected to be refused quickly.
        /// </summary>
        private const string NothingListening = "http://127.0.0.1:9/IMKeyDeliveryN3/IMKeyDeliveryService.asmx";
        private readonly SchemaReplacement form = new SchemaReplacement();
        private readonly string folder = Private.TempFolder();
        // the version the program reads as its Application.ProductVersion
        private static readonly string Version = typeof(SchemaReplacement).Assembly.GetName().Version.ToString();

        public void Dispose()
        {
            // Restores the default values written in the settings class.
            Private.Setting("IMUpdateVersionsUrl", "https://installer-updates.example/IMWebsite/Installers/IMUpdateVersions.txt");
            Private.Setting(Service, "https://installer-updates.example/IMKeyDeliveryN3/IMKeyDeliveryService.asmx");
        }

        private bool CheckVersion(string list, bool qa = false)
        {
            string path = Path.Combine(folder, "IMUpdateVersions.txt");
            // A null list writes no file, so the URI points at a missing file in this test's new
            // folder.
            if (list != null) { File.WriteAllText(path, list); }
            Private.Setting("IMUpdateVersionsUrl", new Uri(path).AbsoluteUri);
            // QA is the flag the tests use in place of the qateam argument.
            Private.Set(form, "QA", qa);
            return (bool)Private.Call(form, "checkVersion");
        }

        [Fact]
        public void A_LIVE_or_PILOT_listing_of_this_version_passes()
        {
            // List lines read STATUS-Name:version, and the line for another tool is skipped. pilot
            // stays false for a LIVE match and turns true for a PILOT one.
            Assert.True(CheckVersion("LIVE-OtherTool:2.0.0.0\r\nLIVE-EvmeriaTPPSqlRunner:" + Version + "\r\n"));
            Assert.False((bool)Private.Get(form, "pilot"));
            Assert.True(CheckVersion("PILOT-EvmeriaTPPSqlRunner:" + Version + "\r\n"));
            Assert.True((bool)Private.Get(form, "pilot"));
            Assert.Contains("checkVersion: SUCCESS (PILOT)", Private.Log(form));
            Assert.True((bool)Private.Get(form, "Result"));
        }

        [Fact]
        public void A_list_without_this_version_stops_the_run()
        {
            Assert.False(CheckVersion("LIVE-EvmeriaTPPSqlRunner:0.9.0.0\r\n"));
            Assert.Contains("checkVersion: FAILED: this is " + Version + ". Latest is LIVE-EvmeriaTPPSqlRunner:0.9.0.0", Private.Log(form));
            Assert.False((bool)Private.Get(form, "Result"));
        }

        [Fact]
        public void An_unreachable_list_stops_the_run_unless_qateam_is_given()
        {
            Assert.False(CheckVersion(null));
            // With QA set, the missing list still lets the run go on, but Result stays false.
            Assert.True(CheckVersion(null, true));
            Assert.Contains("Update will continue anyway as QA parameter detected", Private.Log(form));
            Assert.False((bool)Private.Get(form, "Result"));
        }

        [Fact]
        public void The_result_is_reported_to_the_web_service()
        {
            Private.Setting(Service, StandIn);
            // The arguments are the code, the ID, the version text, the message, the retry count
            // and the result. The log shows the message with its outer spaces trimmed.
            Private.Call(form, "WebServiceResultN3", "A81001", 19, "1.0.0.0 - EvmeriaTPPSqlRunner", " all done END. ", 0, true);
            Assert.Contains("WebServiceN3 result: Recorded A81001 (clinical system 19, 1.0.0.0 - EvmeriaTPPSqlRunner): SUCCESS - all done END.", Private.Log(form));
        }

        [Fact]
        public void With_no_retries_an_unreachable_service_is_logged_without_waiting()
        {
            Private.Setting(Service, NothingListening);
            var clock = Stopwatch.StartNew();
            Private.Call(form, "WebServiceResultN3", "A81001", 19, "1.0.0.0", "message END.", 0, true);
            // With 0 retries there is one attempt: the error is logged within 10 seconds and no
            // WAIT line appears.
            Assert.True(clock.Elapsed.TotalSeconds < 10);
            Assert.Contains("WebServiceN3 result: ERROR: ", Private.Log(form));
            Assert.DoesNotContain("WAIT", Private.Log(form));
        }

        [Fact]
        public void A_retried_report_sends_the_same_message()
        {
            Private.Setting(Service, NothingListening);
            // This partial text does not appear in the retried report, which carries the whole
            // message again.
            Private.Set(form, "returnMessage", "partial message | ");
            // the service comes up while the program waits to try again
            var service = new Thread(() => { Thread.Sleep(2000); Private.Setting(Service, StandIn); });
            service.Start();
            // One retry means a failed first attempt, the logged wait, and then a second attempt
            // that reaches the listener.
            Private.Call(form, "WebServiceResultN3", "A81001", 19, "1.0.0.0", "whole message END.", 1, true);
            service.Join();
            Assert.Contains("WAIT: Will try to connect again in 30 seconds", Private.Log(form));
            Assert.Contains("SUCCESS - whole message END.", Private.Log(form));
        }
    }
}
