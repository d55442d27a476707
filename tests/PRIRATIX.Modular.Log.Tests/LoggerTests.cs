/*
 * Tests the SQLite-backed Logger against a fresh database in a temporary folder per test class
 * instance. The tests cover one table per enabled level, the log4net copy of each entry, retention
 * cleanup on construction, paged queries, and the parameterless default database. Test
 * parallelization is disabled for the assembly because tests share the log4net repository and NLog
 * configuration, and one test changes the working directory.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using log4net.Appender;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIRATIX.Modular.Log.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory and
        /// database.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("log").FullName;
        private string Db => Path.Combine(_dir, "app.db");

        private SQLiteConnection Connect()
        {
            return new SQLiteConnection("Data Source=" + Db);
        }

        private T Read<T>(string sql)
        {
            using (var connection = Connect())
            {
                return connection.ExecuteScalar<T>(sql);
            }
        }

        private bool TableExists(string name)
        {
            // A single matching row in sqlite_master means the table exists.
            return Read<int>("SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='" + name + "'") == 1;
        }

        [Fact]
        public void EachEnabledLevelWritesOneRowToItsTableAndToLog4net()
        {
            var appender = new MemoryAppender();
            // Points the log4net repository of Logger's assembly at a memory appender so the
            // rendered messages can be read back.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Logger).Assembly), appender);
            // Tables are named after the "Demo" prefix plus the level, for example [Demo.Debug].
            var logger = new Logger(Db, "Demo", 30, 3, true, true, true, true);
            logger.Info("info");
            // Arguments go to logLevel 1, logicTitle, logicNo 7, logContent and logData. log4net
            // receives them as "title-7-debug".
            logger.Debug(1, "title", 7, "debug", "data");
            logger.Warn("title", 8, "warn");
            logger.Error(4, "error");

            var row = ReadRow("[Demo.Debug]");
            Assert.Equal(("title", 7, "debug", "data", 1), (row.logicTitle, (int)row.logicNo, row.logContent, row.logData, (int)row.logLevel));
            // logApp holds the calling method's full name, so the call site is taken from the
            // caller rather than from Logger.
            Assert.Equal(GetType().FullName + "." + nameof(EachEnabledLevelWritesOneRowToItsTableAndToLog4net), row.logApp);
            Assert.True(row.logRow > 0);
            foreach (var table in new[] { "Info", "Warning", "Error" })
            {
                Assert.Equal(1, Read<int>("SELECT COUNT(1) FROM [Demo." + table + "]"));
            }
            Assert.Contains(appender.GetEvents(), e => e.RenderedMessage == "title-7-debug");

            // A second Logger on the same database appends to the existing table, giving two Info
            // rows.
            new Logger(Db, "Demo", 30, 3, true, true, true, true).Info("again");
            Assert.Equal(2, Read<int>("SELECT COUNT(1) FROM [Demo.Info]"));
        }

        private dynamic ReadRow(string table)
        {
            using (var connection = Connect())
            {
                return connection.QuerySingle("SELECT * FROM " + table);
            }
        }

        [Fact]
        public void DisabledLevelGetsNoTableAndNoRow()
        {
            // With the second flag false, Debug gets no table even after a Debug call, while Info
            // still gets its table.
            var logger = new Logger(Db, "Demo", 30, 3, true, false, true, true);
            logger.Debug("debug");
            logger.Info("info");
            Assert.False(TableExists("Demo.Debug"));
            Assert.True(TableExists("Demo.Info"));
        }

        [Fact]
        public void LogInfoAndNamedFormsWriteLevelTitleContentAndJsonData()
        {
            ILogger logger = new Logger(Db, "Demo", 30, 3, true, true, true, true);
            var info = new LogInfo("step done", "Pick", logicNo: "Order");
            info.AddData("qty", 3);
            // Writes logLevel 3, with the LogInfo's title as logicTitle and its data as JSON.
            logger.Warn(info);
            logger.Error("failed", new Exception("x"), "Store", data: new Dictionary<string, object> { { "bin", "A1" } });

            var site = GetType().FullName + "." + nameof(LogInfoAndNamedFormsWriteLevelTitleContentAndJsonData);
            var warn = ReadRow("[Demo.Warning]");
            Assert.Equal((3, "Pick", "step done", "{ \"qty\" : 3 }", site), ((int)warn.logLevel, warn.logicTitle, warn.logContent, warn.logData, warn.logApp));
            var error = ReadRow("[Demo.Error]");
            // The content is the message, CRLF, then the exception text. The exception was never
            // thrown, so it has no stack trace.
            Assert.Equal((4, "Store", "failed\r\nSystem.Exception: x", "{ \"bin\" : \"A1\" }", site), ((int)error.logLevel, error.logicTitle, error.logContent, error.logData, error.logApp));
        }

        private void Execute(string sql)
        {
            using (var connection = Connect())
            {
                connection.Execute(sql);
            }
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms (about 5 s) because the cleanup is not finished when the
        /// constructor returns. The final assert fails if it never completes.
        /// </summary>
        private void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        [Fact]
        public void RetentionRemovesOldRowsBelowTheLevel()
        {
            // The first Logger only creates the tables; the second construction runs retention
            // over the inserted rows.
            new Logger(Db, "Demo", 30, 3, true, true, true, true);
            // Two old rows with levels 2 and 3, and one future row with level 1. Only the old row
            // below level 3 is removed, leaving 2 rows.
            Execute("INSERT INTO [Demo.Info] (logTime, logLevel, logContent) VALUES ('2000-01-01 00:00:00.000', 2, 'old low'), ('2000-01-01 00:00:00.000', 3, 'old high'), ('2999-01-01 00:00:00.000', 1, 'new low')");

            new Logger(Db, "Demo", 30, 3, true, true, true, true);
            WaitFor(() => Read<int>("SELECT COUNT(1) FROM [Demo.Info] WHERE logContent = 'old low'") == 0);
            Assert.Equal(2, Read<int>("SELECT COUNT(1) FROM [Demo.Info]"));
        }

        [Fact]
        public void RetentionWithDelLevelsRemovesEveryOldRowOfTheNamedLevelsOnly()
        {
            new Logger(Db, "Demo", 30, 3, true, true, true, true);
            Execute("INSERT INTO [Demo.Debug] (logTime, logLevel, logContent) VALUES ('2000-01-01 00:00:00.000', 9, 'old'), ('2999-01-01 00:00:00.000', 1, 'new')");
            Execute("INSERT INTO [Demo.Info] (logTime, logLevel, logContent) VALUES ('2000-01-01 00:00:00.000', 9, 'old')");

            // With "DEBUG,WARN" named, the old Debug row is removed even at level 9 and the future
            // row stays. The old Info row stays because INFO is not named.
            new Logger(Db, "Demo", 30, 3, true, true, true, true, 1, "DEBUG,WARN");
            WaitFor(() => Read<int>("SELECT COUNT(1) FROM [Demo.Debug] WHERE logContent = 'old'") == 0);
            Assert.Equal(1, Read<int>("SELECT COUNT(1) FROM [Demo.Debug]"));
            Assert.Equal(1, Read<int>("SELECT COUNT(1) FROM [Demo.Info]"));
        }

        [Fact]
        public void QueryReturnsOnePageWithTotals()
        {
            var logger = new Logger(Db, "Demo", 30, 3, true, true, true, true);
            for (int i = 0; i < 5; i++)
            {
                logger.Info(i, "content " + i);
            }

            // Levels 0..4 were written, so 4 rows match level >= 1. That gives 2 pages of 2, and
            // page 2 (1-based) holds contents 3 and 4.
            var page = logger.Query<dynamic>(Db, "[Demo.Info]", new DynamicParameters(new { level = 1 }), 2, 2, "logLevel >= @level", "logLevel");
            Assert.Equal(new[] { "content 3", "content 4" }, page.Data.Select(x => (string)x.logContent));
            Assert.Equal((4, 2), (page.TotalCount, page.TotalPages));
        }

        [Fact]
        public void FailingQueryLogsAnErrorAndReturnsNull()
        {
            var logger = new Logger(Db, "Demo", 30, 3, true, true, true, true);
            // The missing table makes the query fail. Query returns null and writes the failure as
            // one Error row.
            Assert.Null(logger.Query<dynamic>(Db, "[Demo.Missing]", new DynamicParameters(), 1, 10));
            Assert.Equal(1, Read<int>("SELECT COUNT(1) FROM [Demo.Error]"));
        }

        [Fact]
        public void DefaultLoggerStartsAgainOnItsOwnDatabase()
        {
            var cwd = Directory.GetCurrentDirectory();
            // The parameterless Logger keeps its database in a folder named "D:" relative to the
            // working directory, so the test creates that folder and switches to the temp folder.
            // The finally block restores the old directory.
            Directory.CreateDirectory(Path.Combine(_dir, "D:"));
            Directory.SetCurrentDirectory(_dir);
            try
            {
                // Constructed twice so the second start runs over an existing database.
                new Logger();
                var logger = new Logger();
                logger.Info("second start");
                Assert.NotNull(logger.InitPlcLog("dev1", new List<string> { "a" }));
                // A freshly initialised device reads back with exactly one entry flagged 1.
                Assert.Single(logger.GetLog("dev1"), x => x.flag == 1);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(_dir, "D:", "WCS.LogDB")))
            {
                // The default table prefix comes out as PRIRATIX.Modular.Log.Tests.
                Assert.Equal("second start", connection.ExecuteScalar<string>("SELECT logContent FROM [PRIRATIX.Modular.Log.Tests.Info]"));
            }
        }
    }
}
