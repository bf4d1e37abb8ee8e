/*
 * Exposes the EFEM system as a server module whose status and commands rest on shared singletons:
 * Busy and Error come from the RouteManager1 instance and link health from the EfemEntity
 * instance. Init, Home and MapWafer post messages to RouteManager1 and reply "BUSY" when it
 * refuses them. A per-instance table records whether each EfemEventType is ON or OFF. ClearError
 * asks RouteManager1 to reset when it is in error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.Util;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using MECF.Framework.Common.Equipment;
using Aitex.Sorter.Common;

namespace briteDor.Devices.EFEM
{
    public class SystemServerModule : IServerModule, IData, IFunction
    {
        public string Name { get; set; }
        public bool Busy => Singleton<RouteManager1>.Instance.IsRunning;
        public bool Moving { get; set; }
        public bool Error => Singleton<RouteManager1>.Instance.IsError;
        public bool IsLinkOk => Singleton<EfemEntity>.Instance.IsCommunicationOk;
        public bool Disabled { get; set; }
        public bool Initialized { get; set; }
        public bool OriginSearched { get; set; }

        public bool InUsed { get; set; }

        public SystemServerModule(string name)
        {
            Name=name;
            // Every EfemEventType starts ON, so IsEventEnabled reports true for any type until
            // SetEvent changes it. Filling every enum value also means the dictionary lookup in
            // IsEventEnabled always finds its key.
            foreach (EfemEventType key in Enum.GetValues(typeof(EfemEventType)))
               _dicEventStatus[key] = EfemEventValue.ON;
        }

        private Dictionary<EfemEventType, EfemEventValue> _dicEventStatus = new Dictionary<EfemEventType,EfemEventValue>();
       

        public bool Init(out string reason)
        {
            reason = string.Empty;
            // Init posts the same HOME message as Home. Only Init then pauses 100 ms before
            // marking the module initialized.
            if (!Singleton<RouteManager1>.Instance.CheckToPostMsg(RouteManager1.MSG.HOME))
            {
                reason = "BUSY";
                return false;
            }

            Thread.Sleep(100);

            Initialized = true;
            return true;
        }
        public bool Home(out string reason)
        {
            reason = string.Empty;

            if (!Singleton<RouteManager1>.Instance.CheckToPostMsg(RouteManager1.MSG.HOME))
            {
                reason = "BUSY";
                return false;
            }

            // Initialized is set as soon as RouteManager1 accepts the HOME message, not when
            // homing ends. Progress meanwhile shows through Busy, which mirrors
            // RouteManager1.IsRunning.
            Initialized = true;
            return true;
        }

        public bool MapWafer(string device, out string reason)
        {
            reason = string.Empty;
            if (!Singleton<RouteManager1>.Instance.CheckToPostMsg(RouteManager1.MSG.MapWafer, device))
            {
                reason = "BUSY";
                return false;
            }

            return true;
        }
        public bool SetEvent(EfemEventType type, EfemEventValue value)
        {
            _dicEventStatus[type] = value;
            return true;
        }

        public bool IsEventEnabled(EfemEventType type)
        {
            return _dicEventStatus[type] == EfemEventValue.ON;
        }

        public bool Hold()
        {
            return true;
        }

        public bool Resume()
        {
            return true;
        }

        public bool Abort()
        {
            return true;
        }
        public bool Stop()
        {
            return true;
        }

        public bool ClearError()
        {
            // Reset is invoked only while RouteManager1 reports an error, and the call returns
            // true either way.
            if (Singleton<RouteManager1>.Instance.IsError)
                Singleton<RouteManager1>.Instance.Invoke("Reset");

            return true;
        }

        public string GetLastError()
        {
            return string.Empty;
        }


    }
}
