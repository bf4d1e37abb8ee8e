// 替身: 外部框架 MECF.Framework.RT.Core.IoProviders (IoProvider, IIoBuffer, IoBlockItem 等) 的替代实现
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace MECF.Framework.RT.Core.IoProviders
{
    public enum IoType
    {
        DI,
        DO,
        AI,
        AO,
    }

    public enum IoProviderStateEnum
    {
        NONE,
        INITIAL,
        CONNECTING,
        RUNNING,
        STATE_OK,
        DEINITIAL,
    }

    /// <summary>一个 IO 块: 类型, 起始偏移, 点数</summary>
    public class IoBlockItem
    {
        public IoType Type { get; set; }
        public int Offset { get; set; }
        public int Size { get; set; }
    }

    public interface IIoBuffer
    {
        void SetBufferBlock(string source, List<IoBlockItem> blocks);
        void SetIoMap(string source, Dictionary<int, string> ioMappingPathFile);
        void SetIoMapByModule(string source, int offset, string ioMappingPathFile, string ioModule);
        void SetDiBuffer(string source, int offset, bool[] data);
        void SetAiBuffer(string source, int offset, short[] data, int size);
        Dictionary<int, bool[]> GetDoBuffer(string source);
        Dictionary<int, short[]> GetAoBuffer(string source);
    }

    /// <summary>
    /// IO 映像: 每个来源 (module.name) 按块保存 DI/DO/AI/AO 数组; IO 定义文件里的点按 偏移+Index 落到块里, 生成 IO 名 -> 访问器
    /// </summary>
    public class IoBuffer : IIoBuffer
    {
        class Block
        {
            public IoBlockItem Item;
            public bool[] Bits;
            public short[] Words;
        }

        readonly Dictionary<string, List<Block>> _blocks = new Dictionary<string, List<Block>>();

        public void SetBufferBlock(string source, List<IoBlockItem> blocks)
        {
            lock (_blocks)
                _blocks[source] = blocks.Select(b => new Block
                {
                    Item = b,
                    Bits = b.Type == IoType.DI || b.Type == IoType.DO ? new bool[b.Size] : null,
                    Words = b.Type == IoType.AI || b.Type == IoType.AO ? new short[b.Size] : null,
                }).ToList();
        }

        public void SetIoMap(string source, Dictionary<int, string> ioMappingPathFile)
        {
            foreach (var kv in ioMappingPathFile)
                LoadMap(source, kv.Key, kv.Value, null);
        }

        public void SetIoMapByModule(string source, int offset, string ioMappingPathFile, string ioModule)
        {
            LoadMap(source, offset, ioMappingPathFile, ioModule);
        }

        public void SetDiBuffer(string source, int offset, bool[] data)
        {
            var block = Find(source, IoType.DI, offset);
            if (block == null)
                return;
            int start = offset - block.Item.Offset;
            Array.Copy(data, 0, block.Bits, start, Math.Min(data.Length, block.Bits.Length - start));
        }

        public void SetAiBuffer(string source, int offset, short[] data, int size)
        {
            var block = Find(source, IoType.AI, offset);
            if (block == null)
                return;
            int start = offset - block.Item.Offset;
            int count = size > 0 ? Math.Min(size, data.Length) : data.Length;
            Array.Copy(data, 0, block.Words, start, Math.Min(count, block.Words.Length - start));
        }

        public Dictionary<int, bool[]> GetDoBuffer(string source)
        {
            return Blocks(source, IoType.DO).ToDictionary(b => b.Item.Offset, b => (bool[])b.Bits.Clone());
        }

        public Dictionary<int, short[]> GetAoBuffer(string source)
        {
            return Blocks(source, IoType.AO).ToDictionary(b => b.Item.Offset, b => (short[])b.Words.Clone());
        }

        List<Block> Blocks(string source, IoType type)
        {
            lock (_blocks)
                return _blocks.TryGetValue(source, out var list) ? list.Where(b => b.Item.Type == type).ToList() : new List<Block>();
        }

        Block Find(string source, IoType type, int position)
        {
            return Blocks(source, type).FirstOrDefault(b => position >= b.Item.Offset && position < b.Item.Offset + b.Item.Size);
        }

        /// <summary>IO 定义文件: &lt;IO_DEFINE&gt;&lt;DI_ITEM&gt;&lt;Item Index Name Addr Description [Module]/&gt;…, 同样有 DO_ITEM</summary>
        void LoadMap(string source, int offset, string file, string ioModule)
        {
            var doc = new XmlDocument();
            doc.Load(file.Replace('\\', '/'));
            foreach (var type in new[] { IoType.DI, IoType.DO })
            {
                foreach (XmlElement item in doc.SelectNodes($"//{type}_ITEM/Item"))
                {
                    if (!string.IsNullOrEmpty(ioModule) && item.HasAttribute("Module") && item.GetAttribute("Module") != ioModule)
                        continue;
                    int index = int.Parse(item.GetAttribute("Index"));
                    string name = item.GetAttribute("Name");
                    var block = Find(source, type, offset + index);
                    if (block == null)
                    {
                        LOG.Write($"IO {name} of {source}: no {type} block holds position {offset + index}");
                        continue;
                    }
                    int pos = offset + index - block.Item.Offset;
                    string addr = item.GetAttribute("Addr");
                    string description = item.GetAttribute("Description");
                    if (type == IoType.DI)
                        IO.Add(source, new DIAccessor(name, index, description, addr, block.Bits, pos));
                    else
                        IO.Add(source, new DOAccessor(name, index, description, addr, block.Bits, pos));
                }
            }
        }
    }

    /// <summary>IO 提供者基类: 自己的线程 (PeriodicJob) 周期调用 OnTimer, 在 IO 映像与硬件间搬运数据</summary>
    public abstract class IoProvider
    {
        protected string _source;
        protected IIoBuffer _buffer;
        protected XmlElement _nodeParameter;
        protected List<IoBlockItem> _blockSections;
        protected PeriodicJob _thread;
        protected R_TRIG _trigError = new R_TRIG();

        public string Module { get; protected set; }
        public string Name { get; protected set; }
        public IoProviderStateEnum State { get; protected set; }

        public virtual void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, XmlElement nodeParameter, Dictionary<int, string> ioMappingPathFile)
        {
            Module = module;
            Name = name;
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;
            buffer.SetBufferBlock(_source, lstBuffers);
            buffer.SetIoMap(_source, ioMappingPathFile);
            SetParameter(nodeParameter);
            State = IoProviderStateEnum.INITIAL;
            _thread = new PeriodicJob(50, OnTimer, name, false);
        }

        public virtual void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, XmlElement nodeParameter, string ioMappingPathFile, string ioModule)
        {
            Module = module;
            Name = name;
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;
            buffer.SetBufferBlock(_source, lstBuffers);
            buffer.SetIoMapByModule(_source, 0, ioMappingPathFile, ioModule);
            SetParameter(nodeParameter);
            State = IoProviderStateEnum.INITIAL;
            _thread = new PeriodicJob(50, OnTimer, name, false);
        }

        public void Start()
        {
            _thread?.Start();
        }

        protected void SetState(IoProviderStateEnum state)
        {
            State = state;
        }

        protected abstract bool OnTimer();

        protected abstract void SetParameter(XmlElement nodeParameter);

        protected abstract void Open();

        protected abstract void Close();

        protected abstract bool[] ReadDi(int offset, int size);

        protected abstract short[] ReadAi(int offset, int size);

        protected abstract void WriteDo(int offset, bool[] buffer);

        protected abstract void WriteAo(int offset, short[] buffer);
    }
}
