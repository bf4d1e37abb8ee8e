// 替身: 外部框架 OperationManager / DataManager (启动时的公共模块初始化) 的替代实现
namespace Common.OperationCenter
{
    /// <summary>操作中心: 操作表由 Common.OP.OP 自行维护, Initialize 无需再做事</summary>
    public class OperationManager
    {
        public void Initialize()
        {
        }
    }
}

namespace Common.DataCenter
{
    /// <summary>数据中心: 数据表由 DATA 自行维护, Initialize 无需再做事</summary>
    public class DataManager
    {
        public void Initialize()
        {
        }
    }
}
