/*
 * xUnit tests that build a throwaway IDC SQLite database in a temp folder, run
 * HeartBeatAnalyzerTask over it with standard error captured, and compare the CSV files it writes.
 * Exec runs parameterized SQL, AddSession writes a session's open and close metadata plus its two
 * heartbeat inputs, AddSamples inserts samples five seconds apart, and Run fills and closes the
 * database before executing the task.
 */
using AnalyzerTask;
using HeartBeatAnalyzer;
using Intel.SUR.Common;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;


namespace HeartBeatAnalyzer.Tests
{
    public class HeartBeatAnalyzerTaskTests
    {
        private const string Guid = "0f8fad5b-d9cb-469f-a165-70867728950e";
        /// <summary>
        /// Expected start of every data row: the V8 guid column, the task id and the assembly
        /// version.
        /// </summary>
        private const string Lead = Guid + ",HeartBeatAnalyzerTask,1.0.0.0,";
        private const string Schema = "create table db_meta_data (session_id int, key text, value text);" +
            "create table inputs (session_id int, id_input int, input_description text);" +
            "create table counters_ull_time_data (session_id int, id_input int, measurement_time datetime)";

        /// <summary>
        /// Binds values by position as $p0, $p1 and so on; with no values the SQL runs as given,
        /// and Schema's three statements run in one call.
        /// </summary>
        private static void Exec(SqliteConnection connection, string sql, params object[] values)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("$p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        private static void AddSession(SqliteConnection connection, int session, string open, string close)
        {
            // UTC and local keys get the same value: open time for the OPEN keys, close time for
            // the CLOSE keys.
            foreach (string key in new[] { "OPEN_TIME_UTC", "OPEN_TIME_LOCAL", "CLOSE_TIME_UTC", "CLOSE_TIME_LOCAL" })
            {
                Exec(connection, "insert into db_meta_data values ($p0, $p1, $p2)", session, key, key.StartsWith("OPEN") ? open : close);
            }
            // Input 1 feeds the HEART_BEAT_TASK output and input 2 the HEART_BEAT_SERVICE output,
            // as the expected files below show.
            Exec(connection, "insert into inputs values ($p0, 1, 'HEART::BEAT:TASK::'), ($p0, 2, 'HEART::BEAT:SERVICE::')", session);
        }

        private static void AddSamples(SqliteConnection connection, int session, int input, string start, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Sample i is stamped start plus 5i seconds, and in every test the on-time equals
                // count times 5, so 720 samples give 3600 seconds.
                Exec(connection, "insert into counters_ull_time_data values ($p0, $p1, datetime($p2, $p3))",
                    session, input, start, "+" + (i * 5) + " seconds");
            }
        }

        private static string Run(Action<SqliteConnection> fill, string folder)
        {
            string idcPath = Path.Combine(folder, "idc.db");
            // Pooling is off so closing the connection releases the file before the task opens it
            // and before the folder is deleted.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + idcPath + ";Pooling=False"))
            {
                connection.Open();
                fill(connection);
            }
            StringWriter log = new StringWriter();
            TextWriter stderr = Console.Error;
            // Standard error is redirected to capture SvcLogger output and restored in finally
            // even if Execute throws.
            Console.SetError(log);
            try
            {
                AnalyzerTaskExecutionOptions options = new AnalyzerTaskExecutionOptions();
                options.CollectorDataLocation = folder;
                options.IdcDatabaseFilename = idcPath;
                options.SystemGuid = Guid;
                options.Logger = new SvcLogger();
                new HeartBeatAnalyzerTask(new List<string>()).Execute(options);
            }
            finally
            {
                Console.SetError(stderr);
            }
            return log.ToString();
        }

        /// <summary>
        /// For 3600 of 86400 seconds this gives 4.1666..., formatted like the task's
        /// invariant-culture output.
        /// </summary>
        private static string Pcnt(double onTime, double duration)
        {
            return (onTime / duration * 100).ToString(CultureInfo.InvariantCulture);
        }

        [Fact]
        public void ExecuteWritesPerDayTaskAndServiceOnTime()
        {
            // A quote in the path must not break the ATTACH of the IDC database.
            string folder = Directory.CreateTempSubdirectory("o'neil").FullName;
            Run(connection =>
            {
                Exec(connection, Schema);
                AddSession(connection, 1, "2020-01-01 09:30:00", "2020-01-03 14:00:00");
                // 180 seconds is not more than 180: an invalid session.
                AddSession(connection, 2, "2020-01-02 10:00:00", "2020-01-02 10:03:00");
                AddSamples(connection, 1, 1, "2020-01-02 00:00:00", 720);
                // Session 2's 180 seconds count as invalid on-time on 2020-01-02 but add nothing
                // to that day's duration, which stays 86400.
                AddSamples(connection, 2, 1, "2020-01-02 10:00:00", 36);
                AddSamples(connection, 1, 2, "2020-01-03 12:00:00", 12);
            }, folder);

            string header = "guid,task_id,task_version,dt,duration,valid_session_on_time,valid_session_pcnt_on_time," +
                "invalid_session_on_time,invalid_session_pcnt_on_time";
            // Session 1 runs from 2020-01-01 09:30 to 2020-01-03 14:00, giving 52200, 86400 and
            // 50400 seconds per day; days without samples still get rows of zeros.
            Assert.Equal(new[]
            {
                header,
                Lead + "2020-01-01 00:00:00,52200,0,0,0,0",
                Lead + "2020-01-02 00:00:00,86400,3600," + Pcnt(3600, 86400) + ",180," + Pcnt(180, 86400),
                Lead + "2020-01-03 00:00:00,50400,0,0,0,0"
            }, File.ReadAllLines(Path.Combine(folder, "V8HEART_BEAT_TASK.csv")));
            // Only the 12 service samples on 2020-01-03 count here: 60 of 50400 seconds.
            Assert.Equal(new[]
            {
                header,
                Lead + "2020-01-01 00:00:00,52200,0,0,0,0",
                Lead + "2020-01-02 00:00:00,86400,0,0,0,0",
                Lead + "2020-01-03 00:00:00,50400,60," + Pcnt(60, 50400) + ",0,0"
            }, File.ReadAllLines(Path.Combine(folder, "V8HEART_BEAT_SERVICE.csv")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExecuteSplitsASpanUnderADayAtMidnight()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Run(connection =>
            {
                Exec(connection, Schema);
                // A 22:00 to 03:00 span is five hours, still split at midnight into 7200 and 10800
                // seconds.
                AddSession(connection, 1, "2020-01-01 22:00:00", "2020-01-02 03:00:00");
                AddSamples(connection, 1, 2, "2020-01-02 01:00:00", 240);
            }, folder);

            string[] lines = File.ReadAllLines(Path.Combine(folder, "V8HEART_BEAT_SERVICE.csv"));
            // Skips the header line, already checked in the first test.
            Assert.Equal(new[]
            {
                Lead + "2020-01-01 00:00:00,7200,0,0,0,0",
                Lead + "2020-01-02 00:00:00,10800,1200," + Pcnt(1200, 10800) + ",0,0"
            }, lines[1..]);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExecuteWithoutIdcTablesLogsErrorAndWritesNoOutput()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Only an unrelated table exists, so the query on db_meta_data fails.
            string log = Run(connection => Exec(connection, "create table unrelated (id int)"), folder);

            // The line matches LogAtlMessage's format: level, error code, task id, then the SQLite
            // message.
            Assert.Contains("Error: GeneralAnalyzerError HeartBeatAnalyzerTask: ", log);
            Assert.Contains("no such table: db_meta_data", log);
            // The failure leaves no CSV file behind.
            Assert.Empty(Directory.GetFiles(folder, "*.csv"));
            Directory.Delete(folder, true);
        }
    }
}
