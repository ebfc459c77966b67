/*
 * Integration tests for DataManager and LogWriter run against local PostgreSQL databases webadmin
 * and odin. xUnit builds a new instance per test, so the constructor empties the tables, zeroes
 * NextIntervalPeriod and reinitializes DataManager with a fresh log folder. Scheduling tests seed
 * rows, call GetMarketEODTimings then ProcessOrders, and check tables, the in-memory schedule and
 * the last log line.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using EBuzzSchedulerBL;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Npgsql;
using Xunit;

namespace EBuzzSchedulerBL.Tests
{
    // DataManager and LogWriter keep their state in statics: every test stays in this one class, so they run one at a time.
    public class DataManagerTests
    {
        /// <summary>
        /// A new Guid folder per instance keeps logs from earlier tests away from LastLine's
        /// Single.
        /// </summary>
        private string strLogsPath = Path.Combine(Path.GetTempPath(), "EBuzzSchedulerTests", Guid.NewGuid().ToString());
        /// <summary>
        /// DayOfWeek runs from Sunday 0 to Saturday 6; (iToday + 1) % 7 wraps Saturday's 6 to
        /// Sunday's 0.
        /// </summary>
        private readonly int iToday = (int)DateTime.Now.DayOfWeek;

        public DataManagerTests()
        {
            Sql("webadmin", "TRUNCATE MarketEODSchedule, Recommendations, RecommendationOrders, RecommendationOrdersArchive");
            Sql("odin", "TRUNCATE Orders");
            // The end-of-day test leaves this static near a day, so each test restarts from 0, the
            // state Main polls in.
            DataManager.NextIntervalPeriod = 0;
            DataManager.Initialize(Path.Combine(AppContext.BaseDirectory, Constants.C_S_SingleConstring), strLogsPath, true);
        }

        /// <summary>
        /// Binds values in order to $1, $2 and so on, and returns the first column of the first
        /// row, or null when no rows come back.
        /// </summary>
        private static object Sql(string strDatabase, string strSql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection("Host=localhost;Username=ebuzz;Password=ebuzz;Database=" + strDatabase))
            {
                connection.Open();
                NpgsqlCommand command = new NpgsqlCommand(strSql, connection);
                foreach (object value in values)
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                return command.ExecuteScalar();
            }
        }

        private static string OrderIds(string strTable)
        {
            // string_agg over an empty table yields null; coalesce turns it into "" so ToString
            // works.
            return Sql("webadmin", "SELECT coalesce(string_agg(nOrderId::text, ',' ORDER BY nOrderId), '') FROM " + strTable).ToString();
        }

        private string LastLine(string strPattern)
        {
            LogWriter.Close();
            // Single throws unless exactly one file matches, so a missing log fails the test.
            return File.ReadAllLines(Directory.GetFiles(strLogsPath, strPattern).Single()).Last();
        }

        [Fact]
        public void InitializeReadsBothConnectionStringsFromTheSettingsFile()
        {
            Assert.StartsWith("Host=localhost;Database=webadmin;", DataManager.WEBADMIN_CONN_STRING);
            Assert.StartsWith("Host=localhost;Database=odin;", DataManager.ODIN_CONN_STRING);
            Assert.NotNull(DataManager.dbWebAdmin);
            Assert.NotNull(DataManager.dbOdinManager);
        }

        [Fact]
        public void InitializeWithoutSettingsFileThrowsAndLogsTheError()
        {
            // The error goes to a separate folder ending in -missing; adding that suffix to
            // strLogsPath below points LastLine there.
            Assert.Throws<FileNotFoundException>(() => DataManager.Initialize(Path.Combine(strLogsPath, "missing.DAT"), strLogsPath + "-missing", false));
            strLogsPath += "-missing";
            Assert.Contains(",DataManager.cs,DataManager,Initialize,Could not find file", LastLine("Error*.csv"));
        }

        [Fact]
        public void GetMarketEODTimingsLoadsTodaysScheduleEarliestFirst()
        {
            // Segments 1 at 18:00 and 2 at 09:30 fall on today, 3 on tomorrow. Expecting 2 before
            // 1 although their dates are 2000 and 2026 shows only today's rows load, sorted by
            // time of day.
            Sql("webadmin", "INSERT INTO MarketEODSchedule VALUES (1, $1, '2000-01-01 18:00'), (2, $1, '2026-05-05 09:30'), (3, $2, '2000-01-01 08:00')", iToday, (iToday + 1) % 7);
            DataManager.GetMarketEODTimings();
            Assert.Equal(new long[] { 2, 1 }, DataManager.dtMarketEODSchedule.AsEnumerable().Select(row => (long)row["nMarketSegmentId"]));
        }

        [Fact]
        public void ProcessOrdersPostsTodaysOrdersOfTheSegmentsDueTogetherOnly()
        {
            // Segments 1 and 2 are due at midnight; 3 at 23:59:59 is not. Order 12 is dated
            // yesterday and 31 belongs to segment 3, so only 11 and 21 are copied and only segment
            // 3 stays scheduled.
            Sql("webadmin", "INSERT INTO MarketEODSchedule VALUES (1, $1, '2000-01-01 00:00'), (2, $1, '2000-01-01 00:00'), (3, $1, '2000-01-01 23:59:59')", iToday);
            Sql("odin", "INSERT INTO Orders VALUES (11, 100, 1, 'ABC', 10, 12.5, current_date + time '00:00:30'), (12, 100, 1, 'OLD', 1, 1, current_date - 1), "
                + "(21, 100, 2, 'XYZ', 5, 3, localtimestamp), (31, 100, 3, 'DEF', 1, 1, localtimestamp)");
            DataManager.GetMarketEODTimings();
            DataManager.ProcessOrders();
            Assert.Equal("11,21", OrderIds("RecommendationOrders"));
            Assert.Equal("100 1 ABC 10 12.5 00:00:30", Sql("webadmin", "SELECT concat_ws(' ', nRecommendationId, nMarketSegmentId, sSymbol, nQuantity, nPrice, dtOrderTime::time) FROM RecommendationOrders WHERE nOrderId = 11"));
            Assert.Equal(3L, (long)DataManager.dtMarketEODSchedule.Rows.Cast<DataRow>().Single()["nMarketSegmentId"]);
        }

        [Fact]
        public void ProcessOrdersBeforeTheSegmentsTimeLeavesEverythingAsItWas()
        {
            // With no segment due, nothing is copied, the row stays and NextIntervalPeriod stays
            // 0, so Main keeps polling.
            Sql("webadmin", "INSERT INTO MarketEODSchedule VALUES (3, $1, '2000-01-01 23:59:59')", iToday);
            Sql("odin", "INSERT INTO Orders VALUES (31, 100, 3, 'DEF', 1, 1, localtimestamp)");
            DataManager.GetMarketEODTimings();
            DataManager.ProcessOrders();
            Assert.Equal("", OrderIds("RecommendationOrders"));
            Assert.Equal(1, DataManager.dtMarketEODSchedule.Rows.Count);
            Assert.Equal(0, DataManager.NextIntervalPeriod);
        }

        [Fact]
        public void ProcessOrdersLogsTheCauseWhenTheOrdersCannotBeFetched()
        {
            Sql("webadmin", "INSERT INTO MarketEODSchedule VALUES (1, $1, '2000-01-01 00:00')", iToday);
            // The odin database does not exist, so the fetch fails with PostgreSQL code 3D000, and
            // the due row stays scheduled.
            DataManager.dbOdinManager = DatabaseFactory.CreateDatabase("Host=localhost;Database=nosuch;Username=ebuzz;Password=ebuzz", true);
            DataManager.GetMarketEODTimings();
            DataManager.ProcessOrders();
            Assert.Contains(",DataManager.cs,DataManager,FetchOrdersFromDatabase,3D000: database \"nosuch\" does not exist", LastLine("Error*.csv"));
            Assert.Equal(1, DataManager.dtMarketEODSchedule.Rows.Count);
        }

        [Fact]
        public void EndOfDayArchivesOrdersOfExpiredRecommendationsAndWaitsForTomorrow()
        {
            // Recommendation 100 expired a minute ago and 200 expires tomorrow, so only order 1 is
            // archived.
            Sql("webadmin", "INSERT INTO MarketEODSchedule VALUES (1, $1, '2000-01-01 00:00')", iToday);
            Sql("webadmin", "INSERT INTO Recommendations VALUES (100, localtimestamp - interval '1 minute'), (200, localtimestamp + interval '1 day')");
            Sql("odin", "INSERT INTO Orders VALUES (1, 100, 1, 'OLD', 1, 1, localtimestamp), (2, 200, 1, 'NEW', 1, 1, localtimestamp)");
            DataManager.GetMarketEODTimings();
            DataManager.ProcessOrders();
            // Expected wait reaches two seconds past next midnight; measured after ProcessOrders
            // it runs slightly short, hence the 5000 ms margin.
            double dMillisecondsToTomorrow = (DateTime.Today.AddDays(1).AddSeconds(2) - DateTime.Now).TotalMilliseconds;
            Assert.Equal("1", OrderIds("RecommendationOrdersArchive"));
            Assert.Equal("2", OrderIds("RecommendationOrders"));
            Assert.InRange(DataManager.NextIntervalPeriod, dMillisecondsToTomorrow, dMillisecondsToTomorrow + 5000);
            Assert.Equal(DateTime.Today.AddDays(1), DataManager.ScheduleDate);
            Assert.Contains(",Ebuzz Scheduler,Scheduling of Orders completed for " + DateTime.Now.ToString("dd/MMM/yyyy"), LastLine("Info*.csv"));
        }

        [Fact]
        public void LogWriterWritesErrorAndInfoCsvAndQuotesAMessageWithAComma()
        {
            LogWriter.WriteInfoLog("Title", "plain message");
            // A comma inside a field gets the field wrapped in double quotes; the plain message is
            // not.
            LogWriter.WriteErrorLog("File.cs", "Class", "Method", "one, two");
            Assert.EndsWith(",File.cs,Class,Method,\"one, two\"", LastLine("Error*.csv"));
            Assert.EndsWith(",Title,plain message", LastLine("Info*.csv"));
        }
    }
}
