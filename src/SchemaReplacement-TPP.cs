/*
 * Runs a confirmation-gated replacement of a PostgreSQL schema and one SQL Server configuration
 * row, then reports the outcome to a web service. The Load handler gathers practice code, system
 * ID, user, machine and admin state, and asks the user to confirm. It then checks this build
 * against a downloaded version list and, for three accepted system IDs only, runs the embedded
 * schema script and rewrites the row. Every step reports through Logging, which sets Result false
 * on any failure and feeds returnMessage and errorMessages. Passwords come from lazily cached
 * properties, all work runs synchronously on the UI thread, and closing the form schedules
 * deletion of the executable.
 */
using Evmeria.Orpheus.IM1.BaseControl.Utilities;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SchemaReplacement_TPP
{
    public partial class SchemaReplacement : Form
    {
        /// <summary>
        /// Set from a showui argument but forced true in the Load handler before any work; when
        /// false, WebServiceResultN3 exits the application after reporting.
        /// </summary>
        private bool showUI = false;
        //used to set the wait time between service checks
        private int serviceTimeout = 30000;
        /// <summary>
        /// Set by checkVersion to record whether this build matched a PILOT- or a LIVE- entry in
        /// the downloaded version list.
        /// </summary>
        private bool pilot = false;
        /// <summary>
        /// Clinical system ID filled by getClinSys, where 0 means not found. It gates the schema
        /// work in Load (19, 22 or 23 only) and picks the PostgreSQL database name in
        /// runPostGresSQLcmd.
        /// </summary>
        private int ClinSysID = 0;
        /// <summary>
        /// Overall outcome. It starts true, and Logging sets it false on any entry logged with
        /// success false. Nothing sets it back, so one failure anywhere marks the whole run failed,
        /// and that is what the web service receives.
        /// </summary>
        private bool Result = true;
        /// <summary>
        /// Accumulates every Logging entry made with returnToDash true, each as "event: message"
        /// followed by " | "; WebServiceUpdate sends it as the install message.
        /// </summary>
        private string returnMessage = "";
        /// <summary>
        /// Accumulates the failure entries written by Logging's append branch; WebServiceUpdate
        /// prints it at the end when Result is false.
        /// </summary>
        private string errorMessages = "";
        /// <summary>
        /// Practice code from getNatCode, upper-cased once found; the lower-case sentinel "unknown"
        /// is how getNatCode tells whether a source has supplied it yet.
        /// </summary>
        private string NatCode = "unknown";
        private string userName = "unknown";
        private string machineName = "unknown";
        /// <summary>
        /// Set by a qateam argument; it lets checkVersion return true when the build is not listed
        /// or when the version download fails.
        /// </summary>
        private bool QA = false;
        /// <summary>
        /// Overwritten by checkVersion with the product version plus the runner name. If the user
        /// declines the prompt, checkVersion never runs, and this default text is what the web
        /// service receives.
        /// </summary>
        private string InstallerVersion = "version unknown";
        private string ClinSysName = "unknown";
        private string SourceConfigDirValue = "NotSet";
        /// <summary>
        /// Number of extra attempts WebServiceResultN3 makes after the first one; a retries=N or
        /// /retries=N argument overrides it.
        /// </summary>
        private int retries = 10;
        /// <summary>
        /// Searched first by getNatCode for a "practice code=" line.
        /// </summary>
        private string Evmeria_ini_location = @"C:\EvmeriaShared\SelvoTo\Evmeria.ini";
        /// <summary>
        /// Second source for getNatCode, which looks for the key "practice_code=".
        /// </summary>
        private string APSClient_ini_location = @"C:\Windows\APSClient.ini";
        /// <summary>
        /// First source for getClinSys, searched for "clinicalsystemsid=".
        /// </summary>
        private string ApUtilityConfig_ini_location = @"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini";
        /// <summary>
        /// Read by both getClinSys and getNatCode as their fallback source.
        /// </summary>
        private string SQSHosts_ini_location = @"C:\Windows\SQSHosts.ini";

        /// <summary>
        /// Backing caches for the lazily computed key and password properties at the end of the
        /// class; each property refills its field only while the field is null or whitespace.
        /// </summary>
        private string _EncryptionKey;
        private string _BULKLOADDATABASEPASSWORD;
        private string _pgPassword;
        private string _qmsPassword;
        private string _sqlserverPassword;
        private string _sqlserverPasswordWB;
        private string _sqlserverPasswordlower;

        /// <summary>
        /// Only builds the controls; all work starts in SchemaReplacement_Load.
        /// </summary>
        public SchemaReplacement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Drives the whole run. getNatCode and getClinSys run first because checkVersion, the
        /// system ID check and the final report all read the fields they set. WebServiceUpdate runs
        /// last on every path, including when the user declines, so an outcome is always reported.
        /// </summary>
        private void SchemaReplacement_Load(object sender, EventArgs e)
        {
            string arg1 = "";
            // Arguments are matched case-insensitively by substring, so "/ShowUI" and "-showui"
            // both match; each argument triggers at most one branch.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                arg1 += arg;
                if (arg.ToLower().Contains("showui")) { showUI = true; }
                else if (arg.ToLower().Contains("qateam")) { QA = true; }
                else if (arg.ToLower().Contains("retries"))
                {
                    // Parses "retries=N" directly. For "/retries=5" the first Replace leaves "/5"
                    // and int.Parse throws. The catch then strips "/retries=" from the original
                    // text, giving "5", and retries becomes 5.
                    try { retries = int.Parse(arg.ToLower().Replace("retries=", "")); }
                    catch { retries = int.Parse(arg.ToLower().Replace("/retries=", "")); }
                }
            }
            //make sure the UI is shown so user knows the install is running
            showUI = true;
            // showUI was just forced true regardless of arguments, so the window is shown normally
            // and painted before the blocking work below; the Refresh is needed because Load holds
            // the UI thread.
            ShowInTaskbar = true;
            ShowIcon = true;
            WindowState = FormWindowState.Normal;
            Refresh();

            // Collects identity and environment facts first. Several of these log with
            // returnToDash true, so they appear at the start of the message sent to the web
            // service.
            getNatCode();
            getClinSys();
            Logging("Service timeout (ms)", serviceTimeout.ToString(), true, false);
            getUserName();
            getMachineName();
            GetLMISessionID();
            ranAsAdmin();

            // Nothing is changed unless the user answers Yes. No is logged as a failure, which
            // turns Result false and is reported.
            DialogResult dialogResult = MessageBox.Show("IMPORTANT: DO YOU WISH TO DROP ALL DATA?", "WARNING", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dialogResult == DialogResult.Yes)
            {
                // checkVersion must pass before any database work; when it fails it has already
                // logged the reason and cleared Result.
                if (checkVersion())
                {
                    Logging("SchemaReplacement", "User selected YES and continued with the execution of the SchemaReplacement update", true, true);
                    // Only these three system IDs from getClinSys proceed; any other value,
                    // including 0, logs an error with the resolved ClinSysName.
                    if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23)
                    {
                        Logging("Clinical System ", "TPP confirmed, running SQL events", true, false);

                        // These calls only observe state: each logs the service status and waits
                        // while it is StartPending. They do not start a stopped service, so the
                        // steps below still run when a service is stopped.
                        checkServiceStatus("MSSQL$APOLLOMED", 3);
                        checkServiceStatus("EvmeriaRegulator", 3);

                        // Replaces the PostgreSQL schema before the SQL Server change; a failure
                        // here is logged but does not stop the SQL Server step.
                        runPostGresSchemaFile();

                        // checkSQLLogin returns the first working connection string or a default,
                        // so executeSQL always gets a string; if the default also fails,
                        // executeSQL logs the error.
                        string sqlConnection = checkSQLLogin();
                        executeSQL(sqlConnection, SQL_AddDataToSourceConfig(), "Add SRREPORTSREQUIREDCSVLIST");

                        Logging("Clinical System", "SQL events complete", true, false);
                    }
                    else {
                        Logging("Clinical System", "ERROR: System is " + ClinSysName + " - cannot run the IM1 TPP update", false, true);
                    }
                }
            }
            else if (dialogResult == DialogResult.No)
            {
                Logging("SchemaReplacement", "User selected NO and aborted the execution of the SchemaReplacement update", false, true);
            }
            else
            {
                Logging("SchemaReplacement", "User aborted the execution of the SchemaReplacement update", false, true);
            }
            WebServiceUpdate();
        }

        /// <summary>
        /// Reports the run to the delivery web service and retries by recursion. Each failure waits
        /// 30 seconds and calls itself with one fewer retry, so numberOfRetries N gives up to N+1
        /// calls. With the default 10 that is 11 attempts and about five minutes of sleeping. A
        /// failure on the last attempt is logged with success true, so a reporting failure does not
        /// change Result.
        /// </summary>
        private void WebServiceResultN3(string NatCode, int ClinSysID, string InstallerVersion, string InstallMessage, int numberOfRetries, bool result = true)
        {
            try
            {
                // A new proxy is created on each attempt.
                IMKeyDeliveryN3.IMKeyDeliveryService keyDeliveryService = new IMKeyDeliveryN3.IMKeyDeliveryService();
                // InstallMessage is trimmed before sending; the text the service returns is logged
                // as it is.
                string webservicen3result = keyDeliveryService.ReportInstallResult(NatCode, ClinSysID, InstallerVersion, result, InstallMessage.Trim());
                Logging("WebServiceN3 result", webservicen3result, true, false);
                //close if not in debug/interactive mode
                if (!showUI)
                {
                    System.Windows.Forms.Application.Exit();
                }
            }
            catch (Exception ee)
            {
                if (numberOfRetries == 0)
                {
                    Logging("WebServiceN3 result", "ERROR: " + ee.Message, true, false);
                    //close if not in debug/interactive mode
                    if (!showUI)
                    {
                        System.Windows.Forms.Application.Exit();
                    }
                }
                else
                {
                    Logging("WebServiceN3 result", "ERROR: " + ee.Message, true, false);
                    Logging("WebServiceN3 result", "WAIT: Will try to connect again in 30 seconds", true, false);
                    // Fixed pause between attempts. Because this runs on the UI thread, the form
                    // does not respond during the wait.
                    Thread.Sleep(30000);
                    Logging("WebServiceN3 result", (numberOfRetries - 1) + " attempt(s) remaining", true, false);
                    WebServiceResultN3(NatCode, ClinSysID, InstallerVersion, InstallMessage, numberOfRetries = numberOfRetries - 1, Result);
                }
            }
        }

        /// <summary>
        /// Sends the collected summary, then logs the overall outcome. Single quotes are removed
        /// and each newline becomes " | ". For example, "it's done" followed by a newline and "ok"
        /// is sent as "its done | ok END.".
        /// </summary>
        private void WebServiceUpdate()
        {
            WebServiceResultN3(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", retries, Result);
            // Turns the boolean text into a label: True prints SUCCESS and False prints "FAILED
            // check log".
            Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
            if (Result == false)
            {
                Logging("ERRORS listed above are as follows", errorMessages, true, false);
            }
            // The title is changed after reporting so the user can see the run has finished while
            // the log stays on screen.
            this.Text = "Updating Evmeria software. Complete!";
            Refresh();
        }

        /// <summary>
        /// Keeps the log box scrolled to the newest line on every append by moving the caret to the
        /// end. The explicit Refresh calls repaint while Load keeps the message loop busy.
        /// </summary>
        private void textBoxDetails_TextChanged(object sender, EventArgs e)
        {
            textBoxDetails.SelectionStart = textBoxDetails.Text.Length;
            textBoxDetails.ScrollToCaret();
            textBoxDetails.Refresh();
            Refresh();
        }

        /// <summary>
        /// Central reporting routine used by every step. It appends a timestamped line to the
        /// on-screen box, writes the same line to a log file beside the executable, and optionally
        /// adds a shortened copy to returnMessage. It also clears Result when success is false.
        /// File errors are swallowed, so logging never stops the run.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            textBoxDetails.Text = textBoxDetails.Text + DateTime.Now + " - " + eventStr + ": " + messageStr + System.Environment.NewLine;
            try
            {
                // Application.StartupPath is the executable's folder, so the log sits next to the
                // runner.
                string filepath = Application.StartupPath + "\\EvmeriaTPPSqlRunner.log";
                if (!System.IO.File.Exists(filepath))
                {
                    // The first call creates the file with a header line followed by the entry.
                    using (System.IO.StreamWriter sw = System.IO.File.CreateText(filepath))
                    {
                        sw.WriteLine(DateTime.Now + " - " + "Log started");
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                }
                else
                {
                    using (System.IO.StreamWriter sw = System.IO.File.AppendText(filepath))
                    {
                        if (success == true)
                        {
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            // Failed entries carry a ***FAILED*** marker in the file and are also
                            // collected in errorMessages, each after a dashed separator.
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + "***FAILED*** " + messageStr);
                            errorMessages = errorMessages + Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": " + "***FAILED*** " + messageStr;
                        }
                    }
                }
            }
            catch { }
            if (returnToDash == true)
            {
                // The dashboard text is capped: a message over 201 characters keeps its first 200
                // plus "...". For example, a 250-character message contributes 203 characters,
                // while one of exactly 201 is kept whole.
                if (messageStr.Length > 201) { messageStr = messageStr.Substring(0, 200) + "..."; }
                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
                if (messageStr.Length > 3980) { messageStr = messageStr.Substring(0, 3980); }
            }
            // Result only ever moves from true to false here.
            if (success == false) { Result = false; }
        }
        
        /// <summary>
        /// Decides whether this build may run. It downloads the version list from the
        /// IMUpdateVersionsUrl setting and searches it for this product version tagged PILOT- or
        /// LIVE-, using a plain substring search of the whole text. In QA mode an unlisted build or
        /// a failed download still returns true, though the failed download is logged as a failure
        /// and so clears Result.
        /// </summary>
        private bool checkVersion()
        {
            try
            {
                // Set before the download so the reported version is known even if the download
                // fails.
                InstallerVersion = Application.ProductVersion + " - " + "EvmeriaTPPSqlRunner";

                Logging("Version running", Application.ProductVersion, true, false);

                // A synchronous download; any network or URL error goes to the catch below.
                Byte[] download = new WebClient().DownloadData(Properties.Settings.Default.IMUpdateVersionsUrl);
                string downloadedString = Encoding.UTF8.GetString(download);
                if (downloadedString.Contains("PILOT-" + "EvmeriaTPPSqlRunner:" + Application.ProductVersion))
                {
                    pilot = true;
                    Logging("checkVersion", "SUCCESS (PILOT)", true, true);
                    return true;
                }
                else if (downloadedString.Contains("LIVE-" + "EvmeriaTPPSqlRunner:" + Application.ProductVersion))
                {
                    pilot = false;
                    Logging("checkVersion", "SUCCESS", true, true);
                    return true;
                }
                else if (QA)
                {
                    Logging("checkVersion", "SUCCESS (QA)", true, true);
                    return true;
                }
                else
                {
                    // The failure message includes the whole downloaded text.
                    Logging("checkVersion", "FAILED: this is " + Application.ProductVersion + ". Latest is " + (downloadedString), false, true);
                    return false;
                }
            }
            catch (Exception e)
            {
                if (QA)
                {
                    Logging("checkVersion", "FAILED: " + e.Message + ". Update will continue anyway as QA parameter detected", false, true);
                    return true;
                }
                else
                {
                    Logging("checkVersion", "FAILED: " + e.Message, false, true);
                    return false;
                }
                
            }
        }

        /// <summary>
        /// Looks for a technician ID in an applet folder under the user's local application data.
        /// It walks folder numbers 0000 to 1999 and tries to rename each existing LMIRnnnn.tmp
        /// folder. A rename that throws is taken to mean the folder is in use, and that folder's
        /// session.log is read for a TechnicianID= line. The loop stops at the first ID found, and
        /// the ID is converted to a display label and logged to the dashboard.
        /// </summary>
        private void GetLMISessionID()
        {
            try
            {
                string lmiIdNew = "Unknown";
                string counter = "0000";
                string lmiAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "LogMeIn Rescue Applet\\";
                for (int i = 0; i < 2000; i++)
                {
                    try
                    {
                        // Zero-pads i to four digits: 7 becomes 0007, 42 becomes 0042 and 999
                        // becomes 0999.
                        if (i < 10) { counter = "000" + Convert.ToString(i); }
                        else if (i < 100) { counter = "00" + Convert.ToString(i); }
                        else if (i < 1000) { counter = "0" + Convert.ToString(i); }
                        else { counter = "" + Convert.ToString(i); }
                        // A rename that succeeds moves the folder aside, so LMIR0007.tmp becomes
                        // LMIR0007.tmp0007, and that folder is not read. Only a rename that throws
                        // leads to the read below.
                        if (Directory.Exists(lmiAppData + "LMIR" + counter + ".tmp")) { Directory.Move(lmiAppData + "LMIR" + counter + ".tmp", lmiAppData + "LMIR" + counter + ".tmp" + counter); }
                    }
                    catch
                    {
                        // Reads from the original, un-renamed folder. If this read throws, the
                        // exception leaves the loop and is caught by the outer handler, which ends
                        // the search.
                        List<string> systemFiles = new List<string>(File.ReadAllLines(lmiAppData + "LMIR" + counter + ".tmp" + "\\" + "session.log"));
                        foreach (string systemFile in systemFiles)
                        {
                            if (systemFile.Contains("TechnicianID="))
                            {
                                // 13 is the length of "TechnicianID=", so the ID is everything
                                // after the key on that line.
                                lmiIdNew = systemFile.Substring(systemFile.IndexOf("TechnicianID=") + 13);
                                break;
                            }
                        }
                    }
                    if (lmiIdNew != "Unknown")
                    {
                        break;
                    }
                }
                if (lmiIdNew != "Unknown")
                {
                    // Known numeric IDs are swapped for display labels by substring replacement;
                    // an ID not in the table is logged unchanged.
                    lmiIdNew = lmiIdNew
                    .Replace("10952435", "Admin")
                    .Replace("10842799", "TOM BRIGHT")
                    .Replace("10142802", "DEVELOPMENT")
                    .Replace("10842855", "SAM PORTER")
                    .Replace("10842831", "NED CLARKSON")
                    .Replace("10842857", "VIK NORTON")
                    .Replace("15569267", "UNKNOWN")
                    .Replace("17422470", "TIM HOLLOWAY")
                    .Replace("17422469", "MARK ELLERY")
                    .Replace("17422458", "ROB FENWICK")
                    .Replace("15301079", "IAN WALSH")
                    .Replace("15569355", "PAUL HENLEY")
                    .Replace("10842870", "HARRY QUINCE")
                    .Replace("10842881", "GREG STANTON")
                    .Replace("17422471", "QA")
                    .Replace("10842860", "LUKE ASHWORTH")
                    .Replace("10842889", "MATT DRAYCOTT")
                    .Replace("10842839", "CHRIS MORLAND")
                    .Replace("15569267", "ADAM KERSHAW")
                    .Replace("17422458", "NICK THORPE")
                    .Replace("10842870", "HARRY QUINCE")
                    ;

                    Logging("LMI ID", lmiIdNew, true, true);
                }
            }
            catch (Exception ee)
            {
                // A failure here is logged with success true, so a missing applet folder does not
                // affect Result.
                Logging("LMI ID", ee.Message, true, false);
            }
        }

        /// <summary>
        /// Resolves ClinSysID from three sources in order, trying each only while the ID is still
        /// 0: the utility config ini, the hosts ini, then marker folders. Within a file every
        /// matching line is parsed, so the last match wins. The ID is then mapped to ClinSysName.
        /// An ID that stays 0 is logged as a failure, which marks the run failed and is reported.
        /// </summary>
        private void getClinSys()
        {
            ClinSysID = 0;
            string sourceFile = "unknown";

            sourceFile = ApUtilityConfig_ini_location;
            try
            {
                if (System.IO.File.Exists(sourceFile))
                {
                    string lineIn;
                    System.IO.StreamReader file1 = new System.IO.StreamReader(sourceFile);
                    while ((lineIn = file1.ReadLine()) != null)
                    {
                        if (lineIn.ToLower().Contains("clinicalsystemsid="))
                        {
                            // int.Parse accepts surrounding spaces but throws on any other
                            // trailing text. For example, "ClinicalSystemsID=19" gives 19, while
                            // "ClinicalSystemsID=19;" leaves "19;", throws, and is logged by the
                            // catch.
                            ClinSysID = int.Parse(lineIn.ToLower().Replace("clinicalsystemsid=", ""));
                        }
                    }
                    file1.Close();
                    if (ClinSysID == 0)
                    {
                        Logging("ClinSysID", "Not found in " + sourceFile, true, false);
                    }
                    else
                    {
                        Logging("ClinSysID", "Obtained from " + sourceFile, true, false);
                    }
                }
                else
                {
                    Logging("ClinSysID", "Could not obtain from " + sourceFile + " - file not found", true, false);
                }
            }
            catch (Exception ee)
            {
                Logging("ClinSysID", "Could not obtain from " + sourceFile + " - " + ee.Message, true, false);
            }

            // The hosts ini is consulted only when the first file yielded no ID.
            sourceFile = SQSHosts_ini_location;
            try
            {
                if (ClinSysID == 0)
                {
                    if (System.IO.File.Exists(sourceFile))
                    {
                        string lineIn;
                        System.IO.StreamReader file1 = new System.IO.StreamReader(sourceFile);
                        while ((lineIn = file1.ReadLine()) != null)
                        {
                            if (lineIn.ToLower().Contains("clinicalsystemsid="))
                            {
                                ClinSysID = int.Parse(lineIn.ToLower().Replace("clinicalsystemsid=", ""));
                            }
                        }
                        file1.Close();
                        if (ClinSysID == 0)
                        {
                            Logging("ClinSysID", "Not found in " + sourceFile, true, false);
                        }
                        else
                        {
                            Logging("ClinSysID", "Obtained from " + sourceFile, true, false);
                        }
                    }
                    else
                    {
                        Logging("ClinSysID", "Could not obtain from " + sourceFile + " - file not found", true, false);
                    }
                }
            }
            catch (Exception ee)
            {
                Logging("ClinSysID", "Could not obtain from " + sourceFile + " - " + ee.Message, true, false);
            }

            //if nothing found then last attempt is presence of directories
            if (ClinSysID == 0)
            {
                // The folder checks run in sequence and later ones overwrite earlier ones, so the
                // last folder that exists decides. For example, with both the first and the last
                // folders present, the ID ends as 28.
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999EMISWEB")) { ClinSysID = 21; }
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999TPPSYSTMONE")) { ClinSysID = 19; }
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IM1WEB")) { ClinSysID = 27; }
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IPSVISION")) { ClinSysID = 9; }
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IM1IPSVISION")) { ClinSysID = 28; }

                if (ClinSysID == 0)
                {
                    Logging("ClinSysID", "Not found using directory", true, false);
                }
                else
                {
                    Logging("ClinSysID", "Obtained from directory", true, false);
                }
            }

            // Maps the numeric ID to the display name used in Load's error message; an ID outside
            // 0 to 28 leaves ClinSysName as "unknown".
            if (ClinSysID == 0)
            {
                ClinSysName = "UNKNOWN";
            }
            if (ClinSysID == 1)
            {
                ClinSysName = "EMIS LV";
            }
            if (ClinSysID == 2)
            {
                ClinSysName = "EMIS GV";
            }
            if (ClinSysID == 3)
            {
                ClinSysName = "EMIS PCS";
            }
            if (ClinSysID == 4)
            {
                ClinSysName = "iSoft Premiere";
            }
            if (ClinSysID == 5)
            {
                ClinSysName = "iSoft System 6000 (5-byte)";
            }
            if (ClinSysID == 6)
            {
                ClinSysName = "iSoft Synergy";
            }
            if (ClinSysID == 7)
            {
                ClinSysName = "EMIS PCS Enterprise";
            }
            if (ClinSysID == 8)
            {
                ClinSysName = "Evmeria Clinical Objects";
            }
            if (ClinSysID == 9)
            {
                ClinSysName = "INPS Vision LAN";
            }
            if (ClinSysID == 10)
            {
                ClinSysName = "Microtest Evolution";
            }
            if (ClinSysID == 11)
            {
                ClinSysName = "GPASS";
            }
            if (ClinSysID == 12)
            {
                ClinSysName = "iSoft System 6000 (4-byte)";
            }
            if (ClinSysID == 13)
            {
                ClinSysName = "N/A";
            }
            if (ClinSysID == 14)
            {
                ClinSysName = "INPS Vision Enterprise (Hosted)";
            }
            if (ClinSysID == 15)
            {
                ClinSysName = "EMIS LV Standalone";
            }
            if (ClinSysID == 16)
            {
                ClinSysName = "Exeter Ascribe";
            }
            if (ClinSysID == 17)
            {
                ClinSysName = "Seetec GP Enterprise";
            }
            if (ClinSysID == 18)
            {
                ClinSysName = "Healthysoft Crosscare";
            }
            if (ClinSysID == 19)
            {
                ClinSysName = "TPP SystmOne";
            }
            if (ClinSysID == 20)
            {
                ClinSysName = "EMIS Web";
            }
            if (ClinSysID == 21)
            {
                ClinSysName = "EMIS Web (Leto Enabled)";
            }
            if (ClinSysID == 22)
            {
                ClinSysName = "TPP SystmOne (Server Solution)";
            }
            if (ClinSysID == 23)
            {
                ClinSysName = "TPP SystmOne (Practice Solution)";
            }
            if (ClinSysID == 24)
            {
                ClinSysName = "EMIS Web (ACS Enabled)";
            }
            if (ClinSysID == 25)
            {
                ClinSysName = "EMIS Web (Leto PENDING)";
            }
            if (ClinSysID == 26)
            {
                ClinSysName = "INPS Vision PostgreSQL";
            }
            if (ClinSysID == 27)
            {
                ClinSysName = "EMIS Web (IM1)";
            }
            if (ClinSysID == 28)
            {
                ClinSysName = "INPS Vision (IM1)";
            }

            // An unresolved ID is logged as a failure with returnToDash true, so it clears Result
            // and is reported even though Load later refuses to run.
            if (ClinSysID == 0)
            {
                Logging("ClinSysID", ClinSysID.ToString(), false, true);
            }
            else
            {
                Logging("ClinSysID", ClinSysID.ToString(), true, false);
            }
        }

        /// <summary>
        /// Resolves the practice code from up to three ini files, moving to the next only while
        /// NatCode is still "unknown". The first file uses the key "practice code=" and the other
        /// two use "practice_code=". Lines are lower-cased before the key is removed, so the value
        /// stays lower-case until the final upper-casing. A code that is never found is logged as a
        /// failure, marking the run failed.
        /// </summary>
        private void getNatCode()
        {
            NatCode = "unknown";
            string sourceFile = "unknown";

            sourceFile = Evmeria_ini_location;
            try
            {
                if (System.IO.File.Exists(sourceFile))
                {
                    string lineIn;
                    System.IO.StreamReader file1 = new System.IO.StreamReader(sourceFile);
                    while ((lineIn = file1.ReadLine()) != null)
                    {
                        if (lineIn.ToLower().Contains("practice code="))
                        {
                            // Everything left on the line after the key is removed becomes the
                            // code, spaces included. For example, "Practice Code=ab123" yields
                            // "ab123", later shown as "AB123". The last matching line in the file
                            // wins.
                            NatCode = lineIn.ToLower().Replace("practice code=", "");
                        }
                    }
                    file1.Close();
                    if (NatCode == "unknown")
                    {
                        Logging("getNatCode", "Not found in " + sourceFile, true, false);
                    }
                    else
                    {
                        Logging("getNatCode", "Obtained from " + sourceFile, true, false);
                    }
                }
                else
                {
                    Logging("getNatCode", "Could not obtain from " + sourceFile + " - file not found", true, false);
                }
            }
            catch (Exception ee)
            {
                // Read errors are logged with success true, and the next source is still tried.
                Logging("NatCode", "Could not read " + sourceFile + " - " + ee.Message, true, false);
            }

            if (NatCode == "unknown")
            {
                sourceFile = APSClient_ini_location;
                try
                {
                    if (System.IO.File.Exists(sourceFile))
                    {
                        string lineIn;
                        System.IO.StreamReader file1 = new System.IO.StreamReader(sourceFile);
                        while ((lineIn = file1.ReadLine()) != null)
                        {
                            if (lineIn.ToLower().Contains("practice_code="))
                            {
                                NatCode = lineIn.ToLower().Replace("practice_code=", "");
                            }
                        }
                        file1.Close();
                        if (NatCode == "unknown")
                        {
                            Logging("getNatCode", "Not found in " + sourceFile, true, false);
                        }
                        else
                        {
                            Logging("getNatCode", "Obtained from " + sourceFile, true, false);
                        }
                    }
                    else
                    {
                        Logging("getNatCode", "Could not obtain from " + sourceFile + " - file not found", true, false);
                    }
                }
                catch (Exception ee)
                {
                    Logging("NatCode", "Could not read " + sourceFile + " - " + ee.Message, true, false);
                }
            }

            if (NatCode == "unknown")
            {
                sourceFile = SQSHosts_ini_location;
                try
                {
                    if (System.IO.File.Exists(sourceFile))
                    {
                        string lineIn;
                        System.IO.StreamReader file1 = new System.IO.StreamReader(sourceFile);
                        while ((lineIn = file1.ReadLine()) != null)
                        {
                            if (lineIn.ToLower().Contains("practice_code="))
                            {
                                NatCode = lineIn.ToLower().Replace("practice_code=", "");
                            }
                        }
                        file1.Close();
                        if (NatCode == "unknown")
                        {
                            Logging("getNatCode", "Not found in " + sourceFile, true, false);
                        }
                        else
                        {
                            Logging("getNatCode", "Obtained from " + sourceFile, true, false);
                        }
                    }
                    else
                    {
                        Logging("getNatCode", "Could not obtain from " + sourceFile + " - file not found", true, false);
                    }
                }
                catch (Exception ee)
                {
                    Logging("NatCode", "Could not read " + sourceFile + " - " + ee.Message, true, false);
                }
            }


            if (NatCode == "unknown")
            {
                Logging("NatCode", NatCode, false, true);
            }
            else
            {
                // Upper-casing happens only once a value is found, so the lower-case "unknown"
                // sentinel still matches in the comparisons above.
                NatCode = NatCode.ToUpper();
                Logging("NatCode", NatCode, true, false);
            }
        }

        /// <summary>
        /// Records the account name for the report; on error the field becomes "ERROR" and the run
        /// is not marked failed.
        /// </summary>
        private void getUserName()
        {
            userName = "Unknown";
            try
            {
                userName = Environment.UserName;
                Logging("UserName", userName, true, true);
            }
            catch (Exception ee)
            {
                Logging("UserName", ee.Message, true, false);
                userName = "ERROR";
            }
        }

        /// <summary>
        /// Records the computer name for the report in the same way, falling back to "ERROR"
        /// without marking the run failed.
        /// </summary>
        private void getMachineName()
        {
            machineName = "Unknown";
            try
            {
                machineName = Environment.MachineName;
                Logging("machineName", machineName, true, true);
            }
            catch (Exception ee)
            {
                Logging("machineName", ee.Message, true, false);
                machineName = "ERROR";
            }
        }

        /// <summary>
        /// Logs whether the current Windows identity is in the Administrators role; the answer is
        /// only reported and does not gate any step.
        /// </summary>
        private void ranAsAdmin()
        {
            try
            {
                WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                Logging("ranAsAdmin", pricipal.IsInRole(WindowsBuiltInRole.Administrator).ToString(), true, true);
            }
            catch (Exception ee)
            {
                Logging("ranAsAdmin", "Warning " + ee.Message, true, true);
            }
        }

        /// <summary>
        /// Starts a service and waits up to serviceTimeout (30 seconds) for Running. WaitForStatus
        /// throws on timeout, so a slow start counts as a failure and is retried after 10 seconds
        /// by recursion; numberOfRetries N allows N+1 attempts. Only the final failure is logged,
        /// and it is logged as a failure.
        /// </summary>
        private void StartService(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                if(sc.Status == ServiceControllerStatus.Running)
                {
                    Logging("StartService", serviceName + " is already running", true, true);
                }
                else
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Logging("StartedService", serviceName, true, true);
                }
            }
            catch (Exception ee)
            {
                if (numberOfRetries == 0)
                {
                    Logging("StartService", "ERROR " + serviceName + " " + ee.Message, false, true);
                }
                else
                {
                    Thread.Sleep(10000);
                    StartService(serviceName, numberOfRetries = numberOfRetries - 1);
                }
            }
        }

        /// <summary>
        /// Stops a service and waits up to serviceTimeout for Stopped, retrying every 5 seconds by
        /// recursion. When every retry fails, the regulator service's process is killed by name.
        /// For any other service the failure is logged with success true, so it does not change
        /// Result.
        /// </summary>
        private void StopService(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    Logging("StopService", serviceName + " is already stopped", true, true);
                }
                else
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Logging("StoppedService", serviceName, true, true);
                }
            }
            catch (Exception ee)
            {
                if (numberOfRetries == 0)
                {
                    //this is added because generally the regulator will not properly stop, but it will close eventually, so we need to kill it
                    if (serviceName == "EvmeriaRegulator")
                    {
                        Logging("StoppedService " + serviceName, "Warning " + ee.Message + " Trying proc.kill", true, true);
                        // The process name is passed with .exe, and KillProcess also tries it
                        // without the suffix.
                        KillProcess("Evmeria.Orpheus.Service.Regulator.exe", 3);
                    }
                    else { Logging("Stop" + serviceName, ee.Message, true, true); }
                }
                else
                {
                    Thread.Sleep(5000);
                    StopService(serviceName, numberOfRetries = numberOfRetries - 1);
                }
            }
        }

        /// <summary>
        /// Logs a service's current state. While the service is StartPending, the method sleeps a
        /// minute and checks again, up to numberOfRetries times; with 3 that is up to three minutes
        /// before it logs an error. A missing service or an access error is logged with success
        /// true and does not mark the run failed.
        /// </summary>
        private void checkServiceStatus(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                        
                //start pending means the service is being worked on, so wait a minute before proceeding and checking again
                if (sc.Status.ToString().ToLower() == "startpending")
                {
                    if (numberOfRetries == 0)
                    {
                        Logging("ServiceState", "ERROR " + serviceName + " " + sc.Status + " after 3 minutes", false, true);
                    }
                    else
                    {
                        Thread.Sleep(60000);
                        checkServiceStatus(serviceName, numberOfRetries = numberOfRetries - 1);
                    }
                }
                else
                {
                    Logging("ServiceState", serviceName + " " + sc.Status, true, true);
                }
            }
            catch (Exception ee)
            {
                Logging("ServiceState", "ERROR " + serviceName + " " + ee.Message, true, true);
            }
        }

        /// <summary>
        /// Returns the lower-cased status name, such as "running" or "stopped", or "error" when the
        /// service cannot be queried; a failed lookup is logged as a failure.
        /// </summary>
        private string checkServiceStatusresult(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                Logging("ReturnServiceState", serviceName + " " + sc.Status.ToString().ToLower(), true, true);
                return sc.Status.ToString().ToLower();
            }
            catch (Exception ee)
            {
                Logging("ReturnServiceState", serviceName + " " + ee.Message, false, true);
                return "error";
            }
        }

        /// <summary>
        /// Kills every process with the given name, then falls back to taskkill if any remain.
        /// Process.GetProcessesByName takes the name without .exe, so the second loop is the one
        /// that normally matches, and the first covers callers that pass a bare name. An exception
        /// causes a retry after 500 ms by recursion, and after the last retry taskkill is used.
        /// Each level of recursion also runs the checks at the end.
        /// </summary>
        private void KillProcess(string procName, int numberOfRetries)
        {
            try
            {
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    proc.Kill();
                }
                foreach (Process proc in Process.GetProcessesByName(procName.Replace(".exe", "")))
                {
                    proc.Kill();
                }
            }
            catch
            {
                if (numberOfRetries == 0)
                {
                    Logging("proc.kill fail. Trying TaskKill", procName, true, true);
                    KillProcessTaskKill(procName);
                }
                else
                {
                    System.Threading.Thread.Sleep(500);
                    KillProcess(procName, numberOfRetries = numberOfRetries - 1);
                }
            }

            // Checks again after killing; checkProcess logs without touching Result, and taskkill
            // is run for whichever spelling is still found.
            if (checkProcess(procName))
            {
                Logging("proc.kill fail. Trying TaskKill", procName, true, false);
                KillProcessTaskKill(procName);
            }
            if (checkProcess(procName.Replace(".exe", "")))
            {
                Logging("proc.kill fail. Trying TaskKill", procName, true, false);
                KillProcessTaskKill(procName);
            }
        }

        /// <summary>
        /// Forces termination through taskkill /F /IM, then waits 3 seconds. If any instance is
        /// still listed, it logs once to the dashboard. It makes no further attempt and does not
        /// mark the run failed.
        /// </summary>
        private void KillProcessTaskKill(string procName)
        {
            //expects procName to be the filename without the suffix, whereas proc.kill wants the filename with suffix
            procName = procName.Replace(".exe", "");
            try
            {
                // The suffix was stripped above and is added back here, so "X" and "X.exe" both
                // become /IM X.exe.
                Process.Start("taskkill", "/F /IM " + procName + ".exe");
            }
            catch (Exception ee)
            {
                Logging("taskkill error for " + procName, ee.Message, true, false);
            }

            System.Threading.Thread.Sleep(3000);
            Process[] procs = Process.GetProcessesByName(procName);
            //this shows ANY instance of the process, so to test it is stopped
            for (int i = 0; i < procs.Length; i++)
            {
                Logging("Service/Process still running", procName, true, true);
                break;
            }
        }

        /// <summary>
        /// Reports whether a process is running, treating running as the failure case: a running
        /// process logs a failure and returns true. An enumeration error also logs a failure but
        /// returns false.
        /// </summary>
        private bool checkProcessSTOPPED(string procName)
        {
            try
            {
                bool procBool = false;
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    procBool = true;
                }

                if (procBool == true)
                {
                    Logging("ProcRunningCheck", procName + " is running", false, true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", true, true);
                    return false;
                }
            }
            catch (Exception ee)
            {
                Logging("ProcRunningCheck", procName + " " + ee.Message, false, true);
                return false;
            }
        }

        /// <summary>
        /// Treats absence as the failure case, the opposite of checkProcessSTOPPED. It counts
        /// instances, so two matches log "is running 2 times", and it returns true when at least
        /// one exists.
        /// </summary>
        private bool checkProcessRUNNING(string procName)
        {
            try
            {
                bool procBool = false;
                int count = 0;
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    procBool = true;
                    count = count + 1;
                }

                if (procBool == true)
                {
                    Logging("ProcRunningCheck", procName + " is running " + count + " times", true, true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", false, true);
                    return false;
                }
            }
            catch (Exception ee)
            {
                Logging("ProcRunningCheck", procName + " " + ee.Message, false, true);
                return false;
            }
        }

        /// <summary>
        /// Neutral form of the process check. It returns whether any process has the name and logs
        /// only to the screen and file, never to the dashboard or Result; errors return false.
        /// </summary>
        private bool checkProcess(string procName)
        {
            try
            {
                bool procBool = false;
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    procBool = true;
                }
                if (procBool == true)
                {
                    Logging("ProcRunningCheck", procName + " is running", true, false);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", true, false);
                    return false;
                }
            }
            catch (Exception ee)
            {
                Logging("ProcRunningCheck", procName + " " + ee.Message, true, false);
                return false;
            }
        }

        /// <summary>
        /// Finds a working SQL Server connection by trying four candidates in order: two instances,
        /// each with Windows authentication and then with the sa login. A trivial query is run on
        /// each, and the first that answers is returned. If none answer, a Windows-authentication
        /// string to the first instance is returned anyway, so callers always receive a string. The
        /// sa candidates read sqlserverPassword while the list is built, whichever candidate
        /// succeeds.
        /// </summary>
        private string checkSQLLogin()
        {
            List<String> sqlConnections = new List<String>();
            //this line is to force the correct connection because we cannot rely on relying on the "create procedure" to get the correct sql server instance conn string
            sqlConnections.Add(@"Data Source=.\EvmeriaMed;Initial Catalog=EDTV2;Integrated Security=SSPI;");
            sqlConnections.Add("Server=.\\EvmeriaMed;Database=EDTV2;User Id=sa;Password=" + sqlserverPassword + "; ");
            sqlConnections.Add(@"Data Source=.\SQLEXPRESS;Initial Catalog=EDTV2;Integrated Security=SSPI;");
            sqlConnections.Add("Server=.\\SQLEXPRESS;Database=EDTV2;User Id=sa;Password=" + sqlserverPassword + ";");

            string connOverride = "";
            foreach (string conn in sqlConnections)
            {
                // Switching to EDTV2 and selecting a constant proves both the login and access to
                // the database in one round trip.
                string queryString3 = "use edtv2 select 'SUCCESS'";
                string result3 = "unknown";
                string desc = "";
                // desc labels the candidate for the log by combining the instance name with the
                // authentication kind.
                if (conn.ToLower().Trim().Contains("evmeriamed")) { desc = desc + "EvmeriaMed"; }
                if (conn.ToLower().Trim().Contains("sqlexpress")) { desc = desc + "SQLEXPRESS"; }
                if (conn.ToLower().Trim().Contains("integrated security=")) { desc = desc + " with integrated security."; }
                if (conn.ToLower().Trim().Contains("password=")) { desc = desc + " with user id and password."; }
                try
                {
                    using (SqlConnection connection3 = new SqlConnection(conn))
                    {
                        SqlCommand command3 = new SqlCommand(queryString3, connection3);
                        command3.Connection.Open();
                        command3.CommandType = CommandType.Text;
                        command3.CommandText = queryString3;
                        // CommandTimeout 0 lifts the time limit on the command; the connection
                        // timeout still applies while opening.
                        command3.CommandTimeout = 0;
                        result3 = command3.ExecuteScalar().ToString();
                    }
                    Logging("checkSQLLogin", result3 + " - " + desc, true, true);
                    connOverride = conn;
                    break;
                }
                catch (Exception ee)
                {
                    // A failed candidate is logged with success true, so probing does not mark the
                    // run failed.
                    Logging("checkSQLLogin", "ERROR: " + ee.Message + " - " + desc, true, false);
                }
            }

            //if nothing found use the default
            if (string.IsNullOrEmpty(connOverride))
            {
                connOverride = @"Data Source =.\EvmeriaMed; Initial Catalog = EDTV2; Integrated Security = SSPI;";
                Logging("checkSQLLogin", "Warning: All connections were unsuccessful. Using default.", true, true);
            }
            return connOverride;
        }
        
        /// <summary>
        /// Runs a non-query batch on its own connection with no command timeout. Failures are
        /// normally logged as errors, which clear Result. A batch containing CREATE PROCEDURE, or
        /// one whose description names the SYSTEM login or user creation, is logged as a warning
        /// instead and leaves Result unchanged.
        /// </summary>
        private void executeSQL(string connectionString, string queryString, string queryDescrip)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    SqlCommand command = new SqlCommand(queryString, connection);
                    command.Connection.Open();
                    command.CommandTimeout = 0;
                    command.ExecuteNonQuery();
                }
                Logging("SQL", "SUCCESS " + queryDescrip, true, true);
                
            }
            catch (Exception ee)
            {
                //creating login/user SYSTEM will fail in all but the most locked down SQL environments, so ignore!
                if (queryString.ToUpper().Contains("CREATE PROCEDURE") || queryDescrip.ToUpper().Contains("CREATELOGIN_NTAUTHORITYSYSTEM") || queryDescrip.ToUpper().Contains("CREATEUSER_NTAUTHORITYSYSTEM"))
                {
                    Logging("SQL", "Warning " + queryDescrip + " " + ee.Message, true, true);
                }
                else
                {
                    Logging("SQL", "ERROR " + queryDescrip + " " + ee.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Runs a scalar query and logs only failures; the value it reads is not passed back. When
        /// the query returns no rows, ExecuteScalar yields null and the ToString call throws, which
        /// is logged as an error.
        /// </summary>
        private void executeSQLwithResult(string connectionString, string queryString, string queryDescrip)
        {
            try
            {
                using (SqlConnection connection2 = new SqlConnection(connectionString))
                {
                    SqlCommand command2 = new SqlCommand(queryString, connection2);
                    command2.Connection.Open();
                    command2.CommandType = CommandType.Text;
                    command2.CommandText = queryString;
                    command2.CommandTimeout = 0;
                    string result = command2.ExecuteScalar().ToString();
                }
                
            }
            catch (Exception ee)
            {
                Logging("SQLresult", "ERROR " + queryDescrip + ": " + ee.Message, false, true);
            }
        }

        /// <summary>
        /// Picks the local instance according to which SQL Server data folder exists, checking the
        /// MSSQL11 folders before the MSSQL10 ones and defaulting to the first instance name. The
        /// returned string always uses Windows authentication.
        /// </summary>
        private string SQL_IM1_ConnectionString()
        {
            string serverInstance = "unknown";
            if (Directory.Exists(@"C:\Program Files\Microsoft SQL Server\MSSQL11.APOLLOMED")) { serverInstance = "EvmeriaMed"; }
            else if (Directory.Exists(@"C:\Program Files\Microsoft SQL Server\MSSQL10.APOLLOMED")) { serverInstance = "EvmeriaMed"; }
            else if (Directory.Exists(@"C:\Program Files\Microsoft SQL Server\MSSQL11.SQLEXPRESS")) { serverInstance = "SQLEXPRESS"; }
            else if (Directory.Exists(@"C:\Program Files\Microsoft SQL Server\MSSQL10.SQLEXPRESS")) { serverInstance = "SQLEXPRESS"; }
            else { serverInstance = "EvmeriaMed"; }
            return @"Server=.\" + serverInstance + ";Initial Catalog=EDTV2;Integrated Security=SSPI;";
        }

        /// <summary>
        /// Builds the batch that replaces the SRREPORTSREQUIREDCSVLIST row. The delete runs first,
        /// so running the batch twice still leaves one row. The insert's values are positional: the
        /// name, the comma-separated file list, and a source ID from a ControlSource whose name
        /// starts with IM1TPPShredder. top 1 has no ORDER BY, so when several rows match, any one
        /// may be used; when none match, the ID is NULL.
        /// </summary>
        private string SQL_AddDataToSourceConfig()
        {
            return @"USE [EDTV2] delete from [SourceConfiguration] where [Name] = 'SRREPORTSREQUIREDCSVLIST' Insert into [SourceConfiguration] values ('SRREPORTSREQUIREDCSVLIST','SRActivityEvent.csv,SRAppointment.csv,SRAppointmentFlags.csv,SRAppointmentVisitOutcomes.csv,SRCHSStatusHistory.csv,SRCcg.csv,SRChildAtRisk.csv,SRCode.csv,SRConfiguredListOption.csv,SRCtv3ToVersion2.csv,SRDrugSensitivity.csv,SREvent.csv,SREventLink.csv,SRGPPracticeHistory.csv,SRImmunisation.csv,SRImmunisationConsent.csv,SRImmunisationContent.csv,SRMapping.csv,SRMappingGroup.csv,SRMedicationReadCodeDetails.csv,SROrganisation.csv,SROrganisationBranch.csv,SRPatient.csv,SRPatientAddressHistory.csv,SRPatientContactDetails.csv,SRPatientContactProperty.csv,SRPatientRegistration.csv,SRPatientRelationship.csv,SRPrimaryCareMedication.csv,SRProblem.csv,SRRecall.csv,SRReferralIn.csv,SRReferralInIntervention.csv,SRReferralInReferralReason.csv,SRReferralInStatusDetails.csv,SRReferralOut.csv,SRReferralOutStatusDetails.csv,SRRepeatTemplate.csv,SRRota.csv,SRRotaSlot.csv, SRStaffMember.csv,SRStaffMemberProfile.csv,SRStaffMemberProfileRole.csv,SRTemplate.csv,SRTrust.csv,SRVariableDoseCDMedication.csv,SRVisit.csv',(select top 1 SourceID from ControlSource Where Name like 'IM1TPPShredder%'))";
        }
        
        /// <summary>
        /// Like executeSQLwithResult, but returns the scalar as text. On any error it logs a
        /// failure and returns "no result". A database NULL comes back from ToString as an empty
        /// string.
        /// </summary>
        private string executeSQLwithResultReturned(string connectionString, string queryString, string queryDescrip)
        {
            string result = "no result";
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    SqlCommand command = new SqlCommand(queryString, connection);
                    command.Connection.Open();
                    command.CommandType = CommandType.Text;
                    command.CommandText = queryString;
                    command.CommandTimeout = 0;
                    result = command.ExecuteScalar().ToString();
                }

            }
            catch (Exception ee)
            {
                Logging("executeSQLwithResultReturned", "ERROR " + queryDescrip + ": " + ee.Message, false, true);
            }
            return result;
        }

        /// <summary>
        /// Restarts every service whose name contains "postgres", unless an SQSRunner process is
        /// running, in which case nothing is touched. The sequence is: stop each matching service,
        /// force-kill the pg_ctl and postgres images, and wait 10 seconds. Then it starts each
        /// service, checks each again and retries the start up to twice more at 5-second intervals.
        /// The service list is fetched fresh for each phase.
        /// </summary>
        private void restartPostGres()
        {
            try
            {
                bool procBool = false;
                int count = 0;
                //if sqsrunner is not running then restart the services
                string serviceNameLike = "postgres";
                try
                {
                    // Three spellings are checked, and their counts are added together.
                    foreach (Process proc in System.Diagnostics.Process.GetProcessesByName("SQSRunner")) { procBool = true; count = count + 1; }
                    foreach (Process proc in System.Diagnostics.Process.GetProcessesByName("SQSRunner.exe")) { procBool = true; count = count + 1; }
                    foreach (Process proc in System.Diagnostics.Process.GetProcessesByName("SQSRun~1.exe")) { procBool = true; count = count + 1; }

                    if (procBool == true)
                    {
                        Logging("restartPostGres", "SQSRunner is running " + count + " times", true, false);
                    }
                    else
                    {
                        Logging("restartPostGres", "SQSRunner is NOT running", true, false);
                    }
                }
                catch (Exception ee)
                {
                    Logging("restartPostGres", "SQSRunner process check " + ee.Message, false, false);
                }

                if (procBool == false)
                {
                    //stop the service
                    try
                    {
                        var services = ServiceController.GetServices().Where(s => s.ServiceName.ToLower().Contains(serviceNameLike));
                        Logging("restartPostGres", "Pg stop service count " + services.Count(), true, false);
                        // A stop that throws or times out leaves the loop, so later matching
                        // services in that phase are skipped; the error is logged as a warning.
                        foreach (ServiceController service in services)
                        {
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            Logging("restartPostGres", "Stopped " + service.ServiceName, true, true);
                        }
                    }
                    catch (Exception ee)
                    {
                        Logging("restartPostGres", "Stop " + serviceNameLike + "* Warning: " + ee.Message, true, true);
                    }
                    System.Threading.Thread.Sleep(1000);
                    //kill process
                    System.Diagnostics.Process.Start("taskkill", "/F /IM pg_ctl*");
                    System.Diagnostics.Process.Start("taskkill", "/F /IM postgres*");
                    System.Threading.Thread.Sleep(10000);

                    //start the service
                    try
                    {
                        var services = ServiceController.GetServices().Where(s => s.ServiceName.ToLower().Contains(serviceNameLike));

                        Logging("restartPostGres", "Pg start service count " + services.Count(), true, false);
                        foreach (ServiceController service in services)
                        {
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            Logging("restartPostGres", "Started " + service.ServiceName, true, true);
                        }
                    }
                    catch (Exception ee)
                    {
                        Logging("restartPostGres", "Start " + serviceNameLike + "* Warning: " + ee.Message, true, true);
                    }
                    try
                    {
                        var services = ServiceController.GetServices().Where(s => s.ServiceName.ToLower().Contains(serviceNameLike));

                        Logging("restartPostGres", "Pg service check count " + services.Count(), true, false);
                        foreach (ServiceController service in services)
                        {
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);

                            Logging("ReturnServiceState", service.ServiceName + " " + service.Status.ToString().ToLower(), true, false);
                            // Status is compared as lower-case text, so any state other than
                            // running triggers the extra start attempts.
                            if (service.Status.ToString().ToLower() != "running")
                            {
                                try
                                {
                                    System.Threading.Thread.Sleep(5000);
                                    service.Start();
                                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                                    Logging("restartPostGres", "Started " + service.ServiceName + " (2nd try)", true, false);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        System.Threading.Thread.Sleep(5000);
                                        service.Start();
                                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                                        Logging("restartPostGres", "Started " + service.ServiceName + " (3rd try)", true, false);
                                    }
                                    catch (Exception ee)
                                    {
                                        // Only a failure on the third try marks the run failed.
                                        Logging("restartPostGres", "Start " + service.ServiceName + " (3rd try) ERROR: " + ee.Message, false, true);
                                    }
                                }
                            }
                            else
                            {
                                Logging("restartPostGres", "Service is now running", true, true);
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        Logging("restartPostGres", "Check service state failed " + ee.Message, true, false);
                    }
                }
                else
                {
                    Logging("restartPostGres", "SQSRunner running (" + count + ") - unable to restart", true, true);
                }
            }
            catch (Exception ee)
            {
                Logging("restartPostGres", "Could not restart - " + ee.Message, true, true);
            }
        }

        /// <summary>
        /// Runs a script through the psql command-line tool instead of a driver. It first writes
        /// the embedded pg resource to the user's pgpass.conf, so that psql with -w finds its
        /// password without prompting. A given file path is used directly; otherwise the command
        /// text is written to pgSqlCmdFile and that file is run. psql is started hidden and not
        /// awaited, so SUCCESS only means the process launched, not that the script succeeded.
        /// </summary>
        private void OLDrunPostGresSQL(string filePath, string pgSqlCmd, string pgSqlCmdFile, string dbname)
        {
            string desc = "UNKNOWN";
            try
            {
                System.IO.File.WriteAllBytes(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\postgresql\\pgpass.conf", global::SchemaReplacement_TPP.Properties.Resources.pg);

                //use the cmd string into a file, and pass that into e.g. psql -f "file.sql" where the file will contain the cmd text only
                if (!string.IsNullOrEmpty(filePath)) { desc = filePath; }
                else if (!string.IsNullOrEmpty(pgSqlCmd))
                {
                    using (System.IO.StreamWriter sw = System.IO.File.CreateText(pgSqlCmdFile))
                    {
                        sw.WriteLine(pgSqlCmd);
                    }
                    System.Threading.Thread.Sleep(500);
                    desc = pgSqlCmdFile;
                }

                string psqlPath = "UNKNOWN";
                // Checks two install folders in order. If neither exists, psqlPath stays UNKNOWN
                // and Process.Start throws into the catch.
                if (System.IO.File.Exists(@"C:\Program Files\PostgreSQL\9.4\bin\psql.exe")) { psqlPath = @"C:\Program Files\PostgreSQL\9.4\bin\psql.exe"; }
                else if (System.IO.File.Exists(@"C:\Program Files\PostgreSQL\9.3\bin\psql.exe")) { psqlPath = @"C:\Program Files\PostgreSQL\9.3\bin\psql.exe"; }

                if (System.IO.File.Exists(desc))
                {
                    ProcessStartInfo info = new ProcessStartInfo(psqlPath);
                    // -w stops psql from prompting for a password and relies on the pgpass.conf
                    // written above; -f runs the file.
                    info.Arguments = "-d \"" + dbname + "\" -U postgres -w -f \"" + desc + "\"";
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    Process.Start(info);
                    Logging("pgSQLfile", "SUCCESS " + desc, true, true);
                }
                else
                {
                    Logging("pgSQLfile", "NOT FOUND: " + desc, false, true);
                }
            }
            catch (Exception ee)
            {
                Logging("pgSQLfile", "ERROR " + desc + " " + ee.Message, false, true);
            }
        }

        /// <summary>
        /// Runs a whole SQL file as one Npgsql command against the im1tpp database, so a file may
        /// hold several statements. A missing file and every exception are logged with success
        /// false. Errors matching 42P07 (relation already exists) or "already exists" get a Warning
        /// prefix but still clear Result.
        /// </summary>
        private void runPostGresSQLFile(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    String dbname = "im1tpp";
                    // pgPassword is resolved on first use, which may query SQL Server through
                    // BULKLOADDATABASEPASSWORD.
                    using (NpgsqlConnection conn = new NpgsqlConnection(@"Host=localhost;Username=postgres;Password=" + pgPassword + ";Database=" + dbname))
                    {
                        conn.Open();
                        using (NpgsqlCommand cmd = new NpgsqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.CommandTimeout = 0;
                            string cmdString = File.ReadAllText(filePath, Encoding.UTF8);
                            cmd.CommandText = cmdString;
                            cmd.ExecuteNonQuery();
                            Logging("pgSQL", "SUCCESS " + filePath, true, true);
                        }
                        conn.Close();
                    }
                }
                else
                {
                    Logging("pgSQL", "FILE NOT FOUND " + filePath, false, true);
                }
            }
            catch (Exception ee)
            {
                if (ee.Message.Contains("42P07: relation") || ee.Message.Contains("already exists"))
                {
                    Logging("pgSQL", "Warning " + filePath + " " + ee.Message, false, true);
                }
                else
                {
                    Logging("pgSQL", "ERROR " + filePath + " " + ee.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Writes the embedded schema script to the configuration scripts folder and runs it
        /// against im1tpp. The existing file is deleted first so the embedded copy replaces any
        /// older one. If the delete fails, the existing file is kept and run instead, because the
        /// write only happens when no file exists. Execution and error handling match
        /// runPostGresSQLFile.
        /// </summary>
        private void runPostGresSchemaFile()
        {
            string filename = "20180809_TPP_schema.sql";
            string filePath = @"C:\Program Files (x86)\Selvoto\EDT\IM1\TPPConfigurationScripts\" + filename;

            try
            {
                if(File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Logging("delete exisitng schema file", "Deleted file " + filename, true, false);
                }
            }
            catch
            {
                Logging("delete exisitng schema file", "Unable to delete the existing file " + filename, true, false);
            }


            try
            {
                if (!File.Exists(filePath))
                {
                    Logging("writingOutFile", filePath, true, false);
                    // WriteAllBytes throws if the folder is missing; that goes to the catch and is
                    // logged as an error.
                    File.WriteAllBytes(filePath, global::SchemaReplacement_TPP.Properties.Resources._20180809_TPP_schema);
                }
                else
                {
                    Logging("writingOutFile", "Did not write out - file already exists", true, false);
                }

                if (System.IO.File.Exists(filePath))
                {
                    String dbname = "im1tpp";
                    using (NpgsqlConnection conn = new NpgsqlConnection(@"Host=localhost;Username=postgres;Password=" + pgPassword + ";Database=" + dbname))
                    {
                        conn.Open();
                        using (NpgsqlCommand cmd = new NpgsqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.CommandTimeout = 0;
                            string cmdString = File.ReadAllText(filePath, Encoding.UTF8);
                            cmd.CommandText = cmdString;
                            // The whole script runs as one command with no timeout, so a long
                            // schema rebuild is not cut off.
                            cmd.ExecuteNonQuery();
                            Logging("pgSQL", "SUCCESS " + filePath, true, true);
                        }
                        conn.Close();
                    }
                }
                else
                {
                    Logging("pgSQL", "FILE NOT FOUND " + filePath, false, true);
                }
            }
            catch (Exception ee)
            {
                // Already-exists errors are labelled warnings but logged with success false, so
                // they still mark the run failed.
                if (ee.Message.Contains("42P07: relation") || ee.Message.Contains("already exists"))
                {
                    Logging("pgSQL", "Warning " + filePath + " " + ee.Message, false, true);
                }
                else
                {
                    Logging("pgSQL", "ERROR " + filePath + " " + ee.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Runs one command on the database chosen by ClinSysID: im1tpp for 19, 22 and 23, im1web
        /// for 27, im1inps for 28, and acrweb for 21 and 25. Any other ID gives a name such as
        /// unknownClinSysID_9, which fails to open unless such a database exists. Only errors
        /// mentioning both "of relation" and "already exists", such as a column added twice, count
        /// as success warnings here.
        /// </summary>
        private void runPostGresSQLcmd(string pgSQLcmd, string desc)
        {
            try
            {
                string dbname = "unknownClinSysID_" + ClinSysID;
                if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) { dbname = "im1tpp"; }
                if (ClinSysID == 27) { dbname = "im1web"; }
                if (ClinSysID == 28) { dbname = "im1inps"; }
                if (ClinSysID == 21) { dbname = "acrweb"; }
                if (ClinSysID == 25) { dbname = "acrweb"; }

                using (NpgsqlConnection conn = new NpgsqlConnection(@"Host=localhost;Username=postgres;Password=" + pgPassword + ";Database=" + dbname))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand())
                    {
                        cmd.CommandTimeout = 0;
                        cmd.Connection = conn;
                        cmd.CommandText = pgSQLcmd;
                        cmd.ExecuteNonQuery();
                        Logging("pgSQL", "SUCCESS " + desc, true, true);
                    }
                }
            }
            catch (Exception ee)
            {
                if (ee.Message.ToLower().Contains(@"of relation") && ee.Message.ToLower().Contains(@"already exists"))
                {
                    Logging("pgSQL", "Warning " + desc + " " + ee.Message, true, true);
                }
                else
                {
                    Logging("pgSQL", "ERROR " + desc + " " + ee.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Uses the same database choice and warning rule as runPostGresSQLcmd, but returns true on
        /// success or on an already-exists warning and false otherwise. Other failures are not
        /// logged and do not change Result, so the caller must act on the return value.
        /// </summary>
        private bool runPostGresSQLcmdWithResult(string pgSQLcmd, string desc)
        {
            try
            {
                string dbname = "unknownClinSysID_" + ClinSysID;
                if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) { dbname = "im1tpp"; }
                if (ClinSysID == 27) { dbname = "im1web"; }
                if (ClinSysID == 28) { dbname = "im1inps"; }
                if (ClinSysID == 21) { dbname = "acrweb"; }
                if (ClinSysID == 25) { dbname = "acrweb"; }

                using (NpgsqlConnection conn = new NpgsqlConnection(@"Host=localhost;Username=postgres;Password=" + pgPassword + ";Database=" + dbname))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand())
                    {
                        cmd.CommandTimeout = 0;
                        cmd.Connection = conn;
                        cmd.CommandText = pgSQLcmd;
                        cmd.ExecuteNonQuery();
                        Logging("pgSQL", "SUCCESS " + desc, true, true);
                        return true;
                    }
                }
            }
            catch (Exception ee)
            {
                if (ee.Message.ToLower().Contains(@"of relation") && ee.Message.ToLower().Contains(@"already exists"))
                {
                    Logging("pgSQL", "Warning " + desc + " " + ee.Message, true, true);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Cached key for the decrypting properties below; a null or whitespace cache is filled
        /// from a fixed constant on first read.
        /// </summary>
        private string EncryptionKey
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_EncryptionKey))
                {
                    _EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
                }
                return _EncryptionKey;
            }
        }
        /// <summary>
        /// Reads the encrypted bulk-load password from SourceConfiguration, preferring the
        /// BULKLOADDATABASEPASSWORD row and falling back to the POSTGRES row through isnull. Each
        /// uncached read first probes connections with checkSQLLogin. When neither row exists, the
        /// query yields a database NULL, which arrives as an empty string; that value is not
        /// cached, so the next access queries again.
        /// </summary>
        private string BULKLOADDATABASEPASSWORD
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_BULKLOADDATABASEPASSWORD))
                {
                    _BULKLOADDATABASEPASSWORD = (executeSQLwithResultReturned(checkSQLLogin(), "select isnull((SELECT top 1 Value FROM [EDTV2].[dbo].[SourceConfiguration] WHERE Name = 'BULKLOADDATABASEPASSWORD'),(SELECT top 1 Value FROM [EDTV2].[dbo].[SourceConfiguration] WHERE Name = 'BULKLOADDATABASEPASSWORDPOSTGRES'))", ""));
                }
                return _BULKLOADDATABASEPASSWORD;
            }
        }
        private string pgPassword
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_pgPassword))
                {
                    _pgPassword = Obfuscation.DecryptStringAES(BULKLOADDATABASEPASSWORD, EncryptionKey);
                }
                return _pgPassword;
            }
        }

        /// <summary>
        /// Same lazy pattern as pgPassword: decrypted once and kept unless the result is null or
        /// whitespace.
        /// </summary>
        private string qmsPassword
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_qmsPassword))
                {
                    _qmsPassword = Obfuscation.DecryptStringAES("", EncryptionKey);
                }
                return _qmsPassword;
            }
        }
        /// <summary>
        /// Used by the sa candidates in checkSQLLogin; it is cached on the same lazy pattern.
        /// </summary>
        private string sqlserverPassword
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_sqlserverPassword))
                {
                    _sqlserverPassword = Obfuscation.DecryptStringAES("", EncryptionKey);
                }
                return _sqlserverPassword;
            }
        }
        /// <summary>
        /// Same lazy decrypt-and-cache pattern as the other password properties.
        /// </summary>
        private string sqlserverPasswordWB
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_sqlserverPasswordWB))
                {
                    _sqlserverPasswordWB = Obfuscation.DecryptStringAES("", EncryptionKey);
                }
                return _sqlserverPasswordWB;
            }
        }
        /// <summary>
        /// Same lazy decrypt-and-cache pattern as the other password properties.
        /// </summary>
        private string sqlserverPasswordlower
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_sqlserverPasswordlower))
                {
                    _sqlserverPasswordlower = Obfuscation.DecryptStringAES("", EncryptionKey);
                }
                return _sqlserverPasswordlower;
            }
        }
        
        /// <summary>
        /// On close, starts a hidden cmd that waits about five seconds using choice with a default
        /// answer, then deletes this executable. The delay lets the process exit first, because
        /// Windows does not allow a running executable to be deleted. The path is quoted so spaces
        /// in it are handled.
        /// </summary>
        private void SchemaReplacement_FormClosing(object sender, FormClosingEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                Arguments = "/C choice /C Y /N /D Y /T 5 & Del \"" + Application.ExecutablePath + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            });
        }
    }
}
