// RouteManager1 的静态 Instance (与 Singleton<RouteManager1>.Instance 为同一对象)
using Aitex.Core.Util;

namespace briteDor.Modules
{
    public partial class RouteManager1
    {
        /// <summary>
        /// This is the same object as Singleton&lt;RouteManager1&gt;.Instance; no second instance
        /// is created.
        /// </summary>
        public static RouteManager1 Instance => Singleton<RouteManager1>.Instance;
    }
}
