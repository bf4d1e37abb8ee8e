// 替身: 外部框架 Common.WcfService (WcfServiceManager 及其服务类型) 的替代实现 —— 不托管任何 WCF 服务
using System;

namespace Common.WcfService
{
    /// <summary>
    /// 原框架在此托管 WCF 服务; 替身不开启任何服务, Initialize 只接收服务类型
    /// </summary>
    public class WcfServiceManager
    {
        public void Initialize(params Type[] serviceTypes)
        {
        }
    }

    /// <summary>仅作为 typeof 参数传给 WcfServiceManager</summary>
    public class SomebodyService
    {
    }

    /// <summary>仅作为 typeof 参数传给 WcfServiceManager</summary>
    public class QueryDataService
    {
    }
}

namespace Common.WcfService.Efem
{
    /// <summary>仅作为 typeof 参数传给 WcfServiceManager</summary>
    public class EfemService
    {
    }
}
