/*
 * Writes messages through log4net loggers named per class or device, and keeps a rolling list of
 * the latest formatted entries for display. Most overloads both log and append a timestamped,
 * tab-separated line through UpdateLog. The Info overload that takes a device, and Debug, reach
 * log4net only.
 */
using log4net;
using System;
using System.Collections.Generic;

namespace briteDor.tool
{
    public static class LogObject
    {
        /// <summary>
        /// Holds at most LogNum entries, oldest first. The list is replaced as a whole when it is
        /// trimmed and when ClearLogList runs.
        /// </summary>
        static List<string> LogList = new List<string>();


        static int LogNum = 100;

        public static ILog Log(string LoggerName)
        {
            return log4net.LogManager.GetLogger(LoggerName);
        }

        public static void Info(string classname, string msg)
        {
           
           Log(classname).Info(msg);
            // Each entry is laid out as timestamp, level, class name and message, separated by
            // tabs.
            UpdateLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " \t INFO \t" + classname + " \t " + msg);
        }

        public static void Info(string classname, string Device, string msg)
        {
            Log(classname).Info(Device+ ":\t" + msg);
        }

        public static void Debug(string classname, string msg, Exception ex)
        {
            Log(classname).Debug(msg, ex);
        }

        public static void Error(string classname, Exception ex)
        {
            
            Log(classname).Error(ex);
            UpdateLog(string.Format("{0} \t ERROR \t {1} \t {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), classname, ex));
        }

        public static void Error(string classname, string msg, Exception ex)
        {
            
            Log(classname).Error(msg, ex);
            // The list entry carries the exception, not msg; msg goes only to log4net.
            UpdateLog(string.Format("{0} \t ERROR \t {1} \t {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), classname, ex));
        }

        public static void Warning(string Device, string msg)
        {
            // Device serves as both the logger name and the message prefix.
            Log(Device).Warn(Device + ":\t" + msg);
            UpdateLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " \t WARNING \t " + Device + " \t " + msg);
        }

        public static void Warning(string classname, string Device, string msg)
        {
            Log(classname).Warn(Device + ":\t" + msg);
            UpdateLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " \t WARNING \t " + Device + " \t " + msg);
        }

        public static void Error(string classname, string msg)
        {
            Log(classname).Error(msg);
            UpdateLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " \t ERROR \t " + classname + " \t " + msg);
        }

        

        /// <summary>
        /// 更新日志，保持日志数量不超过100个
        /// </summary>
        /// <param name="msg"></param>
        public static void UpdateLog(string msg)
        {
            LogList.Add(msg);
            // Example: adding the 101st entry makes Count 101, so GetRange(1, 100) keeps the
            // newest 100 entries and drops the oldest.
            if(LogList.Count> LogNum)
                LogList = LogList.GetRange(LogList.Count - LogNum, LogNum);
        }

        public static List<string> GetLogList()
        {
            // Returns the live list field itself. A later trim or clear swaps in a new list, and
            // after that the returned list stops receiving entries.
            return LogList;
        }

        public static bool ClearLogList()
        {
            LogList = new List<string>();
            return true;
        }
    }
}
