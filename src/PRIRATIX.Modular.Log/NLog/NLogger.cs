/*
 * Writes structured log records at four levels through NLog, and can also set up a MongoDB
 * database with DEBUG, INFO, WARN and ERROR collections. The constructor resolves the loggers and
 * stores the connection, the retention days and the list of levels to expire. When asked, Init
 * then gives each listed level a time-to-live index and gives every collection a lookup index.
 * Each write method finds the calling frame from a skip count, fills in defaults for times and
 * logic number, and passes twelve or thirteen values to a template with named holes, in a fixed
 * order. The ILogger overloads at the end forward to the string-based writers, and any failure
 * inside a writer is caught and written to the error logger instead of reaching the caller.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PRIRATIX.Modular.Log
{
    public class NLogger : ILogger
    {
        /// <summary>
        /// All four loggers are fetched with the same name in the constructor, so the NLog level of
        /// each call is what tells the writes apart.
        /// </summary>
        NLog.Logger DebugLogger = null;
        NLog.Logger InfoLogger = null;
        NLog.Logger WarnLogger = null;
        NLog.Logger ErrorLogger = null;
        
        /// <summary>
        /// The constructor always overwrites these initial values, including with the empty-string
        /// defaults of its optional parameters.
        /// </summary>
        private readonly string CONN_STR = "mongodb://localhost:27017";
        private readonly string DB_NAME = "Logs";
        private readonly int DAYS = 7;
        /// <summary>
        /// Level names whose collections get a time-to-live index; entries must match "DEBUG",
        /// "INFO", "WARN" or "ERROR" exactly, case included.
        /// </summary>
        private readonly List<string> LEVELS = new List<string>();
        private readonly int SKIP = 1;

        /// <summary>
        /// delLevels must not be null, because it is split unconditionally. Init runs only when
        /// needInit is true, and it uses the fields set just above it.
        /// </summary>
        public NLogger(string loggerName, int delDays, string delLevels, bool needInit = false, string connStr = "", string dbName = "")
        {

            DebugLogger = LogManager.GetLogger(loggerName);
            InfoLogger = LogManager.GetLogger(loggerName);
            WarnLogger = LogManager.GetLogger(loggerName);
            ErrorLogger = LogManager.GetLogger(loggerName);

            CONN_STR = connStr;
            DB_NAME = dbName;
            DAYS = delDays;
            // Entries are split on commas with no trimming, so "DEBUG, INFO" yields "DEBUG" and "
            // INFO", and only DEBUG would then match a collection name.
            LEVELS = delLevels.Split(',').ToList();

            if (needInit)
            {
                Init();
            }
        }

        /// <summary>
        /// 初始化Mongo Logs库，包括创建集合、索引
        /// </summary>
        private void Init()
        {
            try
            {
                var client = new MongoClient(CONN_STR);
                var db = client.GetDatabase(DB_NAME);
                // Each level writes under its own collection name, so these four names and the
                // LEVELS entries must stay spelled the same.
                var colNames = new List<string> { "DEBUG", "INFO", "WARN", "ERROR" };

                foreach (var colName in colNames)
                {
                    var col = db.GetCollection<BsonDocument>(colName);
                    if (col == null)
                    {
                        db.CreateCollection(colName);
                    }

                    // Any existing index that has expireAfterSeconds causes UTC_TIME_IDX to be
                    // dropped first. MongoDB rejects recreating a same-named index with different
                    // options, so this lets a changed DAYS take effect and removes expiry from
                    // levels no longer listed.
                    var indexes = col.Indexes.List().ToList();
                    if (indexes.Any(x => x.Contains("expireAfterSeconds")))
                    {
                        col.Indexes.DropOne("UTC_TIME_IDX");
                    }

                    if (LEVELS.Contains(colName))
                    {
                        // With DAYS = 7, MongoDB removes a document once its UTC_TIME is more than
                        // 7 × 86400 = 604800 seconds old.
                        var timeKeys = Builders<BsonDocument>.IndexKeys.Ascending("UTC_TIME");
                        var timeOpts = new CreateIndexOptions()
                        {
                            ExpireAfter = TimeSpan.FromDays(DAYS),
                            Name = "UTC_TIME_IDX",
                        };

                        col.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(timeKeys, timeOpts));
                    }

                    // Creating an identical index again is accepted by MongoDB as a no-op, so
                    // running Init repeatedly keeps this step harmless.
                    var keys = Builders<BsonDocument>.IndexKeys.Ascending("LOCAL_TIME").Ascending("TITLE").Ascending("LOGIC_NO");
                    var opts = new CreateIndexOptions()
                    {
                        Name = "TIME_TITLE_LOGIC_IDX",
                    };

                    col.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(keys, opts));
                }
            }
            catch (Exception ex)
            {
                // Setup errors do not stop construction. They go through NLog to whatever targets
                // are configured for the error logger.
                ErrorLogger?.Error(ex.ToString());
            }
        }


        /// <summary>
        /// Writes a LogInfo at debug level. The LogInfo supplies its own frame skip count and
        /// formats its message, tags and data itself.
        /// </summary>
        public void Debug(LogInfo info)
        {
            try
            {
                // The skip count drops frames from the top of the stack, so with 1, frame 0 is the
                // method that called this writer. The true argument captures file and line
                // information.
                StackTrace trace = new StackTrace(info.SkipFrames, true);
                // If the skip count is past the bottom of the stack, this frame is null, and the
                // next line throws into the catch below.
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                // This returns 0 when no symbol file is available for the calling assembly.
                int lineNo = frame.GetFileLineNumber();

                // NLog fills the named holes from the arguments by position, not by name, so the
                // argument order must follow the order of the holes in the template.
                DebugLogger.Debug("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    info.LogicNo,
                    info.Title,
                    info.GetMessage(),
                    info.StartTime,
                    info.EndTime,
                    info.Timespan,
                    info.GetTags(),
                    info.GetDatas(),
                    info.Category,
                    info.User,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// String-based debug writer; every optional field may be omitted, and missing times and
        /// logic number are filled in before writing.
        /// </summary>
        public void Debug(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            try
            {
                StackTrace trace = new StackTrace(skip, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                // start and end each read the clock separately, so with both omitted, timespan is
                // only the tiny gap between the two reads. If start is 10:00:00 and end is omitted
                // at 10:00:05, timespan becomes 5 seconds.
                start = start ?? DateTime.Now;
                end = end ?? DateTime.Now;
                timespan = timespan ?? (end - start)?.TotalSeconds;

                // Without a logicNo, each call gets a fresh 32-hex-digit GUID, so records from
                // separate calls share no logic number. Tags are comma-joined and data is
                // serialized to JSON by the MongoDB.Bson extension.
                DebugLogger.Debug("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    logicNo ?? Guid.NewGuid().ToString("N"),
                    title,
                    message,
                    start,
                    end,
                    timespan,
                    tags == null ? null : string.Join(",", tags),
                    data == null ? null : data.ToJson(),
                    category,
                    user,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Same steps as the LogInfo debug writer, written at info level.
        /// </summary>
        public void Info(LogInfo info)
        {
            try
            {
                StackTrace trace = new StackTrace(info.SkipFrames, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                InfoLogger.Info("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    info.LogicNo,
                    info.Title,
                    info.GetMessage(),
                    info.StartTime,
                    info.EndTime,
                    info.Timespan,
                    info.GetTags(),
                    info.GetDatas(),
                    info.Category,
                    info.User,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Same defaults and argument order as the string debug writer, at info level.
        /// </summary>
        public void Info(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            try
            {
                StackTrace trace = new StackTrace(skip, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                start = start ?? DateTime.Now;
                end = end ?? DateTime.Now;
                timespan = timespan ?? (end - start)?.TotalSeconds;

                InfoLogger.Info("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    logicNo ?? Guid.NewGuid().ToString("N"),
                    title,
                    message,
                    start,
                    end,
                    timespan,
                    tags == null ? null : string.Join(",", tags),
                    data == null ? null : data.ToJson(),
                    category,
                    user,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Same steps as the LogInfo debug writer, written at warn level.
        /// </summary>
        public void Warn(LogInfo info)
        {
            try
            {
                StackTrace trace = new StackTrace(info.SkipFrames, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                WarnLogger.Warn("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    info.LogicNo,
                    info.Title,
                    info.GetMessage(),
                    info.StartTime,
                    info.EndTime,
                    info.Timespan,
                    info.GetTags(),
                    info.GetDatas(),
                    info.Category,
                    info.User,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Same defaults and argument order as the string debug writer, at warn level.
        /// </summary>
        public void Warn(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            try
            {
                StackTrace trace = new StackTrace(skip, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                start = start ?? DateTime.Now;
                end = end ?? DateTime.Now;
                timespan = timespan ?? (end - start)?.TotalSeconds;

                WarnLogger.Warn("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    logicNo ?? Guid.NewGuid().ToString("N"),
                    title,
                    message,
                    start,
                    end,
                    timespan,
                    tags == null ? null : string.Join(",", tags),
                    data == null ? null : data.ToJson(),
                    category,
                    user,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Same steps as the LogInfo debug writer at error level. A failure here is reported to
        /// this same logger from the catch.
        /// </summary>
        public void Error(LogInfo info)
        {
            try
            {
                StackTrace trace = new StackTrace(info.SkipFrames, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                ErrorLogger.Error("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    info.LogicNo,
                    info.Title,
                    info.GetMessage(),
                    info.StartTime,
                    info.EndTime,
                    info.Timespan,
                    info.GetTags(),
                    info.GetDatas(),
                    info.Category,
                    info.User,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex)
            {
                ErrorLogger?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// ex comes second in the parameter list, so positional callers must pass it, even as null,
        /// before title and logicNo.
        /// </summary>
        public void Error(string message, Exception ex = null, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            try
            {
                StackTrace trace = new StackTrace(skip, true);
                StackFrame frame = trace.GetFrame(0);
                var method = frame.GetMethod();
                string callSite = method.DeclaringType.FullName + "." + method.Name;
                int lineNo = frame.GetFileLineNumber();

                start = start ?? DateTime.Now;
                end = end ?? DateTime.Now;
                timespan = timespan ?? (end - start)?.TotalSeconds;

                // This template adds an EXCEPTION hole after MESSAGE. ex fills it as an ordinary
                // template value, rendered with the other fields rather than passed as NLog's
                // exception argument.
                ErrorLogger.Error("\r\n[LOGIC_NO]{LOGIC_NO}\r\n[TITLE]{TITLE}\r\n[MESSAGE]{MESSAGE}\r\n[EXCEPTION]{EXCEPTION}\r\n[START]{START}\r\n[END]{END}\r\n[TIMESPAN]{TIMESPAN}\r\n[TAGS]{TAGS}\r\n[DATA]{DATA}\r\n[CATEGORY]{CATEGORY}\r\n[USER]{USER}\r\n[CALL_SITE]{CALL_SITE}\r\n[LINE_NO]{LINE_NO}\r\n",
                    logicNo ?? Guid.NewGuid().ToString("N"),
                    title,
                    message,
                    ex,
                    start,
                    end,
                    timespan,
                    tags == null ? null : string.Join(",", tags),
                    data == null ? null : data.ToJson(),
                    category,
                    user,

                    callSite,
                    lineNo
                );
            }
            catch (Exception ex1)
            {
                ErrorLogger?.Error(ex1.ToString());
            }
        }

        #region ILogger

        #region DEBUG

        /// <summary>
        /// logLevel is ignored here and in the overloads below; the level comes from which method
        /// is called. Because skip keeps its default of 1, the recorded call site is this method
        /// rather than its caller.
        /// </summary>
        public void Debug(int logLevel, string logContent)
        {
            this.Debug(logContent);
        }

        /// <summary>
        /// The integer logic number is converted to text, so it replaces the generated GUID.
        /// </summary>
        public void Debug(string logicTitle, int logicNo, string logContent)
        {
            this.Debug(logContent, logicTitle, logicNo.ToString());
        }

        public void Debug(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            this.Debug(logContent, logicTitle, logicNo.ToString());
        }

        /// <summary>
        /// The three nulls fill category, user and tags by position. logData goes into the data
        /// dictionary under the key "data" and is serialized as {"data": ...}.
        /// </summary>
        public void Debug(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            this.Debug(logContent, logicTitle, logicNo.ToString(), null, null, null, new Dictionary<string, object>() {
               { "data",logData}
           });
        }

        #endregion DEBUG

        #region INFO

        public void Info(int logLevel, string logContent)
        {
            this.Info(logContent);
        }

        public void Info(string logicTitle, int logicNo, string logContent)
        {
            this.Info(logContent, logicTitle, logicNo.ToString());
        }

        public void Info(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            this.Info(logContent, logicTitle, logicNo.ToString());
        }

        public void Info(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            this.Info(logContent, logicTitle, logicNo.ToString(), null, null, null, new Dictionary<string, object>() {
               { "data",logData}
           });
        }

        #endregion

        #region Warn

        public void Warn(int logLevel, string logContent)
        {
            this.Warn(logContent);
        }

        public void Warn(string logicTitle, int logicNo, string logContent)
        {
            this.Warn(logContent, logicTitle, logicNo.ToString());
        }

        public void Warn(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            this.Warn(logContent, logicTitle, logicNo.ToString());
        }

        public void Warn(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            this.Warn(logContent, logicTitle, logicNo.ToString(), null, null, null, new Dictionary<string, object>() {
               { "data",logData}
           });
        }

        #endregion

        #region Error

        /// <summary>
        /// Forwards only the message, so the record gets a fresh GUID and no title.
        /// </summary>
        public void Error(int logLevel, string logContent)
        {
            this.Error(logContent);
        }

        /// <summary>
        /// The null fills the exception position, so logicTitle lands in title.
        /// </summary>
        public void Error(string logicTitle, int logicNo, string logContent)
        {
            this.Error(logContent, null, logicTitle, logicNo.ToString());
        }

        public void Error(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            this.Error(logContent, null, logicTitle, logicNo.ToString());
        }

        public void Error(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            // The extra null before logicTitle keeps the positions aligned with the exception
            // parameter. After logicNo, the three nulls fill category, user and tags.
            this.Error(logContent, null, logicTitle, logicNo.ToString(), null, null, null, new Dictionary<string, object>() {
               { "data",logData}
           });
        }

        #endregion

        #endregion
    }
}
