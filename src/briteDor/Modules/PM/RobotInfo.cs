// RobotInfo / EnumLPMsgClass / EnumEFEMMSG (PickRoutine 经 using briteDor.Modules.PM 引用)
using MECF.Framework.Common.Equipment;

namespace briteDor.Modules.PM
{
    /// <summary>
    /// Because this is a const, its value is compiled into callers, so they must be rebuilt if it
    /// changes.
    /// </summary>
    public static class RobotInfo
    {
        /// <summary>robot 的设备名与晶圆记录位置 ("Robot")</summary>
        public const ModuleName MODULE = ModuleName.Robot;
    }

    /// <summary>发给 LoadPortEntity 的消息类型 (PickRoutine 经它转发 EnumEFEMMSG)</summary>
    public enum EnumLPMsgClass
    {
    }

    public enum EnumEFEMMSG
    {
        /// <summary>robot 取放中止时投递给载入口的中止请求 (PickRoutine, PlaceRoutine)</summary>
        AbortRequest = 268435443,
    }
}
