/*
 * Runs the built program end to end under Mono from a fresh temporary folder. Each run copies the
 * program's assemblies, writes the two ini files it reads, and waits for its startup prompt
 * window. It then answers the prompt by sending keys with xdotool and returns the log file the
 * program writes. Each test chooses the clinical systems ID and the keys, then checks which log
 * lines show the path the program took. Runs are slow because everything is polled: up to 30
 * seconds for the prompt and up to 60 seconds for the log to finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SchemaReplacement_TPP.Tests
{
    // Starts the built program from a copy of its output folder, as a user would, and answers its prompt with xdotool.
    public class EndToEndTests
    {
        private static string Run(string clinicalSystemsId, string keys)
        {
            string work = Private.TempFolder();
            string program = Path.Combine(work, "program");
            Directory.CreateDirectory(program);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (file.EndsWith(".dll") || Path.GetFileName(file).StartsWith("EvmeriaTPPSqlRunner.exe"))
                {
                    File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
                }
            }
            // On Mono the backslash is not a path separator, so Path.Combine keeps these Windows
            // paths as single file names inside work. The program, started with work as its
            // directory, opens them by those literal names.
            File.WriteAllText(Path.Combine(work, @"C:\EvmeriaShared\SelvoTo\Evmeria.ini"), "Practice Code=y01234\r\n");
            File.WriteAllText(Path.Combine(work, @"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini"), "ClinicalSystemsID=" + clinicalSystemsId + "\r\n");
            // For the same reason this is one file in work named "program\…log", which is where
            // the program's startup path plus a backslash and the log name ends up.
            string logFile = Path.Combine(work, @"program\EvmeriaTPPSqlRunner.log");

            // The tests in this document show that the qateam argument lets a failed version check
            // go on, and that retries=0 reports to the web service without waiting between
            // attempts.
            var start = new ProcessStartInfo("mono", "program/EvmeriaTPPSqlRunner.exe qateam retries=0") { WorkingDirectory = work, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // The program stays open after it finishes, so it is killed in the finally block
                // whether or not the assertions pass.
                try
                {
                    string prompt = "";
                    // Polls every 500 ms, up to 60 times, for a window titled exactly WARNING.
                    // Empty output from xdotool search means the window is not shown yet;
                    // otherwise the output is the window id.
                    for (int i = 0; i < 60 && prompt == ""; i++)
                    {
                        Thread.Sleep(500);
                        prompt = XDoTool("search --name ^WARNING$").Trim();
                    }
                    Assert.NotEqual("", prompt);
                    XDoTool("windowfocus " + prompt);
                    // The tests send Return to answer yes and Tab Return to answer no.
                    XDoTool("key " + keys);
                    // Waits at most 60 seconds for COMPLETE! in the log. On a timeout the loop
                    // just ends, and the window-title assertion below fails instead.
                    for (int i = 0; i < 120 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains("COMPLETE!")); i++)
                    {
                        Thread.Sleep(500);
                    }
                    Assert.NotEqual("", XDoTool("search --name \"^Updating Evmeria software. Complete!$\"").Trim());
                    return File.ReadAllText(logFile);
                }
                finally { process.Kill(); }
            }
        }

        /// <summary>
        /// Returns xdotool's standard output. The output is read to the end before WaitForExit so
        /// that a full pipe cannot block the child process.
        /// </summary>
        private static string XDoTool(string arguments)
        {
            var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void Answering_No_aborts_and_is_logged_as_a_failure()
        {
            // Answering no with ID 19 should abort before the version check, still logging the
            // practice code upper-cased and an overall failure.
            string log = Run("19", "Tab Return");
            Assert.Contains("NatCode: Y01234", log);
            Assert.Contains("SchemaReplacement: ***FAILED*** User selected NO and aborted the execution", log);
            Assert.DoesNotContain("checkVersion", log);
            Assert.Contains("Overall result = FAILED check log", log);
        }

        [Fact]
        public void Answering_Yes_on_a_clinical_system_other_than_TPP_is_refused()
        {
            // Answering yes with ID 20 gets past the version check only because of qateam, and the
            // clinical system check then refuses the update.
            string log = Run("20", "Return");
            Assert.Contains("Update will continue anyway as QA parameter detected", log);
            Assert.Contains("User selected YES and continued", log);
            Assert.Contains("Clinical System: ***FAILED*** ERROR: System is EMIS Web - cannot run the IM1 TPP update", log);
            Assert.DoesNotContain("TPP confirmed", log);
        }
    }
}
