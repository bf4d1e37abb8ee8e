/*
 * Declares an internal class whose only member is an empty parameterless constructor, so it holds
 * no state.
 */
using System.Collections.Concurrent;
using Aitex.Core.RT.Log;
using System.Windows;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.Common.DeviceData;
using Aitex.Sorter.Common;

namespace briteDor
{
    class RtInstance
    {
        public RtInstance()
        {
        }
    }
}
