// RobotInfo / EnumLPMsgClass / EnumEFEMMSG (PickRoutine 经 using briteDor.Modules.PM 引用)
using MECF.Framework.Common.Equipment;

namespace briteDor.Modules.PM
{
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
        /// <summary>与 PlaceRoutine 同一情形直接投递的数值 268435443 相同</summary>
        AbortRequest = 268435443,
    }
}
