/*
 * Drives the pre-aligner and the wafer ID reader through one fixed eight-step sequence: align to
 * the configured read angle, release, lift up, read the ID up to twice, then align to Notch,
 * release and lift up again. Start loads the timeouts and read angle from configuration and starts
 * the base Runner. Monitor then gives each step an action, a completion check and a timeout. The
 * AlignOption1 and AlignOption2 bits of Option decide which steps do real work, and skipped steps
 * return true at once. The _alignedForReadID flag, set during the first phase, decides whether the
 * final phase repeats the alignment.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using briteDor.Devices.PA;
using briteDor.FSM;
using briteDor.tool;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.OcrReaders;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using System;

namespace briteDor.Modules.EFEMs.Routine
{

    /// <summary>
    /// Option and Notch are read by the step methods while Monitor runs, so they must be set before
    /// Start is called.
    /// </summary>
    public class AlignRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Step identifiers handed to Runner; Monitor lists them in this same declaration order.
        /// </summary>
        public enum AlignStep
        {
            AlignWafer,
            ReleaseAligner,
            AlignerMoveUp,
            ReadWaferID,
            ReadWaferID1,
            AlignWafer1,
            ReleaseAligner1,
            AlignerMoveUp1,
        }

        private PreAligner aligner;
        /// <summary>
        /// Set as a side effect of NeedAlignForReadID during the first three steps and read later
        /// by NeedAlignToNotch, so the first phase must run before the second for the flag to
        /// describe the current run.
        /// </summary>
        private bool _alignedForReadID;

        /// <summary>
        /// Final target angle for the second alignment; it is compared with the read angle to
        /// decide whether that alignment can be skipped.
        /// </summary>
        public double Notch { get; set; }

        /// <summary>
        /// Bit flags: AlignOption1 enables the first ID read, AlignOption2 the second, and either
        /// one enables the first alignment phase.
        /// </summary>
        public MoveOption Option { get; set; }

        public bool VerifyAny { get; set; }
        public bool VerifyLaserMaker { get; set; }
        public string LaserMaker { get; set; }
        public bool VerifyT7Code { get; set; }
        public string T7Code { get; set; }

        private SCConfigItem _scAlignTimeout = null;
        private SCConfigItem _scReaderTimeout = null;
        private SCConfigItem _scReadLaserNotch = null;
        /// <summary>
        /// Timeouts in milliseconds, filled by Start from config values given in seconds.
        /// </summary>
        private int _timeoutAlign = 0;
        private int _timeoutReadID = 0;
        /// <summary>
        /// Angle the wafer is turned to for ID reading, taken from the integer value of the
        /// read-angle config item.
        /// </summary>
        private double _fReadLaserNotch = 0.0;

        private OcrReader widreader = null;

        /// <summary>
        /// Fetches the ID reader and aligner devices once; Start fetches the config items again, so
        /// each run uses the values current when it starts.
        /// </summary>
        public AlignRoutine()
            : base(ModuleName.Aligner)
        {
            Name = "Aligner";
            widreader = DEVICE.GetDevice<OcrReader>("WIDReader");
            _scAlignTimeout = SC.GetConfigItem("Aligner.TimeLimitForAlignWafer");
            _scReaderTimeout = SC.GetConfigItem("OcrReader.TimeLimitForWID");
            _scReadLaserNotch = SC.GetConfigItem("Aligner.AlignerReadAngle");
            aligner = DEVICE.GetDevice<PreAligner>("Aligner1");
            _alignedForReadID = false;
        }

        public RState Start(params object[] objs)
        {
            Reset();
            _scAlignTimeout = SC.GetConfigItem("Aligner.TimeLimitForAlignWafer");
            _scReaderTimeout = SC.GetConfigItem("OcrReader.TimeLimitForWID");
            _scReadLaserNotch = SC.GetConfigItem("Aligner.AlignerReadAngle");
            // Config holds seconds, so a limit of 30 becomes 30000 ms.
            _timeoutAlign = _scAlignTimeout.IntValue * 1000;
            _timeoutReadID = _scReaderTimeout.IntValue * 1000;
            // IntValue is used, so the angle is stored as a whole number even though the field is
            // a double.
            _fReadLaserNotch = _scReadLaserNotch.IntValue;

            return Runner.Start(ModuleName.Aligner, "aligner routine 开始");
        }

        public RState Monitor()
        {
            // Aligner 操作兼容单双刀操作

            Runner.Run(AlignStep.AlignWafer, AlignWafer, CheckAlignReady, _timeoutAlign)
                .Run(AlignStep.ReleaseAligner, ReleaseAlign, CheckAlignReady, _timeoutAlign)
                .Run(AlignStep.AlignerMoveUp, AlignerMoveUp, CheckAlignReady, _timeoutAlign)
                .Run(AlignStep.ReadWaferID, ReadWafer1, Check1WIDReader, _timeoutReadID)
                .Run(AlignStep.ReadWaferID1, ReadWafer2, Check2WIDReader, _timeoutReadID)
                .Run(AlignStep.AlignWafer1, AlignWafer1, CheckAlignReady1, _timeoutAlign)
                .Run(AlignStep.ReleaseAligner1, ReleaseAlign1, CheckAlignReady1, _timeoutAlign)
                .End(AlignStep.AlignerMoveUp1, AlignerMoveUp1, CheckAlignReady1, _timeoutAlign);

            return Runner.Status;
        }

        /// <summary>
        /// Second ID read, done only when AlignOption2 is set; it passes false to Read where
        /// ReadWafer1 passes true, and the err text is not logged.
        /// </summary>
        bool ReadWafer2()
        {
            //双刀操作（不检测下表面wafer id reader）
            if (((int)Option & (int)MoveOption.AlignOption2) == (int)MoveOption.AlignOption2)
            {
                var isSuccess = widreader.Read(false, out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "wafer id reader操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "wafer id reader操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Completion check for the first read: it is done when the reader is no longer busy, or at
        /// once when AlignOption1 is clear.
        /// </summary>
        bool Check1WIDReader()
        {
            if (((int)Option & (int)MoveOption.AlignOption1) == (int)MoveOption.AlignOption1)
            {
                 if (!widreader.Busy)
                {
                    LogObject.Info(Name, "ID Reader 设备不再busy");
                    return true;
                }
                else
                {
                    LogObject.Info(Name, "ID Reader 设备仍busy");
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Same check as Check1WIDReader, gated on AlignOption2 instead.
        /// </summary>
        bool Check2WIDReader()
        {
            if (((int)Option & (int)MoveOption.AlignOption2) == (int)MoveOption.AlignOption2)
            {
                if (!widreader.Busy)
                {
                    LogObject.Info(Name, "ID Reader 设备不再busy");
                    return true;
                }
                else
                {
                    LogObject.Info(Name, "ID Reader 设备仍busy");
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// First ID read, done only when AlignOption1 is set; returning false reports the step as
        /// failed to Runner.
        /// </summary>
        bool ReadWafer1()
        {
            //单刀和双刀（不检测下表面wafer id reader）
            if (((int)Option & (int)MoveOption.AlignOption1) == (int)MoveOption.AlignOption1)
            {
                var isSuccess = widreader.Read(true, out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "wafer id reader操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "wafer id reader操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Lifts the aligner after the first alignment; like every first-phase step it calls
        /// NeedAlignForReadID, which also refreshes _alignedForReadID.
        /// </summary>
        bool AlignerMoveUp()
        {
            if (NeedAlignForReadID())
                {
                var isSuccess = aligner.LiftUp(out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "align MoveUp操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "align MoveUp操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        bool ReleaseAlign()
        {
            if (NeedAlignForReadID())
            {
                // Both release steps pass Hand.AutoMapBlade2.
                var isSuccess = aligner.Release(Hand.AutoMapBlade2, out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "align Release操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "align Release操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Completion check shared by the three first-phase steps; it returns true at once when
        /// neither option bit is set.
        /// </summary>
        bool CheckAlignReady()
        {
            if (NeedAlignForReadID())
            {
                if (!aligner.Busy)
                {
                    LogObject.Info(Name, "align 设备不再busy");
                    return true;
                }
                else
                {
                    LogObject.Info(Name, "align 设备仍busy");
                    return false;
                }
            }
            else
                return true;
        }

        bool AlignWafer()
        {
            if (NeedAlignForReadID())
            {
                // Turns the wafer to the configured read angle rather than to Notch.
                var isSuccess = aligner.Align(_fReadLaserNotch, out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "align wafer操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "align wafer操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Second-phase steps run only when NeedAlignToNotch is true, so a wafer already at Notch
        /// after the read alignment is not turned twice.
        /// </summary>
        bool AlignerMoveUp1()
        {
            if (NeedAlignToNotch())
            {
                var isSuccess = aligner.LiftUp(out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "align1 MoveUp操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "align1 MoveUp操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        bool ReleaseAlign1()
        {
            if (NeedAlignToNotch())
            {
                var isSuccess = aligner.Release(Hand.AutoMapBlade2, out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "align1 Release操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "align1 Release操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        bool CheckAlignReady1()
        {
            if (NeedAlignToNotch())
            {
                if (!aligner.Busy)
                {
                    LogObject.Info(Name, "align1 设备不再busy");
                    return true;
                }
                else
                {
                    LogObject.Info(Name, "align1 设备仍busy");
                    return false;
                }
            }
            else
                return true;
        }

        bool AlignWafer1()
        {
            if (NeedAlignToNotch())
            {
                // Aligns to the requested Notch, which is the orientation the wafer has when the
                // routine ends.
                var isSuccess = aligner.Align(Notch, out string err);
                if (isSuccess)
                {
                    LogObject.Info(Name, "align1 wafer操作成功");
                    return true;
                }
                else
                {
                    LogObject.Error(Name, "align1 wafer操作失败");
                    return false;
                }
            }
            else
                return true;
        }

        public void Abort()
        {
        }

        /// <summary>
        /// True when no first alignment took place in this run, or when Notch differs from the read
        /// angle by more than 0.01. With read angle 90, a Notch of 90 skips the second phase and a
        /// Notch of 45 runs it; with no option bits set it always runs.
        /// </summary>
        bool NeedAlignToNotch()
        {
            return (!_alignedForReadID || Math.Abs(Notch - _fReadLaserNotch) > 0.01);
        }
        bool NeedAlignForReadID()
        {
            // Each bit is tested by masking, (Option & flag) == flag; the flag is written on every
            // call, so it follows the current Option.
            if (((int)Option & (int)MoveOption.AlignOption1) == (int)MoveOption.AlignOption1 || ((int)Option & (int)MoveOption.AlignOption2) == (int)MoveOption.AlignOption2)
            {
                _alignedForReadID = true;
                return true;
            }
            else
            {
                _alignedForReadID = false;
                return false;
            }
        }
    }
}
