/*
 * Exposes two aligner-related digital inputs as data items and derives an idle or expanded status
 * from one of them. The constructor resolves both inputs from the configuration node and registers
 * RobotChamber2 with the wafer manager. Initialize then publishes the values, and the other
 * lifecycle methods do nothing.
 */
using Aitex.Core.RT.Device;
using System;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Util;
using Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;

namespace briteDor.Devices.IODevices
{
    /// <summary>
    /// use for get data for aligner
    /// </summary>
    public class IoAligner : BaseDevice, IDevice
    {
        /// <summary>
        /// its enable then the robot to aligner will hoped
        /// </summary>
        private readonly DIAccessor _Robot2AlignerEnable;

        private readonly DIAccessor _RobotNotExtend;

        /// <summary>
        /// This is recomputed on every read: a true RobotNotExtend input gives Idle, and false
        /// gives Expanded.
        /// </summary>
        private IOAlignerStatus status => _RobotNotExtend.Value ? IOAlignerStatus.Idle : IOAlignerStatus.Expanded;
        public IoAligner(string module, System.Xml.XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _Robot2AlignerEnable = ParseDiNode("diRobot2AlignerEnable", node, ioModule);
            _RobotNotExtend = ParseDiNode("diRobotNotExtend", node, ioModule);
            Singleton<WaferManager>.Instance.SubscribeLocation(ModuleName.RobotChamber2, 1);
        }

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.Robot2AlignerEnable", () => _Robot2AlignerEnable.Value);
            DATA.Subscribe($"{Module}.{Name}.RobotNotExtend", () => _RobotNotExtend.Value);
            // Unlike the two inputs above, this key has no module prefix, so it is published as
            // "name.Status".
            DATA.Subscribe($"{Name}.Status", () => status.ToString());
            return true;
        }

        public void Monitor()
        {
        }

        public void Reset()
        {
        }

        public void Terminate()
        {
        }
    }
}
