using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;

namespace briteDor.Devices.EFEM
{
    /// <summary>
    /// Buffer模块
    /// </summary>
    public class BufferServerModule : IServerModule
    {
        #region Properties
        /// <summary>
        /// 模块是否链接
        /// </summary>
        public bool IsLinkOk { get { return _buffer != null; } }
        /// <summary>
        /// 模块是否空闲
        /// </summary>
        public bool Busy { get { return _buffer.Busy; } }
        /// <summary>
        /// 模块是否出错
        /// </summary>
        public bool Error { get { return _buffer.Error; } }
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
        /// <summary>
        /// Unlike the aligner and robot, this device is looked up by the module name.
        /// </summary>
        protected IoCoolingBuffer _buffer = null;
        #endregion
        #region Constructors and Destructor
        public BufferServerModule(string name)
        {
            Name = name;
            // IsLinkOk only checks for null here, so Busy and Error throw when no device is
            // registered under this name.
            this._buffer = DEVICE.GetDevice<IoCoolingBuffer>(name);
        }
        #endregion
        #region IServerModule
        /// <summary>
        /// 返回底层设备控制类
        /// </summary>
        /// <returns></returns>
        public IoCoolingBuffer GetDevice()
        {
            return _buffer;
        }
        public bool Init(out string reason)
        {
            // Init and Home send the same command, so initializing a buffer only homes it.
            return _buffer.Home(out reason);
        }
        public bool Home(out string reason)
        {
            return _buffer.Home(out reason);
        }
        #endregion
        #region Extend Method
        /// <summary>
        /// Lifts up.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool LiftUp(out string reason)
        {
            // Lifting up passes WaferSize.UNKNOWN, so the wafer size plays no part in the up move.
            return _buffer.Move(WaferSize.UNKNOWN, true, out reason);
        }
        /// <summary>
        /// Lifts down.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool LiftDown(WaferSize size, out string reason)
        {
            // The down move needs the wafer size. This call is identical to Align's.
            return _buffer.Move(size, false, out reason);
        }
        /// <summary>
        /// Aligns the specified size.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool Align(WaferSize size, out string reason)
        {
            // Same call as LiftDown: a size plus the down flag.
            return _buffer.Move(size, false, out reason);
        }
        #endregion
    }
}
