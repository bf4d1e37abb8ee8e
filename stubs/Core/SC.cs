// 替身: 外部框架 Aitex.Core.RT.SCCore (SC, SCConfigItem, SystemConfigManager) 的替代实现: 从 .sccfg (XML) 读取带默认值的配置项
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aitex.Core.RT.SCCore
{
    public class SCConfigItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        public string Default { get; set; }
        public object Value { get; set; }

        public string PathName => string.IsNullOrEmpty(Path) ? Name : Path + "." + Name;

        public int IntValue => Convert.ToInt32(Value);
        public bool BoolValue => Convert.ToBoolean(Value);
        public double DoubleValue => Convert.ToDouble(Value, CultureInfo.InvariantCulture);
        public string StringValue => Convert.ToString(Value, CultureInfo.InvariantCulture);

        /// <summary>按配置项类型转换后赋值</summary>
        public bool SetValue(object value)
        {
            try
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                switch (Type)
                {
                    case "Integer":
                        Value = value is int ? value : int.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "Bool":
                        Value = value is bool ? value : bool.Parse(text);
                        break;
                    case "Double":
                        Value = value is double ? value : double.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    default:
                        Value = text;
                        break;
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public static class SC
    {
        static readonly Dictionary<string, SCConfigItem> _items = new Dictionary<string, SCConfigItem>();

        internal static void Load(IEnumerable<SCConfigItem> items)
        {
            lock (_items)
            {
                _items.Clear();
                foreach (var item in items)
                    _items[item.PathName] = item;
            }
        }

        public static bool ContainsItem(string name)
        {
            lock (_items)
                return _items.ContainsKey(name);
        }

        public static SCConfigItem GetConfigItem(string name)
        {
            lock (_items)
            {
                if (_items.TryGetValue(name, out var item))
                    return item;
            }
            Aitex.Core.RT.Log.LOG.Write($"SC item {name} not defined");
            return null;
        }

        public static T GetValue<T>(string name)
        {
            var item = GetConfigItem(name);
            if (item == null || item.Value == null)
                return default(T);
            return (T)Convert.ChangeType(item.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string GetStringValue(string name)
        {
            return GetConfigItem(name)?.StringValue;
        }

        /// <summary>值的类型须与配置项类型对应 (Integer 为 int, Bool 为 bool), 否则报错; 文本用 SetItemValueFromString</summary>
        public static void SetItemValue(string name, object value)
        {
            var item = GetConfigItem(name);
            if (item != null && (item.Type == "Integer" && !(value is int) || item.Type == "Bool" && !(value is bool)))
                throw new InvalidCastException($"{name} is {item.Type}, not {value?.GetType().Name}");
            item?.SetValue(value);
        }

        public static void SetItemValueFromString(string name, string value)
        {
            GetConfigItem(name)?.SetValue(value);
        }

        public static List<SCConfigItem> GetItemList()
        {
            lock (_items)
                return _items.Values.ToList();
        }
    }

    /// <summary>
    /// 读取配置文件: &lt;configs name="路径"&gt; 可嵌套, &lt;config name type default .../&gt; 为配置项
    /// </summary>
    public class SystemConfigManager
    {
        public void Initialize(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file.Replace('\\', '/'));
            var items = new List<SCConfigItem>();
            Read(doc.DocumentElement, "", items);
            SC.Load(items);
        }

        static void Read(XmlElement parent, string path, List<SCConfigItem> items)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (!(node is XmlElement element))
                    continue;
                string name = element.GetAttribute("name");
                if (element.Name == "configs")
                {
                    Read(element, string.IsNullOrEmpty(path) ? name : path + "." + name, items);
                    continue;
                }
                var item = new SCConfigItem
                {
                    Name = name,
                    Path = path,
                    Type = element.GetAttribute("type"),
                    Description = element.GetAttribute("description"),
                    Unit = element.GetAttribute("unit"),
                    Min = element.GetAttribute("min"),
                    Max = element.GetAttribute("max"),
                    Default = element.GetAttribute("default"),
                };
                item.SetValue(element.HasAttribute("value") ? element.GetAttribute("value") : item.Default);
                items.Add(item);
            }
        }
    }
}
