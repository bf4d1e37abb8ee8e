/*
 * Gives the framework's robot base device a concrete form. The constructor passes module, name,
 * scRoot (default "Robot") and bladeCount (default 2) unchanged to the base. The overrides below
 * keep no state of their own: the wafer-state query answers with a fixed value and every action
 * handler reports false.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;

namespace briteDor.Modules.Robot
{
    public class RobotEntity : RobotBaseDevice
    {
        /// <summary>
        /// Adds no setup beyond the base constructor, so a caller that leaves out the last two
        /// arguments gets a two-blade device under "Robot".
        /// </summary>
        public RobotEntity(string module, string name, string scRoot = "Robot", int bladeCount = 2) : base(module, name, scRoot, bladeCount)
        {
        }

        /// <summary>
        /// The arm argument is not read; every arm gets default(RobotArmWaferStateEnum), the enum
        /// member whose underlying value is zero.
        /// </summary>
        public override RobotArmWaferStateEnum GetWaferState(RobotArmEnum arm)
        {
            return default(RobotArmWaferStateEnum);
        }

        /// <summary>
        /// Each f-prefixed override, from fClear through fStartUnGrip, ignores param, changes
        /// nothing and returns false, so whatever the base builds from these handlers sees the same
        /// false for every action.
        /// </summary>
        protected override bool fClear(object[] param)
        {
            return false;
        }

        protected override bool fError(object[] param)
        {
            return false;
        }

        protected override bool fReset(object[] param)
        {
            return false;
        }

        protected override bool fResetToReady(object[] param)
        {
            return false;
        }

        protected override bool fStartExtendForPick(object[] param)
        {
            return false;
        }

        protected override bool fStartExtendForPlace(object[] param)
        {
            return false;
        }

        protected override bool fStartGoTo(object[] param)
        {
            return false;
        }

        protected override bool fStartGrip(object[] param)
        {
            return false;
        }

        protected override bool fStartInit(object[] param)
        {
            return false;
        }

        protected override bool fStartMapWafer(object[] param)
        {
            return false;
        }

        protected override bool fStartPickWafer(object[] param)
        {
            return false;
        }

        protected override bool fStartPlaceWafer(object[] param)
        {
            return false;
        }

        protected override bool fStartReadData(object[] param)
        {
            return false;
        }

        protected override bool fStartRetractFromPick(object[] param)
        {
            return false;
        }

        protected override bool fStartRetractFromPlace(object[] param)
        {
            return false;
        }

        protected override bool fStartSetParameters(object[] param)
        {
            return false;
        }

        protected override bool fStartSwapWafer(object[] param)
        {
            return false;
        }

        protected override bool fStartTransferWafer(object[] param)
        {
            return false;
        }

        protected override bool fStartUnGrip(object[] param)
        {
            return false;
        }
    }
}
