/*
 * Tests three things at the level of a whole run. The first is reading the technician from a
 * remote support applet's session log. The second is how failed Logging steps change the overall
 * result written to the log file. The third is how closing the form schedules deletion of its
 * executable through cmd.exe. Tests that redirect the process through environment variables
 * restore them in finally.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SchemaReplacement_TPP.Tests
{
    public class RunTests
    {
        private readonly SchemaReplacement form = new SchemaReplacement();

        [Fact]
        public void LogMeIn_technician_is_read_from_the_applets_session_log_and_named()
        {
            string data = Private.TempFolder();
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Mono resolves the local application data folder from XDG_DATA_HOME, so the form
            // looks under this temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(data, "local"));
            try
            {
                // under Mono the applet's folder is named with the code's backslashes; a session folder that
                // cannot be moved aside (its renamed copy is there already) is the one in use
                string session = Path.Combine(data, @"local\LogMeIn Rescue Applet\LMIR0000.tmp");
                Directory.CreateDirectory(session);
                Directory.CreateDirectory(session + "0000");
                // The file name gets the same literal backslash, and the test expects the
                // technician ID to be turned into a name in both the log box and returnMessage.
                File.WriteAllLines(session + @"\session.log", new[] { "Started=1", "TechnicianID=17422469" });
                Private.Call(form, "GetLMISessionID");
                Assert.Contains("LMI ID: MARK ELLERY", Private.Log(form));
                Assert.Contains("LMI ID: MARK ELLERY", (string)Private.Get(form, "returnMessage"));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
        }

        [Fact]
        public void A_failed_step_is_marked_and_makes_the_overall_result_FAILED()
        {
            string logFile = Application.StartupPath + "\\EvmeriaTPPSqlRunner.log";
            // The old log is removed so that the read below sees only this run.
            File.Delete(logFile);
            // With no retries, WebServiceUpdate reports once and does not wait between attempts.
            Private.Set(form, "retries", 0);
            Private.Call(form, "Logging", "Step one", "went well", true, true);
            // The third argument is the step's result. False marks this step as failed.
            Private.Call(form, "Logging", "Step two", "went wrong", false, true);
            Private.Call(form, "WebServiceUpdate");
            string log = File.ReadAllText(logFile);
            File.Delete(logFile);
            Assert.Contains("Step two: ***FAILED*** went wrong", log);
            Assert.Contains("COMPLETE!: Overall result = FAILED check log", log);
            Assert.Contains("ERRORS listed above are as follows: " + Environment.NewLine + "-------", Private.Log(form));
            // Only the failed step is gathered into errorMessages.
            Assert.DoesNotContain("Step one", (string)Private.Get(form, "errorMessages"));
            Assert.EndsWith("Complete!", form.Text);
        }

        [Fact]
        public void Closing_deletes_the_executable_through_cmd_exe()
        {
            string stubs = Private.TempFolder();
            string record = Path.Combine(stubs, "args.txt");
            // A shell script named cmd.exe, put first on PATH, writes each argument it receives on
            // its own line. This lets the test compare the exact argument list.
            File.WriteAllText(Path.Combine(stubs, "cmd.exe"), "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > '" + record + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(stubs, "cmd.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            try
            {
                // The closing handler is invoked directly with a user-close event, rather than by
                // closing the form.
                Private.Call(form, "SchemaReplacement_FormClosing", form, new FormClosingEventArgs(CloseReason.UserClosing, false));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // The command starts without being waited on, so the test polls up to 5 seconds for
            // the record, then waits 200 ms more for the script to finish writing.
            for (int i = 0; i < 50 && !File.Exists(record); i++) { Thread.Sleep(100); }
            Thread.Sleep(200);
            string[] args = File.ReadAllLines(record);
            // choice with a 5-second default of Y acts as a delay before Del removes the
            // executable.
            Assert.Equal(new[] { "/C", "choice", "/C", "Y", "/N", "/D", "Y", "/T", "5", "&", "Del", Application.ExecutablePath }, args);
        }
    }
}
