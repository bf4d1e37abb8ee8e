using Aitex.Core.RT.Device;
using Aitex.Sorter.Common;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;

namespace briteDor.Devices.EFEM
{
    /// <summary>
    /// 设备元素基础接口
    /// </summary>
    public interface IData
    {
        /// <summary>
        /// 模块是否链接
        /// </summary>
        bool IsLinkOk { get; }
        /// <summary>
        /// 模块是否被取消
        /// </summary>
        bool Disabled { get; set; }
        /// <summary>
        /// 模块是否已经初始化
        /// </summary>
        bool Initialized { get; set; }
        /// <summary>
        /// 模块是否已经做过归零动作
        /// </summary>
        bool OriginSearched { get; set; }
        /// <summary>
        /// 模块是否正在使用
        /// </summary>
        bool InUsed { get; set; }
        /// <summary>
        /// 模块名称
        /// </summary>
        string Name { get; set; }
    }
    /// <summary>
    /// 设备元素功能接口
    /// </summary>
    public interface IFunction
    {
        /// <summary>
        /// Returns whether the device accepted the command. Some modules set reason to null rather
        /// than giving text.
        /// </summary>
        bool Init(out string reason);
        /// <summary>
        /// 归零
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns><c>true</c> if on home, <c>false</c> otherwise.</returns>
        bool Home(out string reason);
    }
    /// <summary>
    /// 设备模块基础接口
    /// </summary>
    public interface IServerModule : IData, IFunction
    {
        /// <summary>
        /// 模块是否空闲
        /// </summary>
        bool Busy { get; }
        /// <summary>
        /// 模块是否出错
        /// </summary>
        bool Error { get; }
    }
    /// <summary>
    /// LoadPort模块
    /// </summary>
    public class LoadPortServerModule : IServerModule, IData, IFunction
    {
        #region Properties
        /// <summary>
        /// 模块是否链接
        /// </summary>
        public bool IsLinkOk { get { return _loadport != null; } }
        /// <summary>
        /// 模块是否空闲
        /// </summary>
        public bool Busy { get { return _loadport.IsBusy; } }
        /// <summary>
        /// 模块是否出错
        /// </summary>
        public bool Error { get { return _loadport.IsError; } }
        /// <summary>
        /// Gets the state of the dock.
        /// </summary>
        /// <value>The state of the dock.</value>
        public FoupDockState DockState { get { return _loadport.DockState; } }
        /// <summary>
        /// 模块是否被取消
        /// </summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// 模块是否已经初始化
        /// </summary>
        public bool Initialized { get; set; }
        /// <summary>
        /// 模块是否已经做过归零动作
        /// </summary>
        public bool OriginSearched { get; set; }
        /// <summary>
        /// 模块是否正在使用
        /// </summary>
        public bool InUsed { get; set; }
        /// <summary>
        /// 模块名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Read straight from the device, so it reflects the device's last map and throws if no
        /// device was found.
        /// </summary>
        public string SlotMap { get { return _loadport.SlotMap; } }
        #endregion
        #region members
        protected LoadPortBaseDevice _loadport = null;
        #endregion
        #region Constructors and Destructor
        public LoadPortServerModule(string name)
        {
            Name = name;
            // Looked up by module name, so each load port needs a device registered under the same
            // name.
            this._loadport = DEVICE.GetDevice<LoadPortBaseDevice>(name);
        }
        #endregion
        #region IServerModule
        /// <summary>
        /// 返回底层设备控制类
        /// </summary>
        /// <returns></returns>
        public LoadPortBaseDevice GetDevice()
        {
            return _loadport;
        }

        public bool Init(out string reason)
        {
            // Init and Home both send Home to the load port.
            return _loadport.Home(out reason);
        }
        public bool Home(out string reason)
        {
            return _loadport.Home(out reason);
        }
        #endregion
        #region Extend Method
        /// <summary>
        /// Locks the foup.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Lock(out string reason)
        {
            // Lock and Unlock correspond to the device's clamp and unclamp commands.
            return _loadport.Clamp(out reason);
        }

        /// <summary>
        /// Unlocks the foup.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Unlock(out string reason)
        {
            return _loadport.Unclamp(out reason);
        }

        /// <summary>
        /// Docks the foup.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Dock(out string reason)
        {
            return _loadport.Dock(out reason);
        }

        /// <summary>
        /// Undocks the foup.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Undock(out string reason)
        {
            return _loadport.Undock(out reason);
        }

        /// <summary>
        /// Opens the door.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool OpenDoor(out string reason)
        {
            return _loadport.OpenDoor(out reason);
        }
        /// <summary>
        /// Closes the door.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool CloseDoor(out string reason)
        {
            return _loadport.CloseDoor(out reason);
        }

        /// <summary>
        /// Loads the carrier.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Open(out string reason)
        {
            // Open sends the device's Load command and Close sends Unload; neither uses OpenDoor
            // or CloseDoor.
            return _loadport.Load(out reason);
        }
        /// <summary>
        /// 读取LotId
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Read(out string reason)
        {
            // The device call gives no reason text, so reason is always null even when the read
            // fails.
            reason = null;
            // Passes the same 0 and 16 arguments that Write uses. It ignores System.OnlyLotId,
            // unlike Write.
            return _loadport.ReadCarrierID(0, 16);
        }
        /// <summary>
        /// 写入LotId
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Write(string cid, out string reason)
        {
            reason = null;
            // The System.OnlyLotId setting is read on every call, so a change applies to the next
            // write. When true, the ID is written by index 0; otherwise it is written directly.
            return Aitex.Core.RT.SCCore.SC.GetValue<bool>("System.OnlyLotId") == true ? _loadport.WriteCarrierIDByIndex(cid, 0, 16, 0) : _loadport.WriteCarrierID(cid, 0, 16);
        }

        /// <summary>
        /// Unloads the carrier.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Close(out string reason)
        {
            return _loadport.Unload(out reason);
        }
        /// <summary>
        /// Maps the wafer.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool QueryWaferMap(out string reason)
        {
            return _loadport.QueryWaferMap(out reason);
        }
        #endregion
    }
    /// <summary>
    /// Robot模块
    /// </summary>
    public class RobotServerModule : IServerModule, IData, IFunction
    {
        #region Properties
        /// <summary>
        /// 模块是否链接
        /// </summary>
        public bool IsLinkOk { get { return _robot != null; } }
        /// <summary>
        /// 模块是否空闲
        /// </summary>
        public bool Busy { get { return _robot.IsBusy; } }
        /// <summary>
        /// 模块是否出错
        /// </summary>
        public bool Error { get { return _robot.IsError; } }
        /// <summary>
        /// 模块是否被取消
        /// </summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// 模块是否已经初始化
        /// </summary>
        public bool Initialized { get; set; }
        /// <summary>
        /// 模块是否已经做过归零动作
        /// </summary>
        public bool OriginSearched { get; set; }
        /// <summary>
        /// 模块是否正在使用
        /// </summary>
        public bool InUsed { get; set; }
        /// <summary>
        /// 模块名称
        /// </summary>
        public string Name { get; set; }
        #endregion
        #region members
        protected RobotBaseDevice _robot = null;
        #endregion
        #region Constructors and Destructor
        public RobotServerModule(string name)
        {
            Name = name;
            // The robot is always looked up by the fixed name "Robot"; the name argument only sets
            // Name.
            this._robot = DEVICE.GetDevice<RobotBaseDevice>("Robot");
        }
        #endregion
        #region IServerModule
        /// <summary>
        /// 返回底层设备控制类
        /// </summary>
        /// <returns></returns>
        public RobotBaseDevice GetDevice()
        {
            return _robot;
        }

        public bool Init(out string reason)
        {
            reason = null;
            // Passes null to the device and leaves reason null, so callers get no failure text
            // from Init or Home.
            return _robot.Init(null);
        }
        public bool Home(out string reason)
        {
            reason = null;
            return _robot.Home(null);
        }
        #endregion
    }
}
