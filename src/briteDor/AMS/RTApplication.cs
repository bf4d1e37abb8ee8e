/*
 * Declares an internal class and a nested public class of nearly the same name; each has only an
 * empty parameterless constructor and no state.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using System.Windows;

namespace briteDor
{
    class RTApplication
    {
        public RTApplication()
        {
        }

        public class RtApplication
        {
            public RtApplication()
            {
            }

        }
    }


}
