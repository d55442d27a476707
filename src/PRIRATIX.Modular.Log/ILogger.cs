/*
 * Declares the logging contract. Debug, Info, Warn and Error each come in the same six shapes: a
 * LogInfo object, a message with optional descriptive fields, and four positional forms built from
 * level, title, number, content and data. Only Error's message form also takes an Exception.
 */
using System;
using System.Collections.Generic;

namespace PRIRATIX.Modular.Log
{
    public interface ILogger
    {
        void Debug(LogInfo info);
        /// <summary>
        /// Every optional parameter defaults to null except skip, which defaults to 1. A call with
        /// two strings, such as the example's nlogger.Info("dispatched", "Outbound"), binds here
        /// because the positional forms need an int.
        /// </summary>
        void Debug(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1);
        void Debug(int logLevel, string logContent);
        /// <summary>
        /// Here logicNo is an int, while the message form above takes it as a string.
        /// </summary>
        void Debug(string logicTitle, int logicNo, string logContent);
        void Debug(int logLevel, string logicTitle, int logicNo, string logContent);
        void Debug(int logLevel, string logicTitle, int logicNo, string logContent, string logData);

        void Info(LogInfo info);
        void Info(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1);
        void Info(int logLevel, string logContent);
        void Info(string logicTitle, int logicNo, string logContent);
        void Info(int logLevel, string logicTitle, int logicNo, string logContent);
        void Info(int logLevel, string logicTitle, int logicNo, string logContent, string logData);

        void Warn(LogInfo info);
        void Warn(string message, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1);
        void Warn(int logLevel, string logContent);
        void Warn(string logicTitle, int logicNo, string logContent);
        void Warn(int logLevel, string logicTitle, int logicNo, string logContent);
        void Warn(int logLevel, string logicTitle, int logicNo, string logContent, string logData);

        void Error(LogInfo info);
        /// <summary>
        /// Because ex comes second, a call like Error("msg", "title") does not compile, so callers
        /// must pass an Exception or name the title argument.
        /// </summary>
        void Error(string message, Exception ex = null, string title = null, string logicNo = null, string category = null, string user = null, List<string> tags = null, Dictionary<string, object> data = null,
            DateTime? start = null, DateTime? end = null, double? timespan = null, int skip = 1);
        void Error(int logLevel, string logContent);
        void Error(string logicTitle, int logicNo, string logContent);
        void Error(int logLevel, string logicTitle, int logicNo, string logContent);
        void Error(int logLevel, string logicTitle, int logicNo, string logContent, string logData);
    }
}
