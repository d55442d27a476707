/*
 * Holds one log entry: message, title, category, user, a correlation id (LogicNo) and start and
 * end times, plus optional tags, key/value data and a numbered list of timed steps. Tags, data and
 * steps are created on first use, so GetTags, GetDatas and GetSteps return an empty string until
 * something is added. AddStep can also pass a separate entry to the attached handler before it
 * records the step here. Call Start and End around the work so that Timespan covers that interval.
 * Data is turned into JSON through the MongoDB BSON ToJson extension.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRIRATIX.Modular.Log
{
    [Serializable]
    public class LogInfo
    {
        public int SkipFrames { get; set; } = 1;
        /// <summary>
        /// While true, Timespan is computed from StartTime and EndTime. The private setter clears
        /// this flag, after which the fixed value in _timespan is returned instead.
        /// </summary>
        private bool autoTimeSpan = true;
        private double _timespan = 0;

        /// <summary>
        /// May be null. AddStep uses a null-conditional call, so flushing with no handler attached
        /// is skipped silently.
        /// </summary>
        public LogHandler handler;

        public LogInfo(string logicNo = null, int skip = 1)
        {
            SkipFrames = skip;
            Init(logicNo);
        }

        public LogInfo(string message, string logicNo = null, int skip = 1)
        {
            Message = message;
            SkipFrames = skip;
            Init(logicNo);
        }

        public LogInfo(string message, string title, string logicNo = null, int skip = 1)
        {
            Message = message;
            Title = title;
            SkipFrames = skip;
            Init(logicNo);
        }

        public LogInfo(string message, string title, string category, string logicNo = null, int skip = 1)
        {
            Message = message;
            Title = title;
            Category = category;
            SkipFrames = skip;
            Init(logicNo);
        }

        public LogInfo(string message, string title, string category, string user, string logicNo = null, int skip = 1)
        {
            Message = message;
            Title = title;
            Category = category;
            User = user;
            SkipFrames = skip;
            Init(logicNo);
        }

        private void Init(string logicNo = null)
        {
            // When no id is given, a new GUID in 32-digit form without hyphens becomes the id.
            LogicNo = logicNo ?? Guid.NewGuid().ToString("N");
            StartTime = DateTime.Now;
            EndTime = DateTime.Now;
        }

        public string LogicNo { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int ExitCode { get; set; }
        public string Category { get; set; }
        public string User { get; set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }

        public double Timespan
        {
            get
            {
                // Elapsed seconds are rounded to three decimals by formatting and parsing again.
                // For example, 1.23456 s becomes 1.235.
                return autoTimeSpan ? double.Parse((EndTime - StartTime).TotalSeconds.ToString("0.000")) : _timespan;
            }
            private set
            {
                _timespan = value;
                autoTimeSpan = false;
            }
        }

        public List<string> Tags { get; private set; }
        public Dictionary<string, object> Datas { get; private set; }
        public List<LogStep> Steps { get; private set; }

        public void AddTag(string tag)
        {
            if (Tags == null)
            {
                Tags = new List<string>();
            }
            // Duplicates are ignored, so GetTags lists each tag only once.
            if (!Tags.Contains(tag))
            {
                Tags.Add(tag);
            }
        }

        public string GetTags()
        {
            if (Tags == null)
            {
                return string.Empty;
            }
            return string.Join(",", Tags);
        }

        public void AddData(string key, object value)
        {
            if (Datas == null)
            {
                Datas = new Dictionary<string, object>();
            }
            // A repeated key overwrites the earlier value instead of throwing.
            if (!Datas.ContainsKey(key))
            {
                Datas.Add(key, value);
            }
            else
            {
                Datas[key] = value;
            }
        }

        public string GetDatas()
        {
            if (Datas == null)
            {
                return string.Empty;
            }
            return Datas.ToJson();
        }

        public void AddStep(string message, bool flush = false)
        {
            if (flush)
            {
                // The flushed entry copies this entry's LogicNo after construction, but it gets
                // its own fresh start and end times.
                handler?.Invoke(new LogInfo(message, Title, Category, User, null, 2) { LogicNo = this.LogicNo });
            }

            var step = new LogStep(message);
            if (Steps == null)
            {
                Steps = new List<LogStep>();
                // The first step gets ID 1.
                step.ID = 1;
            }
            // Each later step closes the previous one by setting its Seconds to the gap between
            // their times, and takes the next ID. For example, steps at 0.0 s and 0.4 s leave step
            // 1 with Seconds 0.4 and give the new step ID 2.
            if (Steps.Any())
            {
                Steps.Last().Seconds = (step.Time - Steps.Last().Time).TotalSeconds;
                step.ID = Steps.Last().ID + 1;
            }
            Steps.Add(step);
            // Blocks the calling thread for a random 1 to 99 milliseconds after each step.
            System.Threading.Thread.Sleep(new Random().Next(1, 100));
        }

        public void AddStep(string message, double seconds = 0, bool flush = false)
        {
            if (flush)
            {
                // Setting Timespan here fixes the flushed entry's duration at seconds instead of
                // its own clock.
                handler?.Invoke(new LogInfo(message, Title, Category, User, LogicNo, 1) { Timespan = seconds });
            }

            var step = new LogStep(message);
            if (Steps == null)
            {
                Steps = new List<LogStep>();
                step.ID = 1;
            }
            if (Steps.Any())
            {
                Steps.Last().Seconds = (step.Time - Steps.Last().Time).TotalSeconds;
                step.ID = Steps.Last().ID + 1;
            }
            Steps.Add(step);
            System.Threading.Thread.Sleep(new Random().Next(1, 100));
        }

        public string GetSteps()
        {
            if (Steps == null)
            {
                return string.Empty;
            }
            // Steps are joined with no separator, each using LogStep's string form.
            return string.Join("", Steps);
        }

        public string GetMessage()
        {
            // A null Message yields only the step text.
            return new StringBuilder(Message).Append(GetSteps()).ToString();
        }

        public void Start()
        {
            // Both times are reset together, so Timespan reads about zero until End is called.
            StartTime = DateTime.Now;
            EndTime = DateTime.Now;
        }

        public void End()
        {
            // Only EndTime moves, so Timespan measures from the last Start or from construction.
            // This has no effect once Timespan has been set explicitly.
            EndTime = DateTime.Now;
        }

    }
}
