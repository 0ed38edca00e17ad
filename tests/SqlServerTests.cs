/*
 * Tests the form's SQL Server steps against the local named instance in SaConnection. Table reads
 * a whole table with the sa login. Update edits one SourceConfiguration row and is also used by
 * the PostgreSQL tests. The tests cover finding a working login, a configuration insert that must
 * not duplicate, the fallback for the bulk-load password, and the logging of a failed statement.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace SchemaReplacement_TPP.Tests
{
    // Needs the SQL Server stand-in running (stubs/services.sh start).
    public class SqlServerTests
    {
        /// <summary>
        /// checkSQLLogin is expected to return exactly this string, including the trailing "; ".
        /// </summary>
        private const string SaConnection = "Server=.\\EvmeriaMed;Database=EDTV2;User Id=sa;Password=; ";
        private readonly SchemaReplacement form = new SchemaReplacement();

        private static List<object[]> Table(string table)
        {
            var rows = new List<object[]>();
            using (var connection = new SqlConnection(SaConnection))
            {
                connection.Open();
                // The table name is concatenated into the query, and it is only ever called with
                // fixed names.
                using (SqlDataReader reader = new SqlCommand("select * from " + table, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetValues fills the array by column position. The tests read the name
                        // from column 0 and the value from column 1 of SourceConfiguration, and
                        // the id from column 0 and the name from column 1 of ControlSource.
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        // Sets one column of the SourceConfiguration entry of that name in the stand-in.
        internal static void Update(string column, string value, string name)
        {
            using (var connection = new SqlConnection(SaConnection))
            {
                connection.Open();
                // A column cannot be a parameter, so it is concatenated into the SQL. The value
                // and the entry name are passed as parameters.
                var command = new SqlCommand("update SourceConfiguration set " + column + " = @value where Name = @name", connection);
                command.Parameters.AddWithValue("@value", value);
                command.Parameters.AddWithValue("@name", name);
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void The_sa_login_is_found_after_integrated_security_is_refused()
        {
            // The return value is the connection string that worked, and the log shows that
            // integrated security was tried first.
            Assert.Equal(SaConnection, Private.Call(form, "checkSQLLogin"));
            string log = Private.Log(form);
            Assert.Contains("- EvmeriaMed with integrated security.", log);
            Assert.Contains("checkSQLLogin: SUCCESS - EvmeriaMed with user id and password.", log);
            Assert.True((bool)Private.Get(form, "Result"));
        }

        [Fact]
        public void The_SR_report_list_is_registered_once_for_the_TPP_shredder()
        {
            // The id of the first ControlSource row whose second column starts with
            // IM1TPPShredder.
            string shredder = Table("ControlSource").Find(row => row[1].ToString().StartsWith("IM1TPPShredder"))[0].ToString();
            // Running the insert twice checks that the second run adds no second row.
            for (int run = 0; run < 2; run++)
            {
                // SQL_AddDataToSourceConfig returns the SQL text. executeSQL runs it and logs the
                // label given as its third argument.
                Private.Call(form, "executeSQL", SaConnection, Private.Call(form, "SQL_AddDataToSourceConfig"), "Add SRREPORTSREQUIREDCSVLIST");
            }
            List<object[]> rows = Table("SourceConfiguration").FindAll(row => row[0].ToString() == "SRREPORTSREQUIREDCSVLIST");
            Assert.Single(rows);
            Assert.StartsWith("SRActivityEvent.csv,SRAppointment.csv,", rows[0][1].ToString());
            Assert.Equal(shredder, rows[0][2].ToString());
            Assert.Contains("SQL: SUCCESS Add SRREPORTSREQUIREDCSVLIST", Private.Log(form));
        }

        [Fact]
        public void The_bulk_load_password_falls_back_to_the_POSTGRES_entry()
        {
            object stored = Table("SourceConfiguration").Find(row => row[0].ToString() == "BULKLOADDATABASEPASSWORD")[1];
            Assert.Equal(stored, Private.Get(form, "BULKLOADDATABASEPASSWORD"));
            // After this rename only the POSTGRES-named entry holds the value. A form created
            // afterwards must still read it, and finally renames the entry back.
            Update("Name", "BULKLOADDATABASEPASSWORDPOSTGRES", "BULKLOADDATABASEPASSWORD");
            try
            {
                Assert.Equal(stored, Private.Get(new SchemaReplacement(), "BULKLOADDATABASEPASSWORD"));
            }
            finally { Update("Name", "BULKLOADDATABASEPASSWORD", "BULKLOADDATABASEPASSWORDPOSTGRES"); }
        }

        [Fact]
        public void A_failing_statement_is_a_logged_failure()
        {
            // The table does not exist, so the server's error text is expected in the log after
            // the step's label.
            Private.Call(form, "executeSQL", SaConnection, "delete from [NoSuchTable]", "Tidy up");
            Assert.Contains("SQL: ERROR Tidy up no such table: NoSuchTable", Private.Log(form));
            Assert.False((bool)Private.Get(form, "Result"));
        }
    }
}
