/*
 * Tests the per-device PLC change log, once through PlcLogHelper and once through Logger, using
 * one shared assertion routine. Each device has its own SQLite file, and every tag has ten slots
 * that act as a ring. The newest change is marked with flag 1.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using Xunit;

namespace PRIRATIX.Modular.Log.Tests
{
    public class PlcLogTests
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("plc").FullName;

        private static void AssertRingOfTenChangesPerTag(string plcDir, Func<string, List<string>, string> init, Action<string, string, string, string> add, Func<string, List<PlcLog>> get)
        {
            // Pre-creates a device file with a plc_logs table of a different shape, for which init
            // returns null.
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(plcDir, "other.db")))
            {
                connection.Execute("CREATE TABLE plc_logs (tag_id TEXT)");
            }
            Assert.Null(init("other", new List<string> { "a" }));

            init("dev1", new List<string> { "a", "b" });
            // Two tags with ten slots each give 20 entries.
            Assert.Equal(20, get("dev1").Count);

            // Eleven changes to tag "a". The eleventh wraps round and overwrites slot 1.
            for (int i = 1; i <= 11; i++)
            {
                add("dev1", "a", (i - 1).ToString(), i.ToString());
            }
            var ring = get("dev1").Where(x => x.tag_id == "a").ToList();
            // Slot 1 now holds 10 → 11 with flag 1. Slot 10 holds 9 → 10 and is no longer flagged.
            Assert.Equal(("10", "11", 1), (ring[0].old_value, ring[0].new_value, ring[0].flag));
            Assert.Equal(("9", "10", 0), (ring[9].old_value, ring[9].new_value, ring[9].flag));
            Assert.Equal(new[] { "11", "2", "3", "4", "5", "6", "7", "8", "9", "10" }, ring.Select(x => x.new_value));
            Assert.InRange(ring[0].timespan, 0, 5);

            // Initialising again with only "a" removes the entries for "b".
            init("dev1", new List<string> { "a" });
            Assert.Equal(new[] { "a" }, get("dev1").Select(x => x.tag_id).Distinct());
        }

        [Fact]
        public void PlcLogHelperKeepsARingOfTenChangesPerTag()
        {
            var helper = new PlcLogHelper(Path.Combine(_dir, "plc"));
            AssertRingOfTenChangesPerTag(helper._plcDir, helper.InitPlcLog, helper.AddLog, helper.GetLog);
            // AddLog for a device that was never initialised throws a SQLiteException.
            Assert.ThrowsAny<SQLiteException>(() => helper.AddLog("new", "a", "0", "1"));
            Assert.True(File.Exists(Path.Combine(_dir, "plc", "dev1.db")));
        }

        [Fact]
        public void LoggerKeepsARingOfTenChangesPerTagBesideItsDatabase()
        {
            // Logger keeps its PLC device files in a "Demo_PLC" folder beside its database.
            var logger = new Logger(Path.Combine(_dir, "app.db"), "Demo", 30, 3, true, true, true, true);
            AssertRingOfTenChangesPerTag(logger._plcDir, logger.InitPlcLog, logger.AddLog, logger.GetLog);
            Assert.True(File.Exists(Path.Combine(_dir, "Demo_PLC", "dev1.db")));
        }
    }
}
