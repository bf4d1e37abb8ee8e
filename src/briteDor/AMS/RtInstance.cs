using System.Collections.Concurrent;
using Aitex.Core.RT.Log;
using Aitex.Sorter.RT;
using System.Windows;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.RT.DataCenter;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.Common.DeviceData;
using Aitex.Sorter.Common;
using Aitex.Core.RT.RemoteCall;
using Aitex.Common.Util.DryRun;

namespace briteDor
{
    class RtInstance
    {
        public RtInstance()
        {
        }
    }
}
