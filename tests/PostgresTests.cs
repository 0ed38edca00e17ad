/*
 * Tests runPostGresSchemaFile against a local PostgreSQL server. Going by the asserts, it runs a
 * fixed schema script on the im1tpp database and logs the result. Each test first runs the script
 * from a separate form to bring the database to a known state. It then changes the database or the
 * stored password and checks the second run's log, the tables and Result.
 */
using System.Collections.Generic;
using Npgsql;
using Xunit;

namespace SchemaReplacement_TPP.Tests
{
    // Needs PostgreSQL and the SQL Server stand-in running (stubs/services.sh start).
    public class PostgresTests
    {
        private readonly SchemaReplacement form = new SchemaReplacement();

        /// <summary>
        /// Takes the password from a fresh form's pgPassword, so the test connects with the same
        /// credentials as the program.
        /// </summary>
        private static string Im1tpp()
        {
            return "Host=localhost;Username=postgres;Database=im1tpp;Password=" + Private.Get(new SchemaReplacement(), "pgPassword");
        }

        [Fact]
        public void The_TPP_schema_replaces_the_data_of_im1tpp()
        {
            // This first run ensures the tables exist and keeps its log lines out of the form
            // under test.
            Private.Call(new SchemaReplacement(), "runPostGresSchemaFile");
            using (var connection = new NpgsqlConnection(Im1tpp()))
            {
                connection.Open();
                var insert = new NpgsqlCommand("insert into srpatient (rowidentifier) values (@id)", connection);
                insert.Parameters.AddWithValue("id", 42L);
                insert.ExecuteNonQuery();

                Private.Call(form, "runPostGresSchemaFile");

                Assert.Contains(@"pgSQL: SUCCESS C:\Program Files (x86)\Selvoto\EDT\IM1\TPPConfigurationScripts\20180809_TPP_schema.sql", Private.Log(form));
                // A count of 0 after the run shows that the script replaces the table rather than
                // keeping its rows. The test also expects exactly 47 tables in public.
                Assert.Equal(0L, new NpgsqlCommand("select count(*) from srpatient", connection).ExecuteScalar());
                var tables = new List<string>();
                using (NpgsqlDataReader reader = new NpgsqlCommand("select table_name from information_schema.tables where table_schema = 'public'", connection).ExecuteReader())
                {
                    while (reader.Read()) { tables.Add(reader.GetString(0)); }
                }
                Assert.Equal(47, tables.Count);
                Assert.Contains("srstaffmember", tables);
            }
        }

        [Fact]
        public void A_schema_script_stopped_by_an_existing_table_fails_the_run()
        {
            Private.Call(new SchemaReplacement(), "runPostGresSchemaFile");
            using (var connection = new NpgsqlConnection(Im1tpp()))
            {
                connection.Open();
                // search_path puts the postgres role's own schema before public
                new NpgsqlCommand("create schema postgres; create table postgres.srpatient (rowidentifier bigint); insert into public.srpatient values (1)", connection).ExecuteNonQuery();
                // The extra schema is dropped with cascade in finally, so later tests resolve the
                // tables in public again.
                try
                {
                    Private.Call(form, "runPostGresSchemaFile");
                    Assert.Contains("42P07: relation \"srpatient\" already exists", Private.Log(form));
                    Assert.Equal(1L, new NpgsqlCommand("select count(*) from public.srpatient", connection).ExecuteScalar());
                    Assert.False((bool)Private.Get(form, "Result"));
                }
                finally { new NpgsqlCommand("drop schema postgres cascade", connection).ExecuteNonQuery(); }
            }
        }

        [Fact]
        public void A_wrong_stored_password_fails_the_schema_replacement()
        {
            // Reads the current value through the form, so it can be written back in finally even
            // if the run throws. The assertions come only after that restore.
            string stored = (string)Private.Get(new SchemaReplacement(), "BULKLOADDATABASEPASSWORD");
            SqlServerTests.Update("Value", "not-the-password", "BULKLOADDATABASEPASSWORD");
            try
            {
                Private.Call(form, "runPostGresSchemaFile");
            }
            finally { SqlServerTests.Update("Value", stored, "BULKLOADDATABASEPASSWORD"); }
            // The PostgreSQL error code and text are logged after the script path, and a login
            // failure alone is enough to fail the run.
            Assert.Contains("pgSQL: ERROR C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\TPPConfigurationScripts\\20180809_TPP_schema.sql 28P01: password authentication failed", Private.Log(form));
            Assert.False((bool)Private.Get(form, "Result"));
        }
    }
}
