/*
 * Tests NLogger by sending its events to an in-memory NLog target whose layout prints the logger
 * name, the level and each event property separated by "|". The tests check the property values
 * for each call form. They also send the same ILogger calls to both NLogger and the SQLite Logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace PRIRATIX.Modular.Log.Tests
{
    public class NLoggerTests
    {
        /// <summary>
        /// Empty properties still leave their "|" separators, so field positions stay fixed.
        /// </summary>
        private readonly MemoryTarget _memory = new MemoryTarget
        {
            Layout = "${logger}|${level}|${event-properties:LOGIC_NO}|${event-properties:TITLE}|${event-properties:MESSAGE}|${event-properties:TAGS}|${event-properties:DATA}|${event-properties:CATEGORY}|${event-properties:USER}|${event-properties:EXCEPTION}|${event-properties:CALL_SITE}"
        };

        /// <summary>
        /// Replaces the global NLog configuration for each test instance so that only this target
        /// receives events, at every level.
        /// </summary>
        public NLoggerTests()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(_memory);
            NLog.LogManager.Configuration = config;
        }

        [Fact]
        public void EachCallWritesOneEventWithItsProperties()
        {
            var logger = new NLogger("wcs", 7, "DEBUG");
            // The named arguments fill, in order, MESSAGE, TITLE, LOGIC_NO, CATEGORY, USER, TAGS
            // and DATA.
            logger.Info("stored", "Store", "L1", "Order", "op1", new List<string> { "a", "b" }, new Dictionary<string, object> { { "bin", "A1" } }, timespan: 1.5);
            logger.Error("failed", new InvalidOperationException("jam"), "Store", "L2");
            // The integer logic number 5 becomes LOGIC_NO, and the plain string data is wrapped as
            // a JSON object under "data".
            logger.Warn(3, "Pick", 5, "short", "d");
            var info = new LogInfo("picking", "Pick", logicNo: "L3");
            info.AddTag("t");
            logger.Debug(info);

            string site = "|" + GetType().FullName + "." + nameof(EachCallWritesOneEventWithItsProperties);
            Assert.Equal(4, _memory.Logs.Count);
            Assert.Equal("wcs|Info|L1|Store|stored|a,b|{ \"bin\" : \"A1\" }|Order|op1|" + site, _memory.Logs[0]);
            // The exception renders as its type name and message.
            Assert.Equal("wcs|Error|L2|Store|failed|||||System.InvalidOperationException: jam" + site, _memory.Logs[1]);
            Assert.StartsWith("wcs|Warn|5|Pick|short||{ \"data\" : \"d\" }||||", _memory.Logs[2]);
            Assert.Equal("wcs|Debug|L3|Pick|picking|t||||" + site, _memory.Logs[3]);
        }

        [Fact]
        public void LoggerAndNLoggerServeTheSameInterfaceCalls()
        {
            var db = Path.Combine(Directory.CreateTempSubdirectory("log").FullName, "app.db");
            var logger = new Logger(db, "Demo", 30, 3, true, true, true, true);
            // Both loggers get identical calls: NLogger produces the memory events and Logger
            // produces the Demo table rows.
            foreach (ILogger log in new ILogger[] { logger, new NLogger("wcs", 7, "INFO") })
            {
                log.Info(2, "Pick", 1, "one");
                log.Error(new LogInfo("two", "Pick", logicNo: "2"));
            }

            // Only the first five fields are compared, leaving out the later properties.
            Assert.Equal(new[] { "wcs|Info|1|Pick|one", "wcs|Error|2|Pick|two" }, _memory.Logs.Select(x => string.Join("|", x.Split('|').Take(5))));
            Assert.Equal("one", logger.Query<dynamic>(db, "[Demo.Info]", new Dapper.DynamicParameters(), 1, 10).Data.Single().logContent);
            Assert.Equal("two", logger.Query<dynamic>(db, "[Demo.Error]", new Dapper.DynamicParameters(), 1, 10).Data.Single().logContent);
        }
    }
}
