// 替身: 外部框架 MECF.Framework.Common.Equipment (ModuleName, ModuleHelper) 的替代实现
using System;

namespace MECF.Framework.Common.Equipment
{
    /// <summary>
    /// 模块名: 各文件使用的写法都保留 (LP1/LoadPort1/Loadport1 为不同成员); 46 = Aligner, 82 = Robot (EfemEntity.GetInstallModules)
    /// </summary>
    public enum ModuleName
    {
        Aligner = 46,
        Robot = 82,
        System = 0,
        EFEM = 1,
        RT = 2,
        LP1 = 3,
        LP2 = 4,
        LP3 = 5,
        LP4 = 6,
        LP5 = 7,
        LP6 = 8,
        LP7 = 9,
        LP8 = 10,
        LP9 = 11,
        LP10 = 12,
        LoadPort1 = 13,
        LoadPort2 = 14,
        LoadPort3 = 15,
        LoadPort4 = 16,
        LoadPort5 = 17,
        LoadPort6 = 18,
        LoadPort7 = 19,
        LoadPort8 = 20,
        LoadPort9 = 21,
        LoadPort10 = 22,
        Loadport1 = 23,
        Loadport2 = 24,
        Loadport3 = 25,
        Loadport4 = 26,
        Loadport5 = 27,
        Loadport6 = 28,
        Loadport7 = 29,
        Loadport8 = 30,
        Loadport9 = 31,
        Loadport10 = 32,
        Robot1 = 33,
        Robot1UpperBlade = 34,
        Robot8RRAL = 35,
        RobotStage = 36,
        RobotChamber2 = 37,
        VMTransfer = 38,
        PA = 39,
        PreAligner = 40,
        Aligner1 = 41,
        Aligner2 = 42,
        Aligner_A = 43,
        Aligner_B = 44,
        Ctc01AlignerModule1 = 45,
        Ctc01AlignerModule2 = 47,
        Buffer = 48,
        FrontOpenBuffer = 49,
        CoolingBuffer1 = 50,
        CoolingBuffer2 = 51,
        CoolingBuffer_PMA = 52,
        CoolingBuffer_PMB = 53,
        FlipStn1 = 54,
        Flipper1 = 55,
        LL1 = 56,
        LL2 = 57,
        LLA = 58,
        LLB = 59,
        LL_PMA = 60,
        LL_PMB = 61,
        LoadLock1 = 62,
        LoadLock2 = 63,
        LoadLock3 = 64,
        LoadLock4 = 65,
        LoadLockA = 66,
        LoadLockB = 67,
        LoadLockC = 68,
        LoadLockD = 69,
        LoadLockE = 70,
        LoadLockF = 71,
        LoadLockG = 72,
        LoadLockH = 73,
        LoadLock1Inner = 74,
        LoadLock1Outer = 75,
        LoadLock2Inner = 76,
        LoadLock2Outer = 77,
        PM1 = 78,
        PM2 = 79,
        PMC = 80,
        DockHandler = 81,
        EquipmentFrontEndModule1 = 83,
        EquipmentFrontEndModule2 = 84,
    }

    public static class ModuleHelper
    {
        public static ModuleName Converter(this string module)
        {
            return (ModuleName)Enum.Parse(typeof(ModuleName), module);
        }

        static bool Is(ModuleName module, params string[] prefixes)
        {
            string name = module.ToString();
            foreach (var prefix in prefixes)
                if (name.StartsWith(prefix))
                    return true;
            return false;
        }

        public static bool IsLoadPort(this ModuleName module) => Is(module, "LP", "LoadPort", "Loadport");

        public static bool IsLoadLock(this ModuleName module) => Is(module, "LL", "LoadLock");

        public static bool IsAligner(this ModuleName module) => Is(module, "Aligner", "PreAligner", "PA", "Ctc01AlignerModule");

        public static bool IsCoolingBuffer(this ModuleName module) => Is(module, "CoolingBuffer");

        public static bool IsBuffer(this ModuleName module) => module == ModuleName.Buffer || module == ModuleName.FrontOpenBuffer;

        public static bool IsTurnOverStation(this ModuleName module) => Is(module, "FlipStn", "Flipper");

        public static bool IsEfemRobot(this ModuleName module) => module == ModuleName.Robot || Is(module, "Robot1", "Robot8RRAL", "RobotStage");

        public static bool IsTMRobot(this ModuleName module) => module == ModuleName.VMTransfer || module == ModuleName.RobotChamber2;

        public static bool IsPm(this ModuleName module) => Is(module, "PM");
    }
}
