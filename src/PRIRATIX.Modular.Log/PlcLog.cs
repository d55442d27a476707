/*
 * Keeps a per-device SQLite file in a directory, holding a fixed ring of ten slots per tag that
 * records that tag's latest value changes. InitPlcLog creates the table, deletes tags that are not
 * in the given list and fills in missing slots. AddLog moves the flag=1 marker to the next slot in
 * the ring and overwrites that slot with the new change and the seconds since the previous change.
 * GetLog reads every slot back. Each call opens its own connection to "<device>.db" under the
 * directory given to the constructor, and the two writers run inside a serializable transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Data.SQLite;
using NLog;


namespace PRIRATIX.Modular.Log
{
    /// <summary>
    /// One slot of a tag's ring: next holds the position that is written after this one, and flag=1
    /// marks the most recently written slot. The SQLite queries never select _id.
    /// </summary>
    public class PlcLog
    {
        public ObjectId _id { get; set; }

        public string tag_id { get; set; }

        public int position { get; set; }
        public int next { get; set; }


        public string old_value { get; set; }

        public string new_value { get; set; }

        /// <summary>
        /// A slot that has never been written keeps DateTime.MinValue here.
        /// </summary>
        [BsonDateTimeOptions(Kind = DateTimeKind.Local)]
        public DateTime timestamp { get; set; }
        /// <summary>
        /// Seconds between this change and the previous one, rounded to three decimals.
        /// </summary>
        public double timespan { get; set; }
        public int flag { get; set; }
    }
    public class PagedResult<T>
    {
        public IEnumerable<T> Data { get; set; }
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
    }
    public class PlcLogHelper
    {
        public string _plcDir { get; set; }
        /// <summary>
        /// The directory is created up front so that opening a connection later can create the
        /// database file inside it.
        /// </summary>
        public PlcLogHelper(string plcDir)
        {
            _plcDir = plcDir;
            if (!Directory.Exists(_plcDir))
            {
                Directory.CreateDirectory(_plcDir);
            }
        }
        /// <summary>
        /// Returns the database path, or null after any failure, because exceptions are caught here
        /// rather than thrown.
        /// </summary>
        public string InitPlcLog(string device, List<string> plist)
        {
            try
            {
                // Ring size; AddLog uses the same value of ten.
                var length = 10;
                var dbPath = Path.Combine(_plcDir, device + ".db");
                var connectionString = $"Data Source={dbPath};Version=3;Cache=Shared";

                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
                    try
                    {
                        // 创建表
                        var createTableSql = @"CREATE TABLE IF NOT EXISTS plc_logs (tag_id TEXT NOT NULL,position INTEGER NOT NULL,old_value TEXT,new_value TEXT,timestamp DATETIME NOT NULL,timespan REAL NOT NULL,next INTEGER NOT NULL,flag INTEGER NOT NULL,PRIMARY KEY (tag_id, position));";
                        connection.Execute(createTableSql);
                        // With an empty list, no rows are deleted or inserted, and only the table
                        // is ensured.
                        if (plist.Any())
                        {
                            // Tags stored in the file but absent from plist are removed with all
                            // their slots.
                            var dbList = connection.Query<string>("SELECT DISTINCT tag_id FROM plc_logs WHERE tag_id NOT IN @plist", new { plist });
                            if (dbList.Any())
                            {
                                connection.Execute("DELETE FROM plc_logs WHERE tag_id IN @dbList", new { dbList });
                            }
                            // Existing slots are read once, and the loop below checks against this
                            // in-memory list, so only missing (tag, position) pairs are inserted
                            // and the primary key is never duplicated.
                            var taglist= connection.Query<(string tagid,int position, int flag)>("SELECT tag_id,position,flag FROM plc_logs").ToList();
                            List<PlcLog> plogs= new List<PlcLog>();
                            foreach (var p in plist)
                            {
                                for (int i = 0; i < length; i++)
                                {
                                    if (!taglist.Any(x=>x.tagid==p && x.position==i))
                                    {
                                        // For a tag with no flagged slot, position 9 gets flag 1.
                                        // The first AddLog then follows its next pointer, (9+1)%10
                                        // = 0, and writes slot 0. If the tag already has a flagged
                                        // slot, the new slots get 0.
                                        plogs.Add(new PlcLog
                                        {
                                            tag_id = p,
                                            position = i,
                                            old_value = "",
                                            new_value = "",
                                            timestamp = DateTime.MinValue,
                                            timespan = 0,
                                            next = (i+1) % length,
                                            flag = taglist.Any(x => x.tagid == p && x.flag == 1) ? 0 : i == length-1 ? 1 : 0
                                        });
                                    }
                                }
                            }
                            if (plogs.Any())
                            {
                                // Dapper runs this insert once for each element of plogs.
                                connection.Execute("INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", plogs);
                            }
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // Rolls back and returns null, so a partial cleanup or fill is never kept.
                        return null;
                    }
                }

                return dbPath;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike InitPlcLog, failures are rethrown after the rollback.
        /// </summary>
        public void AddLog(string device, string tag, string oldValue, string newValue)
        {
            try
            {
                var length = 10;
                // The ".db" extension is added in the connection string instead, so this opens the
                // same file as InitPlcLog.
                var dbPath = Path.Combine(_plcDir, device);
                var connectionString = $"Data Source={dbPath}.db;Version=3;Cache=Shared";
                var timestamp = DateTime.Now;
                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
                    try
                    {
                        var result = connection.Query<PlcLog>("SELECT tag_id, position,old_value,new_value,timestamp,timespan,next,flag FROM plc_logs WHERE tag_id=@tag ORDER BY position", new { tag });
                        // A tag with no slots gets a whole ring at once, with slot 0 holding this
                        // change, flagged, and a timespan of 0.
                        if (!result.Any())
                        {
                            List<PlcLog> list = new List<PlcLog>();
                            for (int i = 0; i < length; i++)
                            {
                                list.Add(new PlcLog
                                {
                                    tag_id = tag,
                                    position = i,
                                    old_value = i == 0 ? oldValue : "",
                                    new_value = i == 0 ? newValue : "",
                                    timestamp = i == 0 ? timestamp : DateTime.MinValue,
                                    timespan = 0,
                                    next = (i + 1) % length,
                                    flag = i == 0 ? 1 : 0
                                });
                            }
                            connection.Execute("INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", list);
                        }
                        else
                        {
                            // The newest slot is the flagged one. If no slot is flagged, it is the
                            // slot with the latest timestamp, with ties going to the lowest
                            // position.
                            var latest = result.FirstOrDefault(x => x.flag == 1);
                            if (latest == null)
                            {
                                latest = result.OrderByDescending(x => x.timestamp).ThenBy(x=>x.position).FirstOrDefault();
                            }
                            // Every flag is cleared before the target slot is flagged, so the tag
                            // ends with a single flagged slot.
                            connection.Execute("UPDATE plc_logs SET flag=0 WHERE tag_id=@tag AND flag=1", new { tag });
                            // The latest slot's next pointer is followed. If that position has no
                            // row, the code falls back to (position+1)%10. For example, latest at
                            // 4 with a missing next of 7 gives index 5.
                            var next = result.FirstOrDefault(x => x.position == latest.next);
                            if (next == null)
                            {
                                var index = (latest.position + 1) % length;
                                next = result.FirstOrDefault(x => x.position == index);
                                if (next != null)
                                {
                                    // If the fallback slot exists, the latest slot's pointer is
                                    // repaired to point at it, and the update below writes the
                                    // change.
                                    connection.Execute($"UPDATE plc_logs SET next={index} WHERE tag_id=@tag AND position={latest.position}", new { tag });
                                }
                                else
                                {
                                    // If the fallback slot is missing too, it is inserted already
                                    // holding the change. next stays null, so the update below is
                                    // skipped.
                                    var newLog = new PlcLog
                                    {
                                        tag_id = tag,
                                        position = index,
                                        old_value = oldValue,
                                        new_value = newValue,
                                        timestamp = timestamp,
                                        timespan = double.Parse((timestamp - latest.timestamp).TotalSeconds.ToString("0.000")),
                                        next = (index + 1) % length,
                                        flag = 1,
                                    };
                                    connection.Execute("INSERT INTO plc_logs (tag_id, position,old_value,new_value,timestamp,timespan,next,flag) VALUES (@tag_id,@position,@old_value,@new_value,@timestamp,@timespan,@next,@flag);", newLog);
                                }

                            }
                            if (next != null)
                            {
                                // The target slot is overwritten in place. The timestamp is sent
                                // as text with millisecond precision. If the previous slot still
                                // holds DateTime.MinValue, the timespan is the number of seconds
                                // since year 1.
                                connection.Execute($"UPDATE plc_logs SET flag=1,old_value=@oldValue,new_value=@newValue,timestamp=@timestamp,timespan=@timespan WHERE tag_id=@tag AND position={next.position}",
                                    new
                                    {
                                        oldValue,
                                        newValue,
                                        timestamp = timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                        timespan = double.Parse((timestamp - latest.timestamp).TotalSeconds.ToString("0.000")),
                                        tag
                                    });
                            }
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns every slot of every tag ordered by tag and position, not by time, or null on any
        /// error. Within a tag, the flagged slot is the newest, and the slot its next points to is
        /// the oldest.
        /// </summary>
        public List<PlcLog> GetLog(string device)
        {
            try
            {
                var dbPath = Path.Combine(_plcDir, device);
                var connectionString = $"Data Source={dbPath}.db;Version=3;Cache=Shared";
                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    var result= connection.Query<PlcLog>("SELECT tag_id, position,old_value,new_value,timestamp,timespan,next,flag FROM plc_logs ORDER BY tag_id,position");
                    return result.ToList();
                }
            }catch(Exception ex)
            {
                return null;
            }
        }
    }

}
