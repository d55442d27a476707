/*
 * Writes application log entries both to log4net and to a SQLite database that holds one table per
 * enabled level (Info, Debug, Warning, Error), and keeps a per-device, per-tag ring of recent PLC
 * value changes in separate SQLite files. Init stores the settings, opens one shared connection,
 * creates the missing level tables, starts a background thread that purges old rows every ten
 * minutes, and prepares the PLC folder. The level methods all end in Log, which does the insert.
 * The PLC methods open their own connection per call: InitPlcLog lays out the ring slots, AddLog
 * advances the ring, and GetLog reads it back. The same index order (0 Info, 1 Debug, 2 Warning, 3
 * Error) is used by _enableFlg, _tableName and the cleanup level list.
 */
using Dapper;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PRIRATIX.Modular.Log
{
    /// <summary>
    /// Every level method reads _enableFlg and _tableName, which only Init fills, so a Logger is
    /// usable only after one of the constructors has run Init.
    /// </summary>
    public class Logger:ILogger
    {
        /// <summary>
        /// Path of the SQLite log file. Its parent folder also decides where the PLC folder goes.
        /// </summary>
        public string _dbDir { get; set; }
        public string _appName { get; set; }
        public bool _infoEnable { get; set; }
        public bool _debugEnable { get; set; }
        public bool _warningEnable { get; set; }
        public bool _errorEnable { get; set; }
        /// <summary>
        /// Age in days that a row must reach before the cleanup thread deletes it.
        /// </summary>
        public int _regularDelTime { get; set; }
        /// <summary>
        /// Rows whose logLevel is strictly below this value are purged when no explicit level list
        /// is given. For example, with 3, rows of level 1 and 2 are deleted and rows of level 3 and
        /// 4 are kept.
        /// </summary>
        public int _regularDelLevel { get; set; }

        /// <summary>
        /// Folder of the per-device PLC databases, derived in Init as the log file's folder plus
        /// the application name plus "_PLC".
        /// </summary>
        public string _plcDir { get; set; }

        /// <summary>
        /// Number of stack frames skipped to find the caller recorded with each entry. At 1 only
        /// the level method's own frame is skipped, so frame 0 is whoever called Info, Debug, Warn
        /// or Error.
        /// </summary>
        public int _layer = 1;
        /// <summary>
        /// Static log4net logger shared by all instances. Each level method also writes here, and
        /// it is the only sink for failures inside Init, Log and Regular, so those failures never
        /// re-enter Log.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Parameterless setup: takes the application name from the assembly of the code that
        /// called the constructor, turns all four levels on, keeps 100 days and purges levels below
        /// 3.
        /// </summary>
        public Logger()
        {
            _dbDir = "D://WCS.LogDB";
            // Skipping _layer (1) frames drops the constructor itself, so frame 0 is the method
            // that executed new Logger().
            StackTrace stackTrace = new StackTrace(_layer, true);
            MethodBase method = stackTrace.GetFrame(0).GetMethod();
            string name = method.DeclaringType.Assembly.GetName().Name;
            _appName = name;
            _infoEnable = true;
            _debugEnable = true;
            _warningEnable = true;
            _errorEnable = true;
            _regularDelTime = 100;
            _regularDelLevel = 3;
            // The fields set just above are passed straight back into Init, which assigns them
            // again and also builds the arrays, the connection and the cleanup thread.
            Init(_dbDir, name, _regularDelTime, _regularDelLevel, _infoEnable, _debugEnable, _warningEnable, _errorEnable);
        }

        /// <summary>
        /// Leaves _layer at its field default of 1 and passes no level list, so the cleanup thread
        /// uses the logLevel threshold rule.
        /// </summary>
        public Logger(string dbDir, string appName, int regularDelTime, int regularDelLevel,
            bool infoEnable, bool debugEnable, bool warningEnable, bool errorEnable)
        {
            Init(dbDir, appName, regularDelTime, regularDelLevel, infoEnable, debugEnable, warningEnable, errorEnable);
        }

        /// <summary>
        /// Sets _layer before Init so callers that wrap this logger in their own helper can skip
        /// extra frames. A call with exactly nine arguments binds here rather than to the next
        /// constructor, because C# prefers the overload that needs no default argument.
        /// </summary>
        public Logger(string dbDir, string appName, int regularDelTime, int regularDelLevel,
            bool infoEnable, bool debugEnable, bool warningEnable, bool errorEnable, int layer)
        {
            _layer = layer;
            Init(dbDir, appName, regularDelTime, regularDelLevel, infoEnable, debugEnable, warningEnable, errorEnable);
        }

        /// <summary>
        /// Same as the previous constructor, plus a text list of levels whose tables are purged by
        /// age alone, regardless of logLevel.
        /// </summary>
        public Logger(string dbDir, string appName, int regularDelTime, int regularDelLevel,
            bool infoEnable, bool debugEnable, bool warningEnable, bool errorEnable, int layer,string delLevels=null)
        {
            _layer = layer;
            Init(dbDir, appName, regularDelTime, regularDelLevel, infoEnable, debugEnable, warningEnable, errorEnable, delLevels);
        }


        /// <summary>
        /// Fills the configuration, then creates the database file, opens the shared connection and
        /// creates the level tables, in that order, because each step needs the one before it. Any
        /// exception is only written to log4net, and every step after the failing one, including
        /// the cleanup thread and the PLC folder, is skipped.
        /// </summary>
        public void Init(string dbDir, string appName, int regularDelTime, int regularDelLevel,
            bool infoEnable, bool debugEnable, bool warningEnable, bool errorEnable, string delLevels = null)
        {
            try
            {
                _dbDir = dbDir;
                _appName = appName;
                // Table names are wrapped in brackets so that the dot and any spaces in the
                // application name are valid in SQL. For example, app "Line1" gives "[Line1.Info]"
                // at index 0 and "[Line1.Error]" at index 3.
                _tableName = new string[] { "[" + appName + ".Info]", "[" + appName + ".Debug]", "[" + appName + ".Warning]", "[" + appName + ".Error]" };
                _infoEnable = infoEnable;
                _debugEnable = debugEnable;
                _warningEnable = warningEnable;
                _errorEnable = errorEnable;
                // The flags are copied into an array in the same order as _tableName so that the
                // level methods and the cleanup loops can use one index for both.
                _enableFlg = new bool[] { _infoEnable, _debugEnable, _warningEnable, _errorEnable };
                _regularDelTime = regularDelTime;
                _regularDelLevel = regularDelLevel;
                // CreateDatabase must run before Connect, and Connect before CreateTables, since
                // CreateTables queries through _sql.
                CreateDatabase();
                Connect();
                CreateTables();

                // dels stays null when no level text is given, which selects the threshold branch
                // in Regular. A non-null but empty text yields an empty list, which selects the
                // level-list branch, and that branch then deletes nothing.
                List<int> dels = null;
                if (delLevels != null)
                {
                    dels=new List<int>();
                    // Matching is by substring, so "WARN" also matches "WARNING". For example,
                    // "INFO,ERROR" gives the list [0, 3].
                    if (delLevels.Contains("INFO")) dels.Add(0);
                    if (delLevels.Contains("DEBUG")) dels.Add(1);
                    if (delLevels.Contains("WARN")) dels.Add(2);
                    if (delLevels.Contains("ERROR")) dels.Add(3);
                }

                // The cleanup runs on its own thread because Regular never returns. As a
                // background thread it does not keep the process alive once the foreground threads
                // end.
                var tRegular = new Thread(() => Regular(dels));
                tRegular.IsBackground = true;
                tRegular.Start();

                // For example, a database at C:\logs\app.db with app name "Line1" puts PLC files
                // under C:\logs\Line1_PLC.
                _plcDir = Path.Combine(Path.GetDirectoryName(_dbDir), _appName + "_PLC");
                if (!Directory.Exists(_plcDir)) Directory.CreateDirectory(_plcDir);
            }
            catch (Exception ex)
            {
                // Init itself never throws, so a failed setup shows up only in the log4net output.
                _log.Error("LogDB Init Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Creates an empty SQLite file only when none exists, so existing log history is kept
        /// across restarts.
        /// </summary>
        public void CreateDatabase()
        {
            if (!File.Exists(_dbDir))
            {
                System.Data.SQLite.SQLiteConnection.CreateFile(_dbDir);
            }
        }

        /// <summary>
        /// Opens the single connection that every Log call and the cleanup thread share for the
        /// life of the object.
        /// </summary>
        public void Connect()
        {
            _sql = new System.Data.SQLite.SQLiteConnection("Data Source=" + _dbDir + ";Version=3;");
            _sql.Open();
        }


        /// <summary>
        /// Shared connection set by Connect. It stays open and is used from both the caller threads
        /// and the cleanup thread.
        /// </summary>
        public System.Data.SQLite.SQLiteConnection _sql;
        public bool[] _enableFlg;
        public string[] _tableName;

        /// <summary>
        /// For each enabled level, checks sqlite_master for the table and creates it only when it
        /// is missing. Disabled levels get no table, and their level methods return before touching
        /// it.
        /// </summary>
        public void CreateTables()
        {
            for (int i = 0; i < 4; i++)
            {
                if (_enableFlg[i])
                {
                    System.Data.SQLite.SQLiteCommand command1 = _sql.CreateCommand();
                    // sqlite_master stores the name without brackets, so the brackets are swapped
                    // for spaces and then trimmed off the ends.
                    command1.CommandText = "select * from sqlite_master where[type] = 'table' and [name] = '" + _tableName[i].Replace('[', ' ').Replace(']', ' ').Trim() + "'";
                    System.Data.DataSet set = new System.Data.DataSet();
                    System.Data.SQLite.SQLiteDataAdapter adapter = new System.Data.SQLite.SQLiteDataAdapter(command1);
                    adapter.Fill(set);
                    if (set.Tables[0].Rows.Count > 0)
                    {
                    }
                    else
                    {
                        // logTime is text in the form "yyyy-MM-dd HH:mm:ss.fff", so comparing it
                        // as a string orders it by time, which the cleanup delete relies on.
                        string sql = "create table " + _tableName[i] + " (logTime varchar(50), logApp varchar(50), logRow int, logLevel int, logicTitle varchar(255), logicNo int, logContent text, logData text)";
                        System.Data.SQLite.SQLiteCommand command2 = new System.Data.SQLite.SQLiteCommand(sql, _sql);
                        command2.ExecuteNonQuery();
                    }
                }
            }
        }




        /// <summary>
        /// Shared pattern for every level method: return at once if the level is disabled,
        /// otherwise find the calling method and its source line from the stack, send the text to
        /// log4net, then insert a row via Log. Overloads without logLevel store level 2, and those
        /// without a title store an empty title and number 0.
        /// </summary>
        public void Info(string logContent)
        {
            if (_enableFlg[0])
            {
                // The trace is built inside this method, so skipping _layer frames (1 by default)
                // lands on the direct caller. Passing true asks for file information, which
                // supplies the line number.
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                // The line number is 0 when no debug symbols are available for the calling code.
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Info(logContent);
                // The recorded location has the form "Namespace.Type.Method", made from the
                // declaring type's full name plus the method name.
                Log(_tableName[0], name + "." + method.Name, row, 2, "", 0, logContent, "");
            }
        }
        /// <summary>
        /// Same as the single-argument form, but the caller chooses the stored logLevel, which
        /// decides whether the default cleanup purges the row.
        /// </summary>
        public void Info(int logLevel, string logContent)
        {
            if (_enableFlg[0])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Info(logContent);
                Log(_tableName[0], name + "." + method.Name, row, logLevel, "", 0, logContent, "");
            }
        }
        /// <summary>
        /// Stores a title and number with the entry. log4net receives them joined with dashes, for
        /// example "Start-5-done", while the database keeps them in separate columns.
        /// </summary>
        public void Info(string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[0])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Info(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[0], name + "." + method.Name, row, 2, logicTitle, logicNo, logContent, "");
            }
        }
        /// <summary>
        /// Combines an explicit logLevel with the title and number, and leaves logData empty.
        /// </summary>
        public void Info(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[0])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Info(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[0], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, "");
            }
        }
        /// <summary>
        /// The only Info form besides the layer variant that fills the logData column.
        /// </summary>
        public void Info(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            if (_enableFlg[0])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Info(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[0], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Uses the layer argument instead of _layer, so a wrapper can add its own frames. The
        /// LogInfo and message-style overloads further down call this form with their skip count
        /// plus one.
        /// </summary>
        public void Info(int logLevel, string logicTitle, int logicNo, string logContent, string logData,int layer)
        {
            if (_enableFlg[0])
            {
                // For example, with layer 2 the frames for this method and one wrapper are
                // skipped, so the wrapper's caller is recorded.
                StackTrace stackTrace = new StackTrace(layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Info(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[0], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Debug overloads mirror the Info ones, but check flag index 1, write to the Debug table
        /// and call log4net's Debug.
        /// </summary>
        public void Debug(string logContent)
        {
            if (_enableFlg[1])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Debug(logContent);
                // Without an explicit level, Debug entries are stored at level 2, the same as
                // Info, so the default cleanup with threshold 3 removes them once they are old
                // enough.
                Log(_tableName[1], name + "." + method.Name, row, 2, "", 0, logContent, "");
            }
        }
        public void Debug(int logLevel, string logContent)
        {
            if (_enableFlg[1])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Debug(logContent);
                Log(_tableName[1], name + "." + method.Name, row, logLevel, "", 0, logContent, "");
            }
        }
        public void Debug(string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[1])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Debug(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[1], name + "." + method.Name, row, 2, logicTitle, logicNo, logContent, "");
            }
        }
        public void Debug(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[1])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Debug(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[1], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, "");
            }
        }
        public void Debug(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            if (_enableFlg[1])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Debug(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[1], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Layer-taking Debug form, targeted by the Debug(LogInfo) and message-style Debug
        /// wrappers.
        /// </summary>
        public void Debug(int logLevel, string logicTitle, int logicNo, string logContent, string logData,int layer)
        {
            if (_enableFlg[1])
            {
                StackTrace stackTrace = new StackTrace(layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Debug(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[1], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Warn overloads use flag index 2 and the Warning table, and otherwise follow the same
        /// steps as Info.
        /// </summary>
        public void Warn(string logContent)
        {
            if (_enableFlg[2])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Warn(logContent);
                Log(_tableName[2], name + "." + method.Name, row, 2, "", 0, logContent, "");
            }
        }
        public void Warn(int logLevel, string logContent)
        {
            if (_enableFlg[2])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Warn(logContent);
                Log(_tableName[2], name + "." + method.Name, row, logLevel, "", 0, logContent, "");
            }
        }
        public void Warn(string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[2])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Warn(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[2], name + "." + method.Name, row, 2, logicTitle, logicNo, logContent, "");
            }
        }
        public void Warn(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[2])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Warn(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[2], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, "");
            }
        }
        public void Warn(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            if (_enableFlg[2])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Warn(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[2], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Layer-taking Warn form, used by the Warn wrappers with level 3, which the default
        /// threshold of 3 keeps.
        /// </summary>
        public void Warn(int logLevel, string logicTitle, int logicNo, string logContent, string logData, int layer)
        {
            if (_enableFlg[2])
            {
                StackTrace stackTrace = new StackTrace(layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Warn(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[2], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Error overloads use flag index 3 and the Error table. The PLC and Query methods report
        /// their own failures through this one-argument form, so those reports are stored at level
        /// 2.
        /// </summary>
        public void Error(string logContent)
        {
            if (_enableFlg[3])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Error(logContent);
                Log(_tableName[3], name + "." + method.Name, row, 2, "", 0, logContent, "");
            }
        }
        public void Error(int logLevel, string logContent)
        {
            if (_enableFlg[3])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Error(logContent);
                Log(_tableName[3], name + "." + method.Name, row, logLevel, "", 0, logContent, "");
            }
        }
        public void Error(string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[3])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Error(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[3], name + "." + method.Name, row, 2, logicTitle, logicNo, logContent, "");
            }
        }
        public void Error(int logLevel, string logicTitle, int logicNo, string logContent)
        {
            if (_enableFlg[3])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Error(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[3], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, "");
            }
        }
        public void Error(int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            if (_enableFlg[3])
            {
                StackTrace stackTrace = new StackTrace(_layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Error(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[3], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }
        /// <summary>
        /// Layer-taking Error form, used by the Error wrappers with level 4.
        /// </summary>
        public void Error(int logLevel, string logicTitle, int logicNo, string logContent, string logData,int layer)
        {
            if (_enableFlg[3])
            {
                StackTrace stackTrace = new StackTrace(layer, true);
                MethodBase method = stackTrace.GetFrame(0).GetMethod();
                string name = method.DeclaringType.FullName;
                int row = stackTrace.GetFrame(0).GetFileLineNumber();
                _log.Error(logicTitle + "-" + logicNo + "-" + logContent);
                Log(_tableName[3], name + "." + method.Name, row, logLevel, logicTitle, logicNo, logContent, logData);
            }
        }

        /// <summary>
        /// Inserts one row into the given table on the shared connection. Failures go only to
        /// log4net, so a logging error never reaches the caller and never loops back into Log.
        /// </summary>
        public void Log(string tableName, string logApp,int logRow, int logLevel, string logicTitle, int logicNo, string logContent, string logData)
        {
            try
            {
                // The table name cannot be an SQL parameter, so it is formatted into the text,
                // while every value is bound as a parameter.
                string sql = string.Format(
            @"insert into {0} (logTime, logApp, logRow, logLevel, logicTitle, logicNo, logContent, logData) 
values (@logTime,@logApp,@logRow,@logLevel,@logicTitle,@logicNo,@logContent,@logData)"
            , tableName);
                System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, _sql);
                // The timestamp is taken here at insert time, with milliseconds, in the sortable
                // form that CreateTables and Regular both expect.
                command.Parameters.AddWithValue("@logTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // Null strings are stored as empty text, so the text columns never hold NULL from
                // this path.
                command.Parameters.AddWithValue("@logApp", logApp ?? "");
                command.Parameters.AddWithValue("@logRow", logRow);
                command.Parameters.AddWithValue("@logLevel", logLevel);
                command.Parameters.AddWithValue("@logicTitle", logicTitle ?? "");
                command.Parameters.AddWithValue("@logicNo", logicNo);
                command.Parameters.AddWithValue("@logContent", logContent ?? "");
                command.Parameters.AddWithValue("@logData", logData ?? "");
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The message goes to log4net, which is also the only record of an entry that
                // could not be stored.
                _log.Error("LogDB Command Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Endless purge loop run on the background thread from Init. A null list selects the
        /// threshold rule, and a non-null list selects purge-by-age for the listed level indexes
        /// only. The cutoff is recomputed on each pass, and every pass waits ten minutes.
        /// </summary>
        public void Regular(List<int> delLevels = null)
        {
            // The branch is chosen once, so changing the level list later requires a new thread.
            if (delLevels == null)
            {
                while (true)
                {
                    try
                    {
                        // For example, with 100 days, any row whose logTime text sorts at or
                        // before the moment 100 days ago is a candidate.
                        DateTime time = DateTime.Now.AddDays(-_regularDelTime);
                        for (int i = 0; i < 4; i++)
                        {
                            if (_enableFlg[i])
                            {
                                // The cutoff has no milliseconds, so a stored time in the same
                                // second as the cutoff but with milliseconds sorts after it and is
                                // kept until the next pass. Only rows with logLevel below
                                // _regularDelLevel are removed.
                                string sql = string.Format(@"delete from {0} where logTime <= '{1:yyyy-MM-dd HH:mm:ss}' and logLevel < {2}", _tableName[i], time, _regularDelLevel);
                                System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, _sql);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("LogDB delete Error:" + ex.Message);
                    }
                    // 600000 ms is ten minutes. The sleep is outside the try block, so a failed
                    // pass still waits before retrying.
                    Thread.Sleep(600000);
                }
            }
            else
            {
                // Level-list mode: a table is purged only if its level is both enabled and listed,
                // and then every old row is removed whatever its logLevel.
                while (true)
                {
                    try
                    {
                        DateTime time = DateTime.Now.AddDays(-_regularDelTime);
                        for (int i = 0; i < 4; i++)
                        {
                            if (_enableFlg[i] && delLevels.Contains(i))
                            {
                                // Same age test as the threshold branch, without the logLevel
                                // condition.
                                string sql = string.Format(@"delete from {0} where logTime <= '{1:yyyy-MM-dd HH:mm:ss}'", _tableName[i], time);
                                System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, _sql);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("LogDB delete Error:" + ex.Message);
                    }
                    Thread.Sleep(600000);
                }
            }
        }


        #region PLC日志
        /// <summary>
        /// 初始化PLC变更
        /// </summary>
        public string InitPlcLog(string device, List<string> plist)
        {
            try
            {
                // Ring size per tag. AddLog uses the same value, and both must agree for the next
                // pointers to wrap correctly.
                int max = 10;
                var path = Path.Combine(_plcDir, device);
                // Each device has its own file, named after the device with ".db" added. Shared
                // cache lets connections in the same process share one cache.
                string connectionString = "Data Source=" + path + ".db;Version=3;Cache=Shared";
                using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    connection.Open();
                    // All schema changes and inserts below run in one serializable transaction, so
                    // a failure leaves the file as it was before the call.
                    var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
                    try
                    {
                        // 创建表（如果不存在）
                        connection.Execute(@"CREATE TABLE IF NOT EXISTS plc_logs (tag_id TEXT NOT NULL,position INTEGER NOT NULL,old_value TEXT,new_value TEXT,timestamp DATETIME NOT NULL,timespan REAL NOT NULL,next INTEGER NOT NULL,flag INTEGER NOT NULL,PRIMARY KEY (tag_id, position));");
                        // An empty tag list only ensures the table exists. No rows are removed or
                        // added.
                        if (plist.Any())
                        {
                            // Dapper expands the list into an IN clause with one value per tag.
                            // Tags no longer configured lose all their slots.
                            var removeTags = connection.Query<string>("SELECT DISTINCT tag_id FROM plc_logs WHERE tag_id NOT IN @tags", new { tags = plist });
                            if (removeTags.Any())
                            {
                                connection.Execute("DELETE FROM plc_logs WHERE tag_id IN @tags", new { tags = removeTags });
                            }
                            // All existing (tag, position, flag) triples are read once, and the
                            // loops below check against this list in memory.
                            var existTags = connection.Query<(string tag, int pos, int flag)>("SELECT tag_id,position,flag FROM plc_logs").ToList();
                            List<PlcLog> logs = new List<PlcLog>();
                            foreach (var tag in plist)
                            {
                                for (int i = 0; i < max; i++)
                                {
                                    // Only missing positions are inserted, so calling again with
                                    // the same tags adds nothing and keeps existing history.
                                    if (!existTags.Any(x => x.tag == tag && x.pos == i)) //发现不存在该通道号的键
                                    {
                                        // For a tag with no flagged slot, the last position (9) is
                                        // flagged, and its next is (9 + 1) % 10 = 0, so the first
                                        // AddLog writes position 0. A tag that already has a
                                        // flagged slot keeps it, and new slots get flag 0.
                                        logs.Add(new PlcLog
                                        {
                                            tag_id = tag,
                                            position = i,
                                            old_value = "",
                                            new_value = "",
                                            timestamp = DateTime.MinValue,
                                            timespan = 0,
                                            next = (i + 1) % max,
                                            flag = existTags.Any(x => x.tag == tag && x.flag == 1) ? 0 : i == max - 1 ? 1 : 0
                                        });
                                    }
                                }
                            }
                            // All new slots go in a single Dapper call, which runs the insert once
                            // per item.
                            if (logs.Any())
                            {
                                connection.Execute(@"INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", logs);
                            }
                        }
                        // 提交事务
                        transaction.Commit();
                    }
                    catch (Exception ex1)
                    {
                        // The rollback undoes both the deletions and the inserts before null is
                        // returned.
                        transaction.Rollback();
                        Error("初始化PLC变更异常1:" + ex1.Message);
                        return null;
                    }
                }
                // The returned path has no ".db" suffix, matching the device path that AddLog and
                // GetLog rebuild on their own.
                return path;
            }
            catch (Exception ex)
            {
                Error("初始化PLC变更异常2:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 写入PLC变化值
        /// </summary>
        public void AddLog(string device, string tag, string oldValue, string newValue)
        {
            try
            {
                // Must equal the ring size used by InitPlcLog. Positions wrap with % max.
                int max = 10;
                var path = Path.Combine(_plcDir, device);
                string connectionString = "Data Source=" + path + ".db;Version=3;Cache=Shared";
                DateTime time = DateTime.Now;
                using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    connection.Open();
                    var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
                    try
                    {
                        // Reads the tag's slots in position order. The flag column marks the slot
                        // written last, and next points to the slot to overwrite.
                        var logs = connection.Query<PlcLog>("SELECT tag_id, position,old_value,new_value,timestamp,timespan,next,flag FROM plc_logs WHERE tag_id=@tag ORDER BY position", new { tag });
                        // A tag that InitPlcLog never prepared gets a full ring here, with
                        // position 0 holding this change and flagged as the latest.
                        if (!logs.Any())
                        {
                            List<PlcLog> list = new List<PlcLog>();
                            for (int i = 0; i < max; i++)
                            {
                                // Slot 0 is the written one. The rest are empty placeholders whose
                                // next pointers chain 0→1→…→9→0.
                                list.Add(
                                    new PlcLog
                                    {
                                        tag_id = tag,
                                        position = i,
                                        old_value = i == 0 ? oldValue : "",
                                        new_value = i == 0 ? newValue : "",
                                        timestamp = i == 0 ? time : DateTime.MinValue,
                                        timespan = 0,
                                        next = (i + 1) % max,
                                        flag = i == 0 ? 1 : 0
                                    }
                                );
                            }
                            connection.Execute(@"INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", list);
                        }
                        else
                        {
                            // The flagged slot is the one written last.
                            var latest = logs.FirstOrDefault(x => x.flag == 1);
                            if (latest == null)
                            {
                                // If no slot is flagged, the one with the newest timestamp is used
                                // instead, with the lowest position winning ties.
                                latest = logs.OrderByDescending(x => x.timestamp).ThenBy(x => x.position).FirstOrDefault();
                            }
                            // Clears the old marker first, so that after the write below exactly
                            // one slot of the tag carries flag 1.
                            connection.Execute("UPDATE plc_logs SET flag=0 WHERE tag_id=@tag AND flag=1", new { tag });
                            // Normally the slot after latest exists. For example, latest at
                            // position 3 with next 4 selects position 4 for overwriting.
                            var nextLog = logs.FirstOrDefault(x => x.position == latest.next);
                            // If the next pointer leads to a missing position, it falls back to
                            // the slot after latest in position order.
                            if (nextLog == null)
                            {
                                int nextPos = (latest.position + 1) % max;
                                nextLog = logs.FirstOrDefault(x => x.position == nextPos);
                                if (nextLog != null)
                                {
                                    // Repairs latest's next pointer so that later calls follow it
                                    // directly. The overwrite itself happens in the block below.
                                    connection.Execute("UPDATE plc_logs SET next=@nextPos WHERE tag_id=@tag AND position=@position", new { nextPos, tag, position = latest.position });
                                }
                                else
                                {
                                    // Neither slot exists, so the change is stored as a new row at
                                    // the computed position, flagged as the latest.
                                    var newLog = new PlcLog
                                    {
                                        tag_id = tag,
                                        position = nextPos,
                                        old_value = oldValue,
                                        new_value = newValue,
                                        timestamp = time,
                                        timespan = double.Parse((time - latest.timestamp).TotalSeconds.ToString("0.000")),
                                        next = (nextPos + 1) % max,
                                        flag = 1
                                    };
                                    connection.Execute(@"INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", newLog);
                                }
                            }
                            // Overwrites the chosen slot with the new pair and marks it as latest.
                            // timespan is the seconds since latest's timestamp, rounded to three
                            // decimals. For example, latest at 10:00:00.000 and now 10:00:02.500
                            // give 2.5.
                            if (nextLog != null)
                            {
                                connection.Execute(
                                    @"UPDATE plc_logs SET flag=1,old_value=@oldValue,new_value=@newValue,timestamp=@timestamp,timespan=@timespan WHERE tag_id=@tag AND position=@position",
                                    new
                                    {
                                        oldValue,
                                        newValue,
                                        timestamp = time.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                        timespan = double.Parse((time - latest.timestamp).TotalSeconds.ToString("0.000")),
                                        tag,
                                        position = nextLog.position
                                    });
                            }
                        }
                        // Flag reset, pointer repair and overwrite are committed together, so a
                        // failure leaves the old flag in place.
                        transaction.Commit();
                    }
                    catch (Exception ex1)
                    {
                        transaction.Rollback();
                        Error("记录PLC变更异常1:" + ex1.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Error("记录PLC变更异常2:" + ex.Message);
            }
        }
        /// <summary>
        /// 查询PLC变化值
        /// </summary>
        public List<PlcLog> GetLog(string device)
        {
            // Returns every slot of every tag in the device file, ordered by tag and then
            // position. A caller rebuilds the time order by starting after the flagged slot and
            // following next.
            try
            {
                // The path is rebuilt the same way as in InitPlcLog and AddLog, from _plcDir plus
                // the device name.
                var path = Path.Combine(_plcDir, device);
                string connectionString = "Data Source=" + path + ".db;Version=3;Cache=Shared";
                using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    connection.Open();
                    // Dapper maps the columns onto PlcLog by name, so the select list must keep
                    // these column names.
                    var logs = connection.Query<PlcLog>("SELECT tag_id, position,old_value,new_value,timestamp,timespan,next,flag FROM plc_logs ORDER BY tag_id,position");
                    return logs.ToList();
                }
            }
            catch (Exception ex)
            {
                // On any failure, including a file without the table, null is returned instead of
                // an empty list.
                Error("查询PLC变更异常:" + ex.Message);
                return null;
            }
        }
        #endregion

        #region 测试
        /// <summary>
        /// 测试
        /// </summary>
        void Test()
        {
            // Runs the same initialize-then-record sequence as InitPlcLog and AddLog, but with a
            // ring of 20, a fixed device "plc1" with tags p1 to p8, and a database file relative
            // to the current directory.
            int max = 20;
            var device = "plc1";
            List<string> plist = new List<string> { "p1", "p2", "p3", "p4", "p5", "p6", "p7", "p8" };
            string connectionString = "Data Source=" + device + ".db;Version=3;Cache=Shared";
            using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                connection.Open();
                var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    // 创建表（如果不存在）
                    connection.Execute(@"CREATE TABLE IF NOT EXISTS plc_logs (tag_id TEXT NOT NULL,position INTEGER NOT NULL,old_value TEXT,new_value TEXT,timestamp DATETIME NOT NULL,timespan REAL NOT NULL,next INTEGER NOT NULL,flag INTEGER NOT NULL,PRIMARY KEY (tag_id, position));");
                    if (plist.Any())
                    {
                        // Unlike InitPlcLog, the tag list is built by string joining instead of
                        // Dapper list expansion.
                        var removeTags = connection.Query<string>("SELECT DISTINCT tag_id FROM plc_logs WHERE tag_id NOT IN ('" + string.Join("','", plist) + "')");
                        if (removeTags.Any())
                        {
                            connection.Execute("DELETE FROM plc_logs WHERE tag_id IN ('" + string.Join("','", removeTags) + "')");
                        }
                        var existTags = connection.Query<(string tag, int pos, int flag)>("SELECT tag_id,position,flag FROM plc_logs").ToList();
                        List<PlcLog> logs = new List<PlcLog>();
                        foreach (var plcTag in plist)
                        {
                            for (int i = 0; i < max; i++)
                            {
                                if (!existTags.Any(x => x.tag == plcTag && x.pos == i)) //发现不存在该通道号的键
                                {
                                    logs.Add(new PlcLog
                                    {
                                        tag_id = plcTag,
                                        position = i,
                                        old_value = "",
                                        new_value = "",
                                        timestamp = DateTime.MinValue,
                                        timespan = 0,
                                        next = (i + 1) % max,
                                        flag = existTags.Any(x => x.tag == plcTag && x.flag == 1) ? 0 : i == max - 1 ? 1 : 0
                                    });
                                }
                            }
                        }
                        if (logs.Any())
                        {
                            connection.Execute(@"INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", logs);
                        }
                    }
                    // 提交事务
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    //如果有错误，则回滚事务 
                }
            }
            string tag = "p7";
            string newValue = DateTime.Now.ToString("yyyyMMddHHmmss");
            DateTime time = DateTime.Now;
            using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                connection.Open();
                var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    // Records one change for tag "p7", using the current time formatted as text
                    // for the new value.
                    var logs = connection.Query<PlcLog>("SELECT tag_id, position,old_value,new_value,timestamp,timespan,next,flag FROM plc_logs WHERE tag_id='" + tag + "' ORDER BY position");
                    if (!logs.Any())
                    {
                        List<PlcLog> list = new List<PlcLog>();
                        for (int i = 0; i < max; i++)
                        {
                            list.Add(
                                new PlcLog
                                {
                                    tag_id = tag,
                                    position = i,
                                    old_value = "",
                                    new_value = i == 0 ? newValue : "",
                                    timestamp = i == 0 ? time : DateTime.MinValue,
                                    timespan = 0,
                                    next = (i + 1) % max,
                                    flag = i == 0 ? 1 : 0
                                }
                            );
                        }
                        connection.Execute(@"INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", list);
                    }
                    else
                    {
                        var latest = logs.FirstOrDefault(x => x.flag == 1);
                        if (latest == null)
                        {
                            latest = logs.OrderByDescending(x => x.timestamp).ThenBy(x => x.position).FirstOrDefault();
                        }
                        // Clears the old latest marker, as in AddLog, with the tag written into
                        // the SQL text.
                        connection.Execute("UPDATE plc_logs SET flag=0 WHERE tag_id='" + tag + "' AND flag=1");
                        var nextLog = logs.FirstOrDefault(x => x.position == latest.next);
                        if (nextLog == null)
                        {
                            int nextPos = (latest.position + 1) % max;
                            nextLog = logs.FirstOrDefault(x => x.position == nextPos);
                            if (nextLog != null)
                            {
                                connection.Execute($"UPDATE plc_logs SET next={nextPos} WHERE tag_id='{tag}' AND position={latest.position}");
                            }
                            else
                            {
                                // Here old_value is taken from the previous slot's new_value
                                // instead of from a parameter, which differs from AddLog.
                                var newLog = new PlcLog
                                {
                                    tag_id = tag,
                                    position = nextPos,
                                    old_value = latest.new_value,
                                    new_value = newValue,
                                    timestamp = time,
                                    timespan = double.Parse((time - latest.timestamp).TotalSeconds.ToString("0.000")),
                                    next = (nextPos + 1) % max,
                                    flag = 1
                                };
                                connection.Execute(@"INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", newLog);
                            }
                        }
                        if (nextLog != null)
                        {
                            // Same overwrite as AddLog, with every value written into the SQL
                            // text. Errors in either block are rolled back and discarded without
                            // logging.
                            connection.Execute(
                                $@"UPDATE plc_logs SET flag={1},old_value='{latest.new_value}',new_value='{newValue}',timestamp='{time}',timespan={(time - latest.timestamp).TotalSeconds:0.000} WHERE tag_id='{tag}' AND position={nextLog.position}");
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    //如果有错误，则回滚事务 
                }
            }
        }
        #endregion

        /// <summary>
        /// 分页查询
        /// </summary>
        public PagedResult<T> Query<T>(string path, string tableName, Dapper.DynamicParameters parameters, int pageNumber, int pageSize,
            string whereClause = "", string orderBy = "")
        {
            // Runs a count query and a page query against any SQLite file. Any failure is logged
            // through Error and turns into a null result.
            try
            {
                // Table and where text are placed in the SQL as given. Values referenced by the
                // where clause must be supplied in parameters.
                StringBuilder baseSql = new StringBuilder($"SELECT * FROM {tableName}");
                StringBuilder countSql = new StringBuilder($"SELECT COUNT(1) FROM {tableName}");

                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    baseSql.Append(" WHERE " + whereClause);
                    countSql.Append(" WHERE " + whereClause);
                }

                string dataSql = baseSql.ToString();
                string countSqlStr = countSql.ToString();
                // The order clause goes inside the subquery so that LIMIT and OFFSET cut the rows
                // in sorted order.
                string orderSql = string.IsNullOrWhiteSpace(orderBy) ? "" : " ORDER BY " + orderBy;

                // The connection is not opened here. Dapper opens a closed connection for each
                // call and closes it again afterwards.
                string connectionString = "Data Source=" + path + ";Version=3;Cache=Shared";
                using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    // The total uses the same where clause and parameters as the page query, but
                    // no ordering.
                    int totalCount = connection.ExecuteScalar<int>(countSqlStr, parameters);
                    // Wrapping the filtered, ordered query as a subquery lets the same LIMIT and
                    // OFFSET tail apply to any where and order text.
                    string pagedSql = $@"
                        SELECT * FROM ({dataSql}{orderSql}) AS PagedData
                        LIMIT @PageSize OFFSET @Offset
                    ";
                    // These are added to the caller's parameter object, so reusing that object for
                    // a second call adds the names again.
                    parameters.Add("PageSize", pageSize);
                    // Page numbers start at 1. For example, page 3 of size 20 gives offset 40.
                    parameters.Add("Offset", (pageNumber - 1) * pageSize);
                    var data = connection.Query<T>(pagedSql, parameters);

                    // TotalPages rounds up. For example, 45 rows at 20 per page give 3 pages.
                    return new PagedResult<T>
                    {
                        Data = data,
                        TotalCount = totalCount,
                        PageNumber = pageNumber,
                        PageSize = pageSize,
                        TotalPages = (int)Math.Ceiling((double)totalCount / pageSize)
                    };
                }
            }
            catch (Exception ex)
            {
                Error("查询异常:" + ex.Message);
            }
            // Reached only after a logged exception.
            return null;
        }

        /// <summary>
        /// Maps a LogInfo onto the layer-taking Debug with level 1 and logicNo 0. Datas is
        /// serialized with the ToJson extension, giving null when Datas is null, which Log stores
        /// as empty text.
        /// </summary>
        public void Debug(LogInfo info)
        {
            // The +1 skips this wrapper's own frame. For example, SkipFrames 1 gives layer 2,
            // which skips the inner Debug and this method, so the method that called Debug(info)
            // is recorded.
            Debug(1, info.Title, 0, info.Message, info.Datas?.ToJson(), info.SkipFrames + 1);
        }

        /// <summary>
        /// Message-style Debug. It stores the message, the title and the serialized data at level
        /// 1, and the default skip of 1 records this method's caller.
        /// </summary>
        public void Debug(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null, DateTime? start = null, DateTime? end = null, double? timespan = null,int skip=1)
        {
            Debug(1, title, 0, message, data?.ToJson(), skip + 1);
        }

       
        /// <summary>
        /// Info counterpart of the LogInfo wrapper, stored at level 2.
        /// </summary>
        public void Info(LogInfo info)
        {
            Info(2, info.Title, 0, info.Message, info.Datas?.ToJson(), info.SkipFrames + 1);
        }

        /// <summary>
        /// Message-style Info at level 2. With the default threshold of 3, these rows are purged
        /// once older than the retention days.
        /// </summary>
        public void Info(string message, string title = null, string logicNo = null, string category = null, string user = null,
            List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            Info(2, title, 0, message, data?.ToJson(), skip + 1);
        }


        /// <summary>
        /// Warn counterpart stored at level 3, which the default threshold of 3 keeps.
        /// </summary>
        public void Warn(LogInfo info)
        {
            Warn(3, info.Title, 0, info.Message, info.Datas?.ToJson(), info.SkipFrames + 1);
        }

        /// <summary>
        /// Message-style Warn at level 3, with the same skip handling as the other wrappers.
        /// </summary>
        public void Warn(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null, DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            Warn(3, title, 0, message, data?.ToJson(), skip + 1);
        }

     
        /// <summary>
        /// Error counterpart stored at level 4, above the default purge threshold.
        /// </summary>
        public void Error(LogInfo info)
        {
            Error(4, info.Title, 0, info.Message, info.Datas?.ToJson(), info.SkipFrames + 1);
        }

        /// <summary>
        /// Message-style Error at level 4. When an exception is given, its text is appended to the
        /// message.
        /// </summary>
        public void Error(string message, Exception ex = null, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null, DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1)
        {
            // The exception's full text follows the message after a CRLF line break in both
            // log4net and the stored logContent.
            Error(4, title, 0, ex == null ? message : message + "\r\n" + ex, data?.ToJson(), skip + 1);
        }
    }

}
