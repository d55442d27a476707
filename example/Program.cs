/*
 * Shows the logging library in use. It sets up log4net and an NLog console target, and writes
 * entries at several levels through a Logger bound to a database path. It also records and prints
 * a PLC tag change, reads back a page of Info rows, and ends by logging through an NLogger. The
 * first argument overrides the default example.db path, and a second argument picks the longer
 * NLogger constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dapper;
using NLog.Config;
using NLog.Targets;
using PRIRATIX.Modular.Log;

namespace PRIRATIX.Modular.Log.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Logger).Assembly));
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new ConsoleTarget { Layout = "NLog ${level} ${event-properties:TITLE} ${event-properties:MESSAGE:whenEmpty=${message}}" });
            NLog.LogManager.Configuration = config;

            // The path is made absolute because Path.GetDirectoryName of a bare "example.db"
            // returns an empty string, which Directory.CreateDirectory rejects with an exception.
            var dbPath = Path.GetFullPath(args.Length > 0 ? args[0] : "example.db");
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            var logger = new Logger(dbPath, "Demo", 30, 3, true, true, true, true);
            logger.Info("Inbound", 1, "pallet received");
            logger.Debug(1, "scanner ready");
            logger.Warn("Store", 2, "bin A1 nearly full");
            logger.Error(4, "Pick", 3, "order short", "{\"sku\":\"S1\"}");

            var plc = new PlcLogHelper(Path.Combine(Path.GetDirectoryName(dbPath), "plc"));
            plc.InitPlcLog("conveyor", new List<string> { "speed" });
            plc.AddLog("conveyor", "speed", "0", "120");
            foreach (var log in plc.GetLog("conveyor"))
            {
                // Only rows whose flag is 1 are printed.
                if (log.flag == 1)
                {
                    Console.WriteLine($"PLC {log.tag_id}: {log.old_value} -> {log.new_value} at {log.timestamp:HH:mm:ss.fff}");
                }
            }

            var page = logger.Query<dynamic>(dbPath, "[Demo.Info]", new DynamicParameters(), 1, 5, "", "logTime DESC");
            Console.WriteLine($"Info rows: {page.TotalCount}, pages: {page.TotalPages}");
            foreach (var row in page.Data)
            {
                Console.WriteLine($"  {row.logTime} {row.logicTitle} {row.logContent}");
            }

            ILogger nlogger = args.Length > 1 ? new NLogger("example", 7, "DEBUG,INFO", true, args[1], "Logs") : new NLogger("example", 7, "DEBUG,INFO");
            nlogger.Info("dispatched", "Outbound");
        }
    }
}
