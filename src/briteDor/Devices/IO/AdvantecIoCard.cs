/*
 * Connects Advantech digital I/O hardware to the shared I/O buffer. Initialize registers the
 * card's block layout and I/O map in the buffer, reads the configured type through SetParameter to
 * decide which card object exists, and then creates a periodic job. On each tick, OnTimer copies
 * digital inputs from the card into the buffer for every DI block and writes every DO block from
 * the buffer back to the card. IOCard wraps one Advantech device and moves bits port by port,
 * eight bits per port.
 */
using System;
using System.Collections.Generic;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using Automation.BDaq;
using Caliburn.Micro;
using MECF.Framework.RT.Core.IoProviders;

namespace briteDor.Devices.IO
{
    /// <summary>
    /// Card for ADVANTEC STATION
    /// </summary>
    public class AdvantecIoCard : IoProvider
    {
        /// <summary>
        /// SetParameter creates at most one of these three card fields, chosen by _type; the others
        /// stay null.
        /// </summary>
        private DICard _diCard = null;
        private DOCard _doCard = null;
        private IOCard _ioCard = null;

        /// <summary>
        /// Holds "di", "do" or "dio" from configuration, and ReadDi and WriteDo branch on it; any
        /// other value makes ReadDi return null and WriteDo do nothing.
        /// </summary>
        private string _type;

        /// <summary>
        /// Set parameter of provider monitor
        /// </summary>
        /// <param name="nodeParameter"></param>
        protected override void SetParameter(System.Xml.XmlElement nodeParameter)
        {
            string name = nodeParameter.GetAttribute("name");
            // int.Parse throws when device_id or port is missing or not numeric, even for a type
            // that does not use that value.
            int deviceID = int.Parse(nodeParameter.GetAttribute("device_id"));
            _type = nodeParameter.GetAttribute("type");
            string description = nodeParameter.GetAttribute("description");
            int port = int.Parse(nodeParameter.GetAttribute("port"));

            if (_type == "di")
            {
                _diCard = new DICard(name, deviceID);
                _diCard.Open();
            }
            else if (_type == "do")
            {
                _doCard = new DOCard(name, deviceID);
                _doCard.Open();
            }
            else if (_type == "dio")
            {
                // For "dio", the description attribute selects the device and port is the number
                // of 8-bit ports, so port 2 gives a 16-byte bit buffer; unlike the DI and DO
                // cards, no Open call is made here.
                _ioCard = new IOCard(description, port);
            }
        }

        /// <summary>
        /// Get the value from card
        /// </summary>
        /// <returns></returns>
        protected override bool OnTimer()
        {
            try
            {
                //read the DI
                foreach (IoBlockItem blockSection in _blockSections)
                {
                    if (blockSection.Type == IoType.DI)
                    {
                        // A null result, such as from a failed read, leaves the buffer's previous
                        // DI values in place.
                        bool[] di = ReadDi(blockSection.Offset, (int)blockSection.Size);
                        if (di != null)
                        {
                            _buffer.SetDiBuffer(_source, blockSection.Offset, di);
                        }
                    }
                }

                //write the control signal to card
                Dictionary<int, bool[]> buffers = _buffer.GetDoBuffer(_source);
                // Each dictionary entry is one DO block keyed by its offset, and its whole bool
                // array is sent to the card.
                if (buffers != null)
                {
                    foreach (var kv in buffers)
                    {
                        WriteDo(kv.Key, kv.Value);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception in reading or writing ends this tick; it is logged and Close runs,
                // which does nothing in this class.
                LOG.Write(e);
                Close();
            }
            // The job gets true even after an exception.
            return true;
        }
        /// <summary>
        /// Initialize thread and parameters
        /// </summary>
        /// <param name="module"></param>
        /// <param name="name"></param>
        /// <param name="lstBuffers"></param>
        /// <param name="buffer"></param>
        /// <param name="nodeParameter"></param>
        /// <param name="ioMappingPathFile"></param>
        public override void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer,
            System.Xml.XmlElement nodeParameter, Dictionary<int, string> ioMappingPathFile)
        {
            Module = module;
            Name = name;
            // The key "module.name" identifies this card's blocks, map and DI/DO data in the
            // shared buffer.
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;
            //initial buffer for this card
            buffer.SetBufferBlock(_source, lstBuffers);
            buffer.SetIoMap(_source, ioMappingPathFile);

            // SetParameter runs before the periodic job is created, so _type and the card object
            // are already set by the time OnTimer can run.
            SetParameter(nodeParameter);

            //update state
            State = IoProviderStateEnum.STATE_OK;

            _thread = new PeriodicJob(50, OnTimer, name, false, true);
        }

        /// <summary>
        /// Initialize thread and parameters
        /// </summary>
        /// <param name="module"></param>
        /// <param name="name"></param>
        /// <param name="lstBuffers"></param>
        /// <param name="buffer"></param>
        /// <param name="nodeParameter"></param>
        /// <param name="ioMappingPathFile"></param>
        /// <param name="ioModule"></param>
        public override void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer,
           System.Xml.XmlElement nodeParameter, string ioMappingPathFile, string ioModule)
        {
            Module = module;
            Name = name;
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;

            //initial buffer for this card
            buffer.SetBufferBlock(_source, lstBuffers);
            // This is the only difference from the other overload: the I/O map comes from a
            // mapping file path for ioModule, with 0 as the second argument, instead of from a
            // prepared dictionary.
            buffer.SetIoMapByModule(_source, 0, ioMappingPathFile, ioModule);

            SetParameter(nodeParameter);

            //update state
            State = IoProviderStateEnum.STATE_OK;

            _thread = new PeriodicJob(50, OnTimer, name, false, true);
        }

        /// <summary>
        /// open DA card
        /// </summary>
        protected override void Open()
        {

        }

        /// <summary>
        /// close DA card
        /// </summary>
        protected override void Close()
        {

        }

        /// <summary>
        /// read bit
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        protected override bool[] ReadDi(int offset, int size)
        {
            // The returned array starts at the card's first bit; offset is not used here, and the
            // caller places the array at the block's offset in the buffer.
            if (_type == "dio")
            {
                if (_ioCard == null)
                    return null;
                byte[] diBuf;
                if (!_ioCard.Read(out diBuf))
                    return null;
                bool[] result = new bool[size];
                // Requested bits beyond what the card returned stay false; for example, size 24
                // with a 16-byte buffer fills results 0 to 15 and leaves 16 to 23 false.
                for (int i = 0; i < size && i < diBuf.Length; i++)
                {
                    // Only a byte equal to 1 counts as on; any other value reads as off.
                    result[i] = (diBuf[i] == 1);
                }
                return result;
            }
            else if (_type == "di")
            {
                if (_diCard == null)
                    return null;
                var di = _diCard.DI;
                // An empty DI array is treated as no data, so the buffer keeps its previous
                // values.
                if (di == null || di.Length == 0)
                    return null;
                bool[] result = new bool[size];
                for (int i = 0; i < size && i < di.Length; i++)
                {
                    result[i] = (di[i] == 1);
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// read analog
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        protected override short[] ReadAi(int offset, int size)
        {
            return null;
        }

        /// <summary>
        /// write bit
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="buffer"></param>
        protected override void WriteDo(int offset, bool[] buffer)
        {
            if (_type == "dio")
            {
                if (_ioCard == null || buffer == null || buffer.Length == 0)
                    return;
                // Each bool becomes a byte 0 or 1, and the whole array goes to the card starting
                // at bit 0 whatever the offset.
                _ioCard.Write(Array.ConvertAll(buffer, x => x == false ? (byte)0 : (byte)1));
            }
            else if (_type == "do")
            {
                if (_type != "do" || _doCard == null || buffer == null || buffer.Length == 0)
                    return;
                _doCard.Write(Array.ConvertAll(buffer, x => x == false ? (byte)0 : (byte)1));
            }
        }

        /// <summary>
        /// write analog
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="buffer"></param>
        protected override void WriteAo(int offset, short[] buffer)
        {
        }
    }

    /// <summary>
    /// Binds an InstantDiCtrl and an InstantDoCtrl to the same device; bit index k maps to port k /
    /// 8 and bit k % 8, so index 10 is port 1, bit 2.
    /// </summary>
    public class IOCard
    {
        private int _portCount;

        /// <summary>
        /// If selecting the device throws, init is set false but the object is still built; Read
        /// and Write check each controller's Initialized flag before touching hardware.
        /// </summary>
        public IOCard(string deviceNum, int port)
        {
            try
            {
                _diCtrl.SelectedDevice = new DeviceInformation(deviceNum);
                _doCtrl.SelectedDevice = new DeviceInformation(deviceNum);
                init = true;
                LOG.Write("IO Card selected");
            }
            catch (Exception)
            {
                init = false;
            }
            cardName = _diCtrl.SelectedDevice.Description;
            _portCount = port;
            _buff = new byte[_portCount * 8];
        }

        public string Name { get; set; }

        public bool Init { get => init; }

        public string CardName { get => cardName; }

        public bool Write(byte[] buffer)
        {
            if (!_doCtrl.Initialized)
                return false;

            ErrorCode ret = ErrorCode.Success;
            // Both loop conditions test ret, so writing stops at the first non-success code; bits
            // past the end of a shorter buffer are skipped, so with 2 ports and a 10-byte buffer
            // only indices 0 to 9 are written.
            for(int m = 0; m < _portCount && ret == ErrorCode.Success; m++)
            {
                for (int n = 0; n < 8 && ret == ErrorCode.Success; n++)
                {
                    if ((m * 8 + n) < buffer.Length)
                        ret = _doCtrl.WriteBit(m, n, buffer[m * 8 + n]); // 0 or 1
                    // _trigError is a rising-edge trigger shared by Read and Write, so a
                    // persisting error is logged once when it appears rather than on every tick.
                    _trigError.CLK = ret != ErrorCode.Success;
                    if (_trigError.Q)
                    {
                        LOG.Write($"{Name} : write error: {ret}");
                        break;
                    }
                }
            }
            _trigError.CLK = ret != ErrorCode.Success;
            if (_trigError.Q)
                LOG.Write("Write DO failed.");

            return ret == ErrorCode.Success;
        }

        public bool Read(out byte[] buffer)
        {
            if (!_diCtrl.Initialized)
            {
                LOG.Write(Name + " : not initialized");
                buffer = null;
                return false;
            }
            ErrorCode ret = ErrorCode.Success;
            // Reading stops at the first failing bit, and the bits read before it remain in _buff.
            for (int i = 0; i < _portCount && ret == ErrorCode.Success; i++)
            {
                for (int j = 0; j < 8 && ret == ErrorCode.Success; j++)
                {
                    byte tmp = 0;
                    ret = _diCtrl.ReadBit(i, j, out tmp);
                    _buff[i * 8 + j] = tmp; // 0 or 1
                    _trigError.CLK = ret != ErrorCode.Success;
                    if (_trigError.Q)
                    {
                        LOG.Write($"{Name} : read error: {ret}");
                        break;
                    }
                }
            }
            // The error trigger's state, not ret directly, decides whether this read is reported
            // as failed.
            if (_trigError.M)
            {
                buffer = null;
                return false;
            }
            // The caller receives the internal _buff array itself, which the next Read overwrites.
            buffer = _buff;
            return true;
        }

        public void Disp()
        {
            _doCtrl.Cleanup();
            _diCtrl.Cleanup();

            _doCtrl.Dispose();
            _diCtrl.Dispose();
        }

        private byte[] _buff = null;

        private R_TRIG _trigError = new R_TRIG();

        private InstantDoCtrl _doCtrl = new InstantDoCtrl();
        private InstantDiCtrl _diCtrl = new InstantDiCtrl();
        private bool init = false;
        private string cardName = "N/A";
    }
}
