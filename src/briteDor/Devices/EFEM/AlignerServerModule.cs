/*
 * Wraps the single "Aligner" device as a server module. Status properties read through to the
 * device, and Init and Home forward to it directly. Alignment takes two steps: SetAlign turns a
 * target string into a stored angle, then Align sends that angle. SetAlign must therefore run
 * before Align, or Align sends the last stored angle, which starts at 0.
 */
using Aitex.Core.RT.Device;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;

namespace briteDor.Devices.EFEM
{
    public class AlignerServerModule : IServerModule
    {
        #region Properties
        /// <summary>
        /// 模块是否链接
        /// </summary>
        public bool IsLinkOk { get { return _aligner == null ? false : _aligner.Communication; } }
        /// <summary>
        /// 模块是否空闲
        /// </summary>
        public bool Busy { get { return _aligner.Busy; } }

        /// <summary>
        /// 设备正在动作中
        /// </summary>
        public bool Moving { get { return _aligner.Moving; } }

        /// <summary>
        /// 模块是否出错
        /// </summary>
        public bool Error { get { return _aligner.Error; } }
        /// <summary>
        /// 模块名称
        /// </summary>
        public string Name { get; set; }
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
        #endregion
        #region members
        /// <summary>
        /// Angle handed to the device by Align; only SetAlign writes it.
        /// </summary>
        private double _angle = 0;
        protected Aligner _aligner = null;
        #endregion
        #region Constructors and Destructor
        public AlignerServerModule(string name)
        {
            Name = name;
            // The lookup always uses the device name "Aligner", whatever name is passed. IsLinkOk
            // is the only member that checks for a null result.
            _aligner = DEVICE.GetDevice<Aligner>("Aligner");
        }
        #endregion
        #region IServerModule

        /// <summary>
        /// 返回底层设备控制类
        /// </summary>
        /// <returns></returns>
        public MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.Aligner GetDevice()
        {
            return _aligner;
        }

        public bool Init(out string reason)
        {
            return _aligner.Init(out reason);
        }
        public bool Home(out string reason)
        {
            return _aligner.Home(out reason);
        }

        public bool Align(out string reason)
        {
            return _aligner.Align(_angle, out reason);
        }
        #endregion
        #region Extend Method
        /// <summary>
        /// Sets the align.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="reason">The reason.</param>
        /// <returns>System.Boolean.</returns>
        public bool SetAlign(string target, out string reason)
        {
            reason = string.Empty;
            // Targets beginning with P1 to P4, LLA or LLB all select angle 0.
            if (target.StartsWith("P1"))
                _angle = 0;
            else if (target.StartsWith("P2"))
                _angle = 0;
            else if (target.StartsWith("P3"))
                _angle = 0;
            else if (target.StartsWith("P4"))
                _angle = 0;
            else if (target.StartsWith("LLA"))
                _angle = 0;
            else if (target.StartsWith("LLB"))
            {
                _angle = 0;
            }
            else
            {
                // Any other target is read as a number once every "D" is removed, e.g. "D90" gives
                // 90 and "45.5" gives 45.5.
                target = target.Replace("D", "");
                // On a failed parse TryParse leaves _angle at 0 and the method returns false, so a
                // rejected target still overwrites the previous angle.
                if (!double.TryParse(target, out _angle))
                    return false;
            }
            return true;
        }
        #endregion
    }
}
