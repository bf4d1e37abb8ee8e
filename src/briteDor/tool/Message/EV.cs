/*
 * Static helpers that send warning, alarm and info posts to LogObject. Callers thereby write to
 * log4net and to the in-memory recent-log list through one entry point.
 */
using Aitex.Core.RT.Event;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace briteDor.tool
{
    public static class EV
    {
        public static void PostWarningLog(string classname, string Position, string msg)
        {
            // classname selects the log4net logger, while Position prefixes the message and names
            // the device in the recent-log entry.
            LogObject.Warning(classname, Position, msg);
        }

        public static void PostWarningLog(string Position, string msg)
        {
            // Position serves as both the logger name and the message prefix.
            LogObject.Warning(Position, msg);
        }
        /// <summary>
        /// 清除报警
        /// </summary>
        public static void ClearAlarmEvent()
        {

        }

        public static object GetAlarmEvent()
        {
            return "";
        }

        public static void PostInfoLog(string classname, string Position, string msg)
        {
            // Only Position and msg reach the log, and Position becomes the logger name.
            LogObject.Info(Position, msg);
        }
        public static void Notify(string name)
        {

        }
        public static void Notify(string name, SerializableDictionary<string, object> back)
        {

        }
        public static void PostInfoLog(string Position, string msg)
        {
            LogObject.Info(Position, msg);
        }
        /// <summary>
        /// 提示后，无任何动作
        /// </summary>
        /// <param name="Position"></param>
        /// <param name="msg"></param>
        public static void PostAlarmLog(string Position, string msg)
        {
            // Alarms are written at warning level, the same way PostWarningLog(Position, msg)
            // writes them.
            LogObject.Warning(Position, msg);
        }

        public static void PostMessage()
        {

        }

        public static void PostMessage<T>(string module, T eventID, params object[] args) where T : struct
        {


            // Only the module string is logged, as an info message; eventID and args are not
            // written.
            LogObject.Info("", module);
        }

        public static void PostMessage<EventEnum>(string modulename, EventEnum ee, object de, object num)
        {

        }

        public static void PostMessage<EventEnum>(string modulename, EventEnum ee, object de, object slot, object num)
        {

        }

    }
}
