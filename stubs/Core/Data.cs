// 替身: 外部框架的数据中心与操作中心 (DATA, OP) 及 LOG, PathManager, EventEnum 的替代实现
using System;
using System.Collections.Concurrent;
using System.IO;
using Aitex.Core.Util;

namespace Common.DataCenter
{
    public static class DATA
    {
        static readonly ConcurrentDictionary<string, Func<object>> _getters = new ConcurrentDictionary<string, Func<object>>();

        public static void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
        {
            _getters[key] = getter;
        }

        public static object Poll(string key)
        {
            return _getters.TryGetValue(key, out var getter) ? getter() : null;
        }

        public static object Poll(string module, string key)
        {
            return Poll(module + "." + key);
        }
    }
}

namespace Aitex.Core.RT.DataCenter
{
    /// <summary>同一数据中心的另一个名字</summary>
    public static class DATA
    {
        public static void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
            => global::Common.DataCenter.DATA.Subscribe(key, getter, flag);

        public static object Poll(string module, string key) => global::Common.DataCenter.DATA.Poll(module, key);
    }
}

namespace Common.OP
{
    public static class OP
    {
        static readonly ConcurrentDictionary<string, Func<string, object[], bool>> _ops = new ConcurrentDictionary<string, Func<string, object[], bool>>();

        public static void Subscribe(string name, Func<string, object[], bool> op)
        {
            _ops[name] = op;
        }

        public static bool DoOperation(string name, params object[] args)
        {
            if (!_ops.TryGetValue(name, out var op))
            {
                Aitex.Core.RT.Log.LOG.Write($"operation {name} not subscribed");
                return false;
            }
            return op(name, args);
        }
    }
}

namespace Aitex.Core.RT.OperationCenter
{
    /// <summary>同一操作中心的另一个名字</summary>
    public static class OP
    {
        public static void Subscribe(string name, Func<string, object[], bool> op) => global::Common.OP.OP.Subscribe(name, op);

        public static bool DoOperation(string name, params object[] args) => global::Common.OP.OP.DoOperation(name, args);
    }

    public static class OperationName
    {
        public const string ResetDevice = "ResetDevice";
    }
}

namespace Aitex.Core.RT.Log
{
    public static class LOG
    {
        static readonly log4net.ILog _log = log4net.LogManager.GetLogger("LOG");

        public static void Write(string message) => _log.Info(message);

        public static void Write(Exception ex) => _log.Error(ex.Message, ex);
    }
}

namespace Aitex.Common.Util
{
    public static class PathManager
    {
        /// <summary>程序目录下的 Config 目录, 末尾带分隔符</summary>
        public static string GetCfgDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config") + Path.DirectorySeparatorChar;
        }
    }
}

namespace Aitex.Core.RT.Event
{
    public enum EventEnum
    {
        DefaultIOProviderError,
        DefaultAlert,
        RT_BASE_INFO,
        INVALID_OPERATION_UNDER_MT_MOOD,
        RobotSwapWaferError,
        WaferIsNotDetectedOnBladeAfterPick,
        ChamberSlotMappingWaferNotExists,
        HasWaferInRobot,
        NoWaferInRobot,
        NoWaferInTarget,
        Blade1HasValidWaferCannotPick,
    }
}
