// MsgHelper / EfemUnitName / SystemModule / MODULE: 上位机协议的单元字、模块名
using MECF.Framework.Common.Equipment;

namespace briteDor.Devices.EFEM.Task
{
    /// <summary>
    /// 上位机发来的单元字 (参数原样比较: Equals/StartsWith/EndsWith, 以及 switch 的 case)
    /// </summary>
    public static class MsgHelper
    {
        /// <summary>
        /// No comment needed beyond the class summary; the values below are matched as raw text.
        /// </summary>
        public const string ALL = "ALL";
        public const string SYSTEM = "SYSTEM";
        public const string ROB = "ROB";
        public const string ALIGN = "ALIGN";
        /// <summary>
        /// ALIGN is a prefix of ALIGN1 to ALIGN4, so a StartsWith test against ALIGN also accepts
        /// every numbered aligner; test the numbered ones first where they must be told apart.
        /// </summary>
        public const string ALIGN1 = "ALIGN1";
        public const string ALIGN2 = "ALIGN2";
        public const string ALIGN3 = "ALIGN3";
        public const string ALIGN4 = "ALIGN4";
        /// <summary>
        /// P1 is a prefix of P10, so a StartsWith test against P1 also accepts P10.
        /// </summary>
        public const string P1 = "P1";
        public const string P2 = "P2";
        public const string P3 = "P3";
        public const string P4 = "P4";
        public const string P5 = "P5";
        public const string P6 = "P6";
        public const string P7 = "P7";
        public const string P8 = "P8";
        public const string P9 = "P9";
        public const string P10 = "P10";
        /// <summary>
        /// LLLA and LLLB end with LLA and LLB, so an EndsWith test against LLA also accepts LLLA.
        /// </summary>
        public const string LLA = "LLA";
        public const string LLB = "LLB";
        public const string LLC = "LLC";
        public const string LLD = "LLD";
        public const string LLLA = "LLLA";
        public const string LLLB = "LLLB";
        public const string STOWER = "STOWER";
        public const string BUFFER = "BUFFER";
        /// <summary>
        /// ARM is a prefix of ARM1 to ARM3 in the same way.
        /// </summary>
        public const string ARM = "ARM";
        public const string ARM1 = "ARM1";
        public const string ARM2 = "ARM2";
        public const string ARM3 = "ARM3";
    }

    /// <summary>
    /// 单元名: 与 Args2Unit 的结果、EntityFactory 的键及设备名相同
    /// </summary>
    public static class EfemUnitName
    {
        /// <summary>
        /// These are mixed case, unlike the upper-case unit words in MsgHelper, so an exact compare
        /// between the two sets never matches.
        /// </summary>
        public const string System = "System";
        public const string Robot = "Robot";
        public const string Aligner = "Aligner";
    }

    public static class SystemModule
    {
        public const string Server = "Server";
    }

    /// <summary>
    /// 协议模块 → ModuleName (EfemEntity 的模块状态键为 System, Robot, Aligner, Loadport1..4, LoadLockA/B)
    /// </summary>
    public static class MODULE
    {
        /// <summary>
        /// Several protocol names share one ModuleName: ROBOT and AT1 both give Robot, and LL1 and
        /// LIA both give LoadLockA, so mapping a ModuleName back to a name here is not one-to-one.
        /// </summary>
        public static readonly ModuleName ALL = ModuleName.System;
        public static readonly ModuleName ROBOT = ModuleName.Robot;
        public static readonly ModuleName ATM = ModuleName.EFEM;
        public static readonly ModuleName AT1 = ModuleName.Robot;
        public static readonly ModuleName CP1 = ModuleName.CoolingBuffer1;
        public static readonly ModuleName CP2 = ModuleName.CoolingBuffer2;
        public static readonly ModuleName LL1 = ModuleName.LoadLockA;
        public static readonly ModuleName LL2 = ModuleName.LoadLockB;
        public static readonly ModuleName LIA = ModuleName.LoadLockA;
    }
}
