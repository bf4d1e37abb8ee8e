// 替身: 外部框架 Aitex.Core.RT.IOCore (IO, DIAccessor, DOAccessor) 与 MECF.Framework.Common.IOCore (IoProviderManager, NotifiableIoItem) 的替代实现
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aitex.Core.RT.Log;
using MECF.Framework.RT.Core.IoProviders;

namespace Aitex.Core.RT.IOCore
{
    /// <summary>一个数字 IO 点: IO 映像中的一位</summary>
    public abstract class IoAccessor
    {
        protected readonly bool[] _bits;
        protected readonly int _pos;

        internal IoAccessor(string name, int index, string description, string addr, bool[] bits, int pos)
        {
            Name = name;
            Index = index;
            Description = description;
            Addr = addr;
            _bits = bits;
            _pos = pos;
        }

        public string Name { get; }
        public int Index { get; }
        public string Description { get; }
        public string Addr { get; }
        public bool Value => _bits[_pos];
    }

    /// <summary>一个数字输入点: 读 IO 映像中提供者写入的位</summary>
    public class DIAccessor : IoAccessor
    {
        internal DIAccessor(string name, int index, string description, string addr, bool[] bits, int pos)
            : base(name, index, description, addr, bits, pos)
        {
        }
    }

    /// <summary>一个数字输出点: 写入 IO 映像, 由提供者周期送出</summary>
    public class DOAccessor : IoAccessor
    {
        internal DOAccessor(string name, int index, string description, string addr, bool[] bits, int pos)
            : base(name, index, description, addr, bits, pos)
        {
        }

        public bool SetValue(bool value, out string reason)
        {
            reason = string.Empty;
            _bits[_pos] = value;
            return true;
        }
    }

    /// <summary>IO 映像: IO 名 -> 访问器, 按来源 (module.name) 分列</summary>
    public static class IO
    {
        static readonly Dictionary<string, DIAccessor> _di = new Dictionary<string, DIAccessor>();
        static readonly Dictionary<string, DOAccessor> _do = new Dictionary<string, DOAccessor>();
        static readonly Dictionary<string, List<DIAccessor>> _diBySource = new Dictionary<string, List<DIAccessor>>();
        static readonly Dictionary<string, List<DOAccessor>> _doBySource = new Dictionary<string, List<DOAccessor>>();

        public static List<DIAccessor> GetDiList(string source)
        {
            lock (_di)
                return _diBySource.TryGetValue(source, out var list) ? list.OrderBy(a => a.Index).ToList() : new List<DIAccessor>();
        }

        public static List<DOAccessor> GetDoList(string source)
        {
            lock (_di)
                return _doBySource.TryGetValue(source, out var list) ? list.OrderBy(a => a.Index).ToList() : new List<DOAccessor>();
        }

        /// <summary>按 IO 名取输入点, 没有时为 null</summary>
        public static DIAccessor GetDi(string name)
        {
            lock (_di)
                return _di.TryGetValue(name, out var a) ? a : null;
        }

        /// <summary>按 IO 名取输出点, 没有时为 null</summary>
        public static DOAccessor GetDo(string name)
        {
            lock (_di)
                return _do.TryGetValue(name, out var a) ? a : null;
        }

        internal static void Add(string source, DIAccessor accessor)
        {
            lock (_di)
            {
                _di[accessor.Name] = accessor;
                if (!_diBySource.ContainsKey(source))
                    _diBySource[source] = new List<DIAccessor>();
                _diBySource[source].Add(accessor);
            }
        }

        internal static void Add(string source, DOAccessor accessor)
        {
            lock (_di)
            {
                _do[accessor.Name] = accessor;
                if (!_doBySource.ContainsKey(source))
                    _doBySource[source] = new List<DOAccessor>();
                _doBySource[source].Add(accessor);
            }
        }
    }
}

namespace MECF.Framework.Common.IOCore
{
    public class NotifiableIoItem
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public string Description { get; set; }
        public bool BoolValue { get; set; }
        public string Address { get; set; }
    }

    /// <summary>
    /// 按 IoProviderConfig.xml 建立 IO 提供者 (类名反射自已加载的程序集), 各自的 IO 定义文件来自调用方的字典, 全部共用一个 IO 映像
    /// </summary>
    public class IoProviderManager
    {
        readonly IoBuffer _buffer = new IoBuffer();
        readonly List<IoProvider> _providers = new List<IoProvider>();

        /// <summary>
        /// 配置: &lt;IoProviders&gt;&lt;IoProvider module name class&gt;&lt;Parameter …/&gt;&lt;Blocks&gt;&lt;Block type offset size/&gt;…
        /// </summary>
        public void Initialize(string cfgXml, Dictionary<string, Dictionary<int, string>> ioMappingPathFile)
        {
            var doc = new XmlDocument();
            doc.Load(cfgXml.Replace('\\', '/'));
            foreach (XmlElement node in doc.SelectNodes("//IoProvider"))
            {
                string module = node.GetAttribute("module");
                string name = node.GetAttribute("name");
                string source = module + "." + name;
                if (!ioMappingPathFile.TryGetValue(source, out var files))
                {
                    LOG.Write($"IO provider {source} has no IO definition file, not started");
                    continue;
                }
                Type type = FindType(node.GetAttribute("class"));
                if (type == null)
                {
                    LOG.Write($"IO provider {source}: class {node.GetAttribute("class")} not found");
                    continue;
                }
                var blocks = new List<IoBlockItem>();
                foreach (XmlElement block in node.SelectNodes("Blocks/Block"))
                {
                    blocks.Add(new IoBlockItem
                    {
                        Type = (IoType)Enum.Parse(typeof(IoType), block.GetAttribute("type")),
                        Offset = int.Parse(block.GetAttribute("offset")),
                        Size = int.Parse(block.GetAttribute("size")),
                    });
                }
                var mapping = files.ToDictionary(kv => kv.Key, kv => kv.Value.Replace('\\', '/'));
                var provider = (IoProvider)Activator.CreateInstance(type);
                provider.Initialize(module, name, blocks, _buffer, (XmlElement)node.SelectSingleNode("Parameter"), mapping);
                _providers.Add(provider);
            }
            foreach (var provider in _providers)
                provider.Start();
        }

        static List<Type> _types = new List<Type>();

        /// <summary>在已加载的程序集中按全名 (其次按短名) 找类; 找不到时重新列一次已加载的程序集</summary>
        internal static Type FindType(string name)
        {
            lock (_types)
            {
                var type = Match(name);
                if (type != null)
                    return type;
                _types.Clear();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        _types.AddRange(assembly.GetTypes());
                    }
                    catch (System.Reflection.ReflectionTypeLoadException ex)
                    {
                        _types.AddRange(ex.Types.Where(t => t != null));
                    }
                }
                return Match(name);
            }
        }

        static Type Match(string name)
        {
            return _types.FirstOrDefault(t => t.FullName == name) ?? _types.FirstOrDefault(t => t.Name == name);
        }
    }
}
