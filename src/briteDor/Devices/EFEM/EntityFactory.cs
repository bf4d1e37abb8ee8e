/*
 * Builds one server module per named EFEM unit when the singleton is constructed and hands them
 * out by module name. It returns null for empty or unmapped names and for load ports beyond the
 * configured count. Modules are created once and shared, so every caller asking for the same name
 * gets the same object.
 */
namespace briteDor.Devices.EFEM
{
    public class EntityFactory
    {
        /// <summary>
        /// Shared instance from the framework singleton; constructing it runs the constructor
        /// below, which looks up every device.
        /// </summary>
        public static EntityFactory Instance => Aitex.Core.Util.Singleton<EntityFactory>.Instance;

        SystemServerModule _system = null;
        AlignerServerModule _aligner = null;
        RobotServerModule _robot = null;
        LoadPortServerModule _loadportA = null;
        LoadPortServerModule _loadportB = null;
        LoadPortServerModule _loadportC = null;
        LoadPortServerModule _loadportD = null;
        LoadPortServerModule _loadportE = null;
        LoadPortServerModule _loadportF = null;
        LoadPortServerModule _loadportG = null;
        LoadPortServerModule _loadportH = null;
        LoadPortServerModule _loadportI = null;
        LoadPortServerModule _loadportJ = null;
        BufferServerModule _buffer1 = null;
        BufferServerModule _buffer2 = null;
        /// <summary>
        /// Aligner1 and Aligner2 are built as BufferServerModule, which moves by wafer size instead
        /// of an angle.
        /// </summary>
        BufferServerModule _aligner1 = null;
        BufferServerModule _aligner2 = null;
        /// <summary>
        /// 实例化 <see cref="EntityFactory"/> 类
        /// 
        /// </summary>
        public EntityFactory()
        {
            // All modules, including all ten load ports, are created regardless of
            // LoadPortQuantity; that count is applied only in GetEntity.
            _system = new SystemServerModule("System");
            _aligner = new AlignerServerModule("Aligner");
            _robot = new RobotServerModule("Robot");
            _loadportA = new LoadPortServerModule("LP1");
            _loadportB = new LoadPortServerModule("LP2");
            _loadportC = new LoadPortServerModule("LP3");
            _loadportD = new LoadPortServerModule("LP4");
            _loadportE = new LoadPortServerModule("LP5");
            _loadportF = new LoadPortServerModule("LP6");
            _loadportG = new LoadPortServerModule("LP7");
            _loadportH = new LoadPortServerModule("LP8");
            _loadportI = new LoadPortServerModule("LP9");
            _loadportJ = new LoadPortServerModule("LP10");
            _aligner1 = new BufferServerModule("Aligner1");
            _aligner2 = new BufferServerModule("Aligner2");
            _buffer1 = new BufferServerModule("CoolingBuffer1");
            _buffer2 = new BufferServerModule("CoolingBuffer2");
        }

        /// <summary>
        /// 获取指定模块的 <see cref="IServerModule" /> 对象
        /// </summary>
        /// <param name="name">模块ID</param>
        /// <returns></returns>
        public IServerModule GetEntity(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Enum.Parse throws for a name that is not a ModuleName member, so only names known to
            // that enum reach the switch.
            if (MECF.Framework.Common.Equipment.ModuleHelper.IsLoadPort((MECF.Framework.Common.Equipment.ModuleName)System.Enum.Parse(typeof(MECF.Framework.Common.Equipment.ModuleName), name)))
            {
                // Takes the first number without a leading zero from the name, e.g. "LP10" gives
                // 10; with LoadPortQuantity 4, "LP5" returns null here.
                int portNumber = int.Parse(new System.Text.RegularExpressions.Regex(@"[1-9]\d*").Match(name).ToString());
                if (portNumber > Aitex.Core.Util.Singleton<Aitex.Core.RT.Device.DeviceDefineManager>.Instance.GetValue<int>("LoadPortQuantity"))
                    return null;
            }
            switch (name)
            {
                case "Aligner":
                    return _aligner;
                case "Aligner1":
                    return _aligner1;
                case "Aligner2":
                    return _aligner2;
                // Aligner3 and Aligner4 resolve to the same objects as Aligner1 and Aligner2.
                case "Aligner3":
                    return _aligner1;
                case "Aligner4":
                    return _aligner2;
                case "CoolingBuffer1":
                    return _buffer1;
                case "CoolingBuffer2":
                    return _buffer2;
                case "LP1":
                    return _loadportA;
                case "LP10":
                    return _loadportJ;
                case "LP2":
                    return _loadportB;
                case "LP3":
                    return _loadportC;
                case "LP4":
                    return _loadportD;
                case "LP5":
                    return _loadportE;
                case "LP6":
                    return _loadportF;
                case "LP7":
                    return _loadportG;
                case "LP8":
                    return _loadportH;
                case "LP9":
                    return _loadportI;
                case "Robot":
                    return _robot;
                case "System":
                    return _system;
            }
            // Any ModuleName without a case above ends here as null.
            return null;
        }
    }
}
