/*
 * Tests how the form finds the practice's national code and the clinical system ID. Each test
 * points the form's four ini-location fields at files in a temporary folder, calls getNatCode or
 * getClinSys through reflection, and reads back fields and the log box. Going by the tests, the
 * code is looked for in the Evmeria, APSClient and SQSHosts files in turn. The clinical system ID
 * comes from ApUtilityConfig, then SQSHosts, then a marker folder. A lookup that finds nothing
 * sets Result to false and logs the unknown value.
 */
using System.IO;
using Xunit;

namespace SchemaReplacement_TPP.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and form.
    /// </summary>
    public class IniTests
    {
        private readonly string folder = Private.TempFolder();
        private readonly SchemaReplacement form = new SchemaReplacement();

        // Points each ini location at a file of the test's; null leaves that file out.
        private void Ini(string evmeria, string apsClient, string apUtilityConfig, string sqsHosts)
        {
            // Each name is both a private field of the form and the file name used in the folder.
            string[] names = { "Evmeria_ini_location", "APSClient_ini_location", "ApUtilityConfig_ini_location", "SQSHosts_ini_location" };
            string[] texts = { evmeria, apsClient, apUtilityConfig, sqsHosts };
            for (int i = 0; i < names.Length; i++)
            {
                string path = Path.Combine(folder, names[i] + ".ini");
                // A null text writes no file but the field is still set, so the form meets a
                // missing file at that path.
                if (texts[i] != null) { File.WriteAllText(path, texts[i]); }
                Private.Set(form, names[i], path);
            }
        }

        [Fact]
        public void NatCode_comes_from_Evmeria_ini_upper_cased()
        {
            // APSClient holds a different code, so the expected value shows that the first file
            // containing a code wins.
            Ini("[Practice]\r\nPractice Code=a81001\r\n", "Practice_Code=B00000\r\n", null, null);
            Private.Call(form, "getNatCode");
            Assert.Equal("A81001", Private.Get(form, "NatCode"));
            Assert.True((bool)Private.Get(form, "Result"));
        }

        [Fact]
        public void NatCode_falls_back_past_a_file_without_it_and_a_missing_file_to_SQSHosts()
        {
            // Evmeria has a Practice section but no code, APSClient does not exist, and SQSHosts
            // has a lower-case code. Both misses are expected in the log.
            Ini("[Practice]\r\nName=Surgery\r\n", null, null, "Practice_Code=c12345\r\n");
            Private.Call(form, "getNatCode");
            Assert.Equal("C12345", Private.Get(form, "NatCode"));
            Assert.Contains("Not found in " + Path.Combine(folder, "Evmeria_ini_location.ini"), Private.Log(form));
            Assert.Contains("APSClient_ini_location.ini - file not found", Private.Log(form));
        }

        [Fact]
        public void No_NatCode_anywhere_is_a_logged_failure()
        {
            Ini(null, null, null, null);
            Private.Call(form, "getNatCode");
            Assert.Equal("unknown", Private.Get(form, "NatCode"));
            Assert.False((bool)Private.Get(form, "Result"));
            Assert.Contains("NatCode: unknown", Private.Log(form));
        }

        [Fact]
        public void ClinSys_comes_from_ApUtilityConfig_before_SQSHosts_and_is_named()
        {
            // Both files carry an ID, and the expected 19 shows that ApUtilityConfig is read
            // first.
            Ini(null, null, "ClinicalSystemsID=19\r\n", "ClinicalSystemsID=20\r\n");
            Private.Call(form, "getClinSys");
            Assert.Equal(19, Private.Get(form, "ClinSysID"));
            Assert.Equal("TPP SystmOne", Private.Get(form, "ClinSysName"));
        }

        [Fact]
        public void ClinSys_falls_back_to_SQSHosts()
        {
            // ApUtilityConfig has no ID, and the key in SQSHosts is lower case, so the key lookup
            // is expected to ignore case.
            Ini(null, null, "[Config]\r\n", "clinicalsystemsid=23\r\n");
            Private.Call(form, "getClinSys");
            Assert.Equal(23, Private.Get(form, "ClinSysID"));
            Assert.Equal("TPP SystmOne (Practice Solution)", Private.Get(form, "ClinSysName"));
        }

        [Fact]
        public void ClinSys_falls_back_to_the_marker_folder()
        {
            // the Windows path is a folder of that literal name in the working directory
            string marker = @"C:\EvmeriaShared\SelvoTo\999TPPSYSTMONE";
            // The folder is created relative to the test process's current directory and removed
            // in finally, so no other test falls back to it.
            Directory.CreateDirectory(marker);
            try
            {
                Ini(null, null, null, null);
                Private.Call(form, "getClinSys");
                Assert.Equal(19, Private.Get(form, "ClinSysID"));
                Assert.Contains("ClinSysID: Obtained from directory", Private.Log(form));
            }
            finally { Directory.Delete(marker); }
        }

        [Fact]
        public void No_ClinSys_anywhere_is_a_logged_failure()
        {
            // An ID of 0 counts as not found. With no SQSHosts file and no marker folder, the name
            // stays UNKNOWN.
            Ini(null, null, "ClinicalSystemsID=0\r\n", null);
            Private.Call(form, "getClinSys");
            Assert.Equal("UNKNOWN", Private.Get(form, "ClinSysName"));
            Assert.False((bool)Private.Get(form, "Result"));
            Assert.Contains("ClinSysID: 0", Private.Log(form));
        }
    }
}
