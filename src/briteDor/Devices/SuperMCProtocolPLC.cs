/*
 * Polls a Mitsubishi PLC over the MC protocol (binary 3E frame) and mirrors its bit and word
 * devices into the shared IO buffer. Initialize registers the blocks, reads the XML parameters and
 * creates a 50 ms periodic job. The job's first tick opens the socket, and each later tick in
 * RUNNING state reads every DI and AI block into the buffer, then writes the buffer's AO and DO
 * contents back to the PLC. Requests larger than perIoLength points are split into chunks. Each
 * chunk goes through a Do* method that fills the shared header, command and byte buffers, sends
 * one frame and parses its reply before the next chunk starts. SetDemandReadWrite briefly switches
 * how AI and AO blocks are handled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.Util;
using briteDor.tool;
using MECF.Framework.RT.Core.IoProviders;
using static MECF.Framework.RT.Core.IoProviders.MCProtocol;
using MECF.Framework.RT.Core.IoProviders.Mitsubishis;

namespace briteDor.Devices
{
    public class SuperMCProtocolPLC : IoProvider
    {
        /// <summary>
        /// Request and reply frames, 2048 bytes each, allocated by Open. Every Do* method builds
        /// its request in _bufferOut and reads the reply into _bufferIn, so only one request can be
        /// in flight at a time.
        /// </summary>
        private byte[] _bufferIn;
        private byte[] _bufferOut;
        /// <summary>
        /// Templates created by Open and changed before each request. Every Do* method sets device
        /// code, command, subcommand, address, point count and request data length itself, so
        /// nothing carries over from the previous request.
        /// </summary>
        private MC_COMMAND_HEADER _header;
        private MC_BATCH_COMMAND _batchCommand = null;
        private MCSocket _socket = null;
        /// <summary>
        /// Defaults only; SetParameter overwrites them.
        /// </summary>
        private string _ip = "127.0.0.1";
        private string _localIp = "127.0.0.1";
        private int _port = 6731;
        private int _networkId = 101;
        private int _stationId = 102;
        /// <summary>
        /// True only inside the 500 ms window of SetDemandReadWrite. While set, OnTimer reads each
        /// AI block whole and writes all AO buffers at once.
        /// </summary>
        private bool inDemanding = false;
        /// <summary>
        /// Read from XML, and 0 when the attribute is missing or not a number. The demandAo pair
        /// picks the AO block whose leading words OnTimer holds back outside demand mode.
        /// </summary>
        private int demandAiFrom = 0;
        private int demandAiSize = 0;
        private int demandAoFrom = 0;
        private int demandAoSize = 0;
        /// <summary>
        /// When non-null outside demand mode, its first AI entry is read in place of each
        /// configured AI block.
        /// </summary>
        private List<IoBlockItem> _blockSectionsDemand;


        /// <summary>
        /// Device names that MelsecElement.ChooseMelsecElement turns into the binary device code
        /// for each request.
        /// </summary>
        private string aiStoragename = "R";
        private string aoStoragename = "R";
        private string diStoragename = "M";
        private string doStoragename = "M";
        /// <summary>
        /// Largest point count sent in one request. Bigger reads and writes are cut into chunks of
        /// this size plus a remainder.
        /// </summary>
        private int perIoLength = 960;
        /// <summary>
        /// Added to DI and DO addresses before chunking. aiStartOffset and aoStartOffset are not
        /// applied by ReadAi or WriteAo.
        /// </summary>
        private int diStartOffset = 0;
        private int doStartOffset = 0;
        private int aiStartOffset = 0;
        private int aoStartOffset = 0;

        /// <summary>
        /// Each per-type stopwatch is started and stopped around every block of its type, so it
        /// adds up all blocks of one tick before being reset. The span fields hold the last tick's
        /// totals in milliseconds.
        /// </summary>
        Stopwatch stopwatchDi = new Stopwatch();
        Stopwatch stopwatchDo = new Stopwatch();
        Stopwatch stopwatchAi = new Stopwatch();
        Stopwatch stopwatchAo = new Stopwatch();
        Stopwatch stopwatchTotal = new Stopwatch();
        int communicationSpanDi;
        int communicationSpanDo;
        int communicationSpanAi;
        int communicationSpanAo;
        protected int communicationSpanTotal;

        /// <summary>
        /// Only registers the blocks and IO map with the buffer under the "module.name" key and
        /// prepares the job. No socket is opened here; the first OnTimer tick does that.
        /// </summary>
        public override void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, System.Xml.XmlElement nodeParameter, Dictionary<int, string> ioMappingPathFile)
        {
            this.Module = module;
            this.Name = name;
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;
            buffer.SetBufferBlock(_source, lstBuffers);
            buffer.SetIoMap(_source, ioMappingPathFile);
            // SetParameter throws if port, network_id or station_id is missing or not numeric.
            // Initialize then stops before the state and the job are set.
            SetParameter(nodeParameter);

            State = IoProviderStateEnum.INITIAL;
            _thread = new PeriodicJob(50, OnTimer, name, false);
        }

        /// <summary>
        /// One poll cycle. It returns true on every path; failures are logged and answered by a
        /// reconnect instead of ending the job.
        /// </summary>
        protected override bool OnTimer()
        {
            // if not set state, set it and try open port
            if (State == IoProviderStateEnum.INITIAL)
            {
                // Open ends with SetState(RUNNING). Later ticks then go straight to the read and
                // write pass below.
                SetState(IoProviderStateEnum.CONNECTING);
                Open();
            }

            if (State == IoProviderStateEnum.RUNNING)
            {
                try
                {
                    stopwatchTotal.Start();
                    // Only DI and AI blocks are read. DO and AO values are never read back; they
                    // go out from the buffer further down.
                    foreach (var blck in _blockSections)
                    {
                        if (blck.Type == IoType.DI)
                        {
                            stopwatchDi.Start();
                            var data = ReadDi(blck.Offset, (int)blck.Size);
                            // A null result means a chunk failed, and the buffer keeps its
                            // previous DI values.
                            if (data != null) _buffer.SetDiBuffer(_source, blck.Offset, data);
                            stopwatchDi.Stop();
                        }
                        else if (blck.Type == IoType.AI)
                        {
                            stopwatchAi.Start();
                            if (inDemanding)
                            {
                                //所有AI单次读取
                                var data = ReadAi(blck.Offset, (int)blck.Size);
                                if (data != null) _buffer.SetAiBuffer(_source, blck.Offset, data, 0);
                            }
                            else
                            {
                                // This branch runs once per AI block in _blockSections, and each
                                // run reads the same demand block.
                                if (_blockSectionsDemand != null)
                                {
                                    //定时读取运动数据，指定从offset开始，长度demandAiSize
                                    var block = _blockSectionsDemand.Find(x => x.Type == IoType.AI);
                                    if (block != null && demandAiSize > 0)
                                    {
                                        var data = ReadAi(block.Offset, (int)block.Size);
                                        // The data is stored at demandAiFrom and demandAiSize is
                                        // passed as the last argument, whereas whole-block reads
                                        // store at the block offset and pass 0.
                                        if (data != null) _buffer.SetAiBuffer(_source, demandAiFrom, data, demandAiSize);
                                    }
                                }
                                else
                                {
                                    var data = ReadAi(blck.Offset, (int)blck.Size);
                                    if (data != null) _buffer.SetAiBuffer(_source, blck.Offset, data, 0);
                                }
                            }
                            stopwatchAi.Stop();
                        }
                    }

                    // Captured after the loop, so these hold the summed time of all DI and all AI
                    // blocks.
                    communicationSpanDi = (int)stopwatchDi.ElapsedMilliseconds;
                    stopwatchDi.Reset();
                    communicationSpanAi = (int)stopwatchAi.ElapsedMilliseconds;
                    stopwatchAi.Reset();

                    //设备执行的命令通过AO发布到IO映射，把IO映射的数据通过AO发送
                    stopwatchAo.Start();
                    var bfAo = _buffer.GetAoBuffer(_source);
                    if (bfAo != null)
                    {
                        // In demand mode, AO goes out only when demandAoSize > 0. With the default
                        // of 0, nothing is written during the window.
                        if (inDemanding)
                        {
                            if(demandAoSize > 0)    //查看模块是否设置AO特殊写出模式
                            {
                                //所有AO通过buffer数据单次写出
                                foreach (var ao in bfAo) WriteAo(ao.Key, ao.Value);
                            }
                        }
                        else
                        {
                            //运动数据为定时写出，单独分离后，剩余的数据整合在IO映射里一次性写出
                            foreach (var ao in bfAo)
                            {
                                // The first demandAoSize words of this block are not sent.
                                // Example: demandAoFrom 0, demandAoSize 10, a 50-word block writes
                                // 40 words starting at address 10. With both values 0, the block
                                // at key 0 is written whole from 0.
                                if (ao.Key == demandAoFrom)
                                {
                                    var demandData = new short[ao.Value.Length - demandAoSize];
                                    Array.Copy(ao.Value, demandAoSize, demandData, 0, demandData.Length);

                                    WriteAo(demandAoFrom + demandAoSize, demandData);
                                }
                                else
                                {
                                    WriteAo(ao.Key, ao.Value);
                                }
                            }
                        }
                    }
                    stopwatchAo.Stop();
                    communicationSpanAo = (int)stopwatchAo.ElapsedMilliseconds;
                    stopwatchAo.Reset();

                    stopwatchDo.Start();
                    var bfDo = _buffer.GetDoBuffer(_source);
                    if (bfDo != null)
                    {
                        // Every DO block in the buffer is written each tick, whether or not it
                        // changed.
                        foreach (var item in bfDo) WriteDo(item.Key, item.Value);
                    }
                    stopwatchDo.Stop();
                    communicationSpanDo = (int)stopwatchDo.ElapsedMilliseconds;
                    stopwatchDo.Reset();
                    stopwatchTotal.Stop();
                    communicationSpanTotal = (int)stopwatchTotal.ElapsedMilliseconds;
                    stopwatchTotal.Reset();
                }
                catch (Exception e)
                {
                    // Any exception ends the rest of this tick, including pending writes. The
                    // timer thread sleeps 1 s before replacing the socket through Close and Open.
                    LOG.Write(string.Format("{0} {1}", Name, e));
                    Thread.Sleep(1000);
                    Close();
                    Open();
                }
            }

            // trigger error
            _trigError.CLK = State == IoProviderStateEnum.DEINITIAL;
            if (_trigError.Q)
                EV.PostMessage(Module, EventEnum.DefaultIOProviderError, _source + " error");

            return true;
        }

        protected override void SetParameter(System.Xml.XmlElement nodeParameter)
        {
            // XmlElement.GetAttribute returns an empty string for missing attributes, so the four
            // storage names below have no fallback here.
            var ip = nodeParameter.GetAttribute("ip");
            _localIp = nodeParameter.GetAttribute("localIp");
            var port = nodeParameter.GetAttribute("port");
            var networkId = nodeParameter.GetAttribute("network_id");
            var stationId = nodeParameter.GetAttribute("station_id");

            aiStoragename = nodeParameter.GetAttribute("aiStoragename");    //PLC中AI的数据类型
            aoStoragename = nodeParameter.GetAttribute("aoStoragename");    //PLC中AO的数据类型
            diStoragename = nodeParameter.GetAttribute("diStoragename");    //PLC中DI的数据类型
            doStoragename = nodeParameter.GetAttribute("doStoragename");    //PLC中DO的数据类型

            // TryParse leaves 0 on a missing or bad value, and 0 becomes 960.
            int.TryParse(nodeParameter.GetAttribute("perIoLength"), out perIoLength);
            perIoLength = perIoLength == 0 ? 960 : perIoLength; //PLC中对应的变量设定的单次读取长度

            int.TryParse(nodeParameter.GetAttribute("demandAiFrom"), out demandAiFrom);
            int.TryParse(nodeParameter.GetAttribute("demandAiSize"), out demandAiSize);
            int.TryParse(nodeParameter.GetAttribute("demandAoFrom"), out demandAoFrom);
            int.TryParse(nodeParameter.GetAttribute("demandAoSize"), out demandAoSize);

            // The start offsets are read only when present, otherwise they keep 0.
            if (nodeParameter.HasAttribute("diStartOffset")) int.TryParse(nodeParameter.GetAttribute("diStartOffset"), out diStartOffset);
            if (nodeParameter.HasAttribute("doStartOffset")) int.TryParse(nodeParameter.GetAttribute("doStartOffset"), out doStartOffset);


            // int.Parse throws on a missing or non-numeric value, unlike the TryParse calls above.
            _port = int.Parse(port);
            _ip = ip;
            _networkId = int.Parse(networkId);
            _stationId = int.Parse(stationId);
            // Published as 1 only when a socket exists and reports Connected, otherwise 0.
            DATA.Subscribe(Name + ".CommunicationStatus", () => _socket == null ? 0 : _socket.Connected ? 1 : 0);
            // The Reconnect operation runs the same Close and Open pair as the error path in
            // OnTimer.
            OP.Subscribe(Name + ".Reconnect", (string cmd, object[] args) =>
            {
                Close();
                Open(); return true;
            });
        }

        /// <summary>
        /// A new socket and new templates are created on every call, so a reconnect starts from
        /// fresh header and command values.
        /// </summary>
        protected override void Open()
        {
            _socket = new MCSocket();
            _header = new MC_COMMAND_HEADER()
            {
                ProtocolID = (byte)0x50,
                NetworkID = (byte)_networkId,
                StationID = (byte)_stationId,//id
                RequestIONumber = 0x3FF, //默认值
                RequestStationNumber = 0x0, //默认值
                RequestDataLen = 0, //后面会更改
                CPUMonitorTimer = (ushort)(MC_CPU_MONITOR_TIMER * 2) //默认值
            };

            // Read command and device code here are only placeholders; each Do* method sets its
            // own.
            _batchCommand = new MC_BATCH_COMMAND()
            {
                Command = (ushort)MC_COMMAND.Read,
                DeviceCode = (byte)0xA8,
                DevicePoints = 0x0, //字单位，后面设置
                HeadAddr = 0x0,
                Reserved = 0x0,
                SubCommand = 0x0
            };
            _bufferOut = new byte[2048];
            _bufferIn = new byte[2048];
            _socket.Open(_ip, _port, _localIp);

            // The state becomes RUNNING once _socket.Open returns, without a check here that it
            // connected.
            SetState(IoProviderStateEnum.RUNNING);
        }

        protected override void Close()
        {
            _socket.Close();
            // NONE matches neither branch of OnTimer, so polling stays idle until something calls
            // Open again.
            SetState(IoProviderStateEnum.NONE);
        }

        #region read and write

        /// <summary>
        /// Splits the read into perIoLength chunks. Example with perIoLength 960 and size 2000: two
        /// 960-bit reads at offset and offset+960, then 80 bits at offset+1920 copied to
        /// retData[1920].
        /// </summary>
        protected override bool[] ReadDi(int _offset, int size)
        {
            var offset = _offset + diStartOffset;
            var retData = new bool[size];

            int i = size / perIoLength;
            if (i < 1)
            {
                var data = DoReadDi(offset, size);
                if (data == null) return null;
                Array.Copy(data, 0, retData, 0, data.Length);
            }
            else
            {
                for (int j = 0; j < i; j++)
                {
                    var data = DoReadDi(j * perIoLength + offset, perIoLength);
                    // If any chunk fails, the whole result is null and no partial data reaches the
                    // buffer.
                    if (data == null) return null;
                    Array.Copy(data, 0, retData, j * perIoLength, data.Length);
                }
                if (size % perIoLength != 0)
                {
                    var data = DoReadDi(offset + perIoLength * i, size % perIoLength);
                    if (data == null) return null;
                    // size - size % perIoLength is where the remainder starts, equal to
                    // perIoLength * i.
                    Array.Copy(data, 0, retData, size - size % perIoLength, data.Length);
                }
            }
            return retData;
        }

        /// <summary>
        /// Blocks the calling thread for 500 ms while OnTimer runs in demand mode, and always
        /// returns true.
        /// </summary>
        public bool SetDemandReadWrite()
        {
            inDemanding = true;
            System.Threading.Thread.Sleep(500);
            inDemanding = false;
            return true;
        }

        /// <summary>
        /// Same chunking as ReadDi, counted in 16-bit words, with no start offset added.
        /// </summary>
        protected override short[] ReadAi(int offset, int size)
        {
            short[] retData = new short[size];
            int i = size / perIoLength;

            if (i < 1)
            {
                var data = DoReadAi(offset, size);
                if (data == null) return null;
                Array.Copy(data, 0, retData, 0, data.Length);
            }
            else
            {
                for (int j = 0; j < i; j++)
                {
                    var data = DoReadAi(j * perIoLength + offset, perIoLength);
                    if (data == null) return null;
                    Array.Copy(data, 0, retData, j * perIoLength, data.Length);
                }
                if (size % perIoLength != 0)
                {
                    var data = DoReadAi(offset + perIoLength * i, size % perIoLength);
                    if (data == null) return null;
                    Array.Copy(data, 0, retData, size - size % perIoLength, data.Length);
                }
            }

            return retData;
        }

        /// <summary>
        /// Adds doStartOffset and sends perIoLength-bit chunks. Example with perIoLength 960 and
        /// 1000 bits: 960 bits at offset, then 40 bits at offset+960.
        /// </summary>
        protected override void WriteDo(int _offset, bool[] data)
        {
            var offset = _offset + doStartOffset;

            var toWrite = new bool[perIoLength];
            int times = data.Length / perIoLength;
            if (times < 1)
            {
                Array.Copy(data, 0, toWrite, 0, data.Length);
                // Array.Resize copies into a shorter array, so DoWriteDo sees exactly data.Length
                // bits and not a padded 960.
                Array.Resize(ref toWrite, data.Length);
                DoWriteDo(offset, toWrite);
            }
            else
            {
                for (int i = 0; i < times; i++)
                {
                    // The same toWrite array is refilled for each full chunk. DoWriteDo packs it
                    // into bytes before returning, so the next Array.Copy does not change a
                    // pending request.
                    Array.Copy(data, i * perIoLength, toWrite, 0, toWrite.Length);
                    DoWriteDo(offset + perIoLength * i, toWrite);
                }
                //余数写剩下
                if (data.Length % perIoLength != 0)
                {
                    Array.Copy(data, perIoLength * times, toWrite, 0, data.Length % perIoLength);
                    Array.Resize(ref toWrite, data.Length % perIoLength);
                    DoWriteDo(offset + perIoLength * times, toWrite);
                }
            }
        }

        /// <summary>
        /// Same chunking as WriteDo for 16-bit words, with no start offset.
        /// </summary>
        protected override void WriteAo(int offset, short[] data)
        {
            short[] toWrite = new short[perIoLength];
            int j = data.Length / perIoLength;

            if (j < 1)
            {
                Array.Copy(data, 0, toWrite, 0, data.Length);
                Array.Resize(ref toWrite, data.Length);
                DoWriteAo(offset, toWrite);
            }
            else
            {
                for (int i = 0; i < j; i++)
                {
                    Array.Copy(data, i * perIoLength, toWrite, 0, toWrite.Length);
                    DoWriteAo(offset + perIoLength * i, toWrite, data.Length, i);
                }
                //余数写剩下
                if (data.Length % perIoLength != 0)
                {
                    Array.Copy(data, perIoLength * j, toWrite, 0, data.Length % perIoLength);
                    Array.Resize(ref toWrite, data.Length % perIoLength);
                    DoWriteAo(offset + perIoLength * j, toWrite, data.Length, 100);
                }
            }
        }

        private bool WriteData(byte[] data, int length)
        {
            return _socket.Write(data, length);
        }

        private int ReceiveData(byte[] data)
        {
            return _socket.Read(data);
        }

        /// <summary>
        /// Sends one batch read of size words and returns them, or null on a send failure, a short
        /// reply or an error reply.
        /// </summary>
        private short[] DoReadAi(int offset, int size)
        {
            _batchCommand.DeviceCode = (byte)MelsecElement.ChooseMelsecElement(aiStoragename).m_nBinCode;
            _batchCommand.Command = (ushort)MC_COMMAND.Read;
            _batchCommand.SubCommand = 0x0000;
            // The start address spans 24 bits: the low 16 go in HeadAddr and bits 16 to 23 go in
            // Reserved. Example: offset 70000 gives HeadAddr 4464 and Reserved 1.
            _batchCommand.HeadAddr = (ushort)(offset & 65535);
            _batchCommand.Reserved = (byte)(offset >> 16);
            _batchCommand.DevicePoints = (ushort)size;
            // A read carries no payload, so the request data length covers only the command part.
            _header.RequestDataLen = (ushort)((int)MC_BATCH_COMMAND_SIZE + JUNK_SIZE);
            var headerBytes = Struct2Bytes(_header);
            var commandBytes = Struct2Bytes(_batchCommand);
            Array.Copy(headerBytes, 0, _bufferOut, 0, headerBytes.Length);
            Array.Copy(commandBytes, 0, _bufferOut, MC_QHEADER_COMMAND_SIZE, commandBytes.Length);
            if (!WriteData(_bufferOut, (int)MC_QHEADER_COMMAND_SIZE + (int)MC_BATCH_COMMAND_SIZE))
            {
                return null;
            }
            int lenRead = ReceiveData(_bufferIn);
            // length is the payload size after the response header. A reply shorter than that
            // header gives a negative value and null.
            int length = lenRead - (int)MC_QHEADER_RESPONSE_SIZE;
            if (length < 0) return null;
            var res = ToStruct<MC_RESPONSE_HEADER>(_bufferIn);
            // 0xD0 is the reply subheader; a non-zero completion code means the PLC rejected the
            // request.
            if (res.ProtocolId != (byte)0xD0 || res.CompleteCode > 0)
            {
                return null;
            }

            var dataRead = new short[size];
            byte[] b = new byte[length];
            Array.Copy(_bufferIn, MC_QHEADER_RESPONSE_SIZE, b, 0, b.Length);
            // i counts words and j counts bytes, so i*2 equals j. Each pair is read by
            // BitConverter in host byte order; on a little-endian host, bytes 0x34 0x12 become
            // 0x1234. If the reply is short, the remaining words stay 0.
            for (int i = 0, j = 0; i < dataRead.Length && j < b.Length; j += 2)
            {
                dataRead[i] = (short)BitConverter.ToUInt16(b, i * 2);
                i++;
            }
            return dataRead;
        }

        /// <summary>
        /// Errors are only logged, and nothing is returned, so WriteAo and OnTimer cannot see a
        /// failed write.
        /// </summary>
        private void DoWriteAo(int offset, short[] data, int total = 0, int count = 100)
        {
            // The cast keeps the bit pattern, so -1 is sent as 65535.
            var toWrite = data.Select(t => (ushort)t).ToArray();
            _batchCommand.DeviceCode = (byte)MelsecElement.ChooseMelsecElement(aoStoragename).m_nBinCode;
            _batchCommand.Command = (ushort)MC_COMMAND.Write;
            _batchCommand.SubCommand = 0x0000;
            _batchCommand.HeadAddr = (ushort)(offset & 65535);
            _batchCommand.Reserved = (byte)(offset >> 16);
            _batchCommand.DevicePoints = (ushort)data.Length;
            // The request data length grows by ShortSize bytes for each word written.
            _header.RequestDataLen = (ushort)((int)MC_BATCH_COMMAND_SIZE + JUNK_SIZE + ShortSize * data.Length);

            var headerBytes = Struct2Bytes(_header);
            var commandBytes = Struct2Bytes(_batchCommand);
            var dataBytes = Ushort2Byte(toWrite);

            Array.Copy(headerBytes, 0, _bufferOut, 0, headerBytes.Length);
            Array.Copy(commandBytes, 0, _bufferOut, MC_QHEADER_COMMAND_SIZE, commandBytes.Length);
            Array.Copy(dataBytes, 0, _bufferOut, MC_QHEADER_COMMAND_SIZE + MC_BATCH_COMMAND_SIZE, dataBytes.Length);
            if (!WriteData(_bufferOut, (int)MC_QHEADER_COMMAND_SIZE + (int)MC_BATCH_COMMAND_SIZE + ShortSize * data.Length))
            {
                return;
            }
            int lenRead = ReceiveData(_bufferIn);
            // An empty reply ends the call silently, without a log line.
            if (lenRead <= 0)
            {
                return;
            }
            var res = ToStruct<MC_RESPONSE_HEADER>(_bufferIn);
            if (res.ProtocolId != (byte)0xD0 || res.CompleteCode > 0)
            {
                LOG.Write("  failed with code," + res.CompleteCode.ToString());
            }
        }

        /// <summary>
        /// Reads bit devices in 16-point words and unpacks them into size booleans.
        /// </summary>
        private bool[] DoReadDi(int offset, int size)
        {
            _batchCommand.DeviceCode = (byte)MelsecElement.ChooseMelsecElement(diStoragename).m_nBinCode;
            _batchCommand.Command = (ushort)MC_COMMAND.Read;
            _batchCommand.SubCommand = 0x0000;
            _batchCommand.HeadAddr = (ushort)(offset & 65535);
            _batchCommand.Reserved = (byte)(offset >> 16);
            // Rounds up to whole words. Example: 20 bits ask for 2 words.
            _batchCommand.DevicePoints = size % 16 > 0 ? (ushort)(size / 16 + 1) : (ushort)(size / 16);
            _header.RequestDataLen = (ushort)((int)MC_BATCH_COMMAND_SIZE + JUNK_SIZE);
            var headerBytes = Struct2Bytes(_header);
            var commandBytes = Struct2Bytes(_batchCommand);
            Array.Copy(headerBytes, 0, _bufferOut, 0, headerBytes.Length);
            Array.Copy(commandBytes, 0, _bufferOut, MC_QHEADER_COMMAND_SIZE, commandBytes.Length);
            if (!WriteData(_bufferOut, (int)MC_QHEADER_COMMAND_SIZE + (int)MC_BATCH_COMMAND_SIZE))
            {
                return null;
            }
            int lenRead = ReceiveData(_bufferIn);
            int length = lenRead - (int)MC_QHEADER_RESPONSE_SIZE;
            if (length < 0) return null;
            var res = ToStruct<MC_RESPONSE_HEADER>(_bufferIn);
            if (res.ProtocolId != (byte)0xD0 || res.CompleteCode > 0)
            {
                return null;
            }
            // BitArray maps bit 0 of byte 0 to index 0, so point n is bit n%8 of byte n/8.
            // Example: 2 words give 4 bytes and 32 booleans.
            var dataRead = new bool[length * 8];
            byte[] b = new byte[length];
            Array.Copy(_bufferIn, MC_QHEADER_RESPONSE_SIZE, b, 0, b.Length);

            var ba = new BitArray(b);
            for (int i = 0; i < dataRead.Length; i++)
            {
                dataRead[i] = ba.Get(i);
            }
            // Take drops the padding bits of the last word. A short reply yields fewer than size
            // values, and ReadDi leaves the rest false.
            return dataRead.Select(x => x).Take(size).ToArray();
        }

        /// <summary>
        /// Packs the booleans 8 per byte, low bit first, the same order DoReadDi unpacks. The
        /// request is then sent in whole 16-point words.
        /// </summary>
        private void DoWriteDo(int offset, bool[] data)
        {
            _batchCommand.DeviceCode = (byte)MelsecElement.ChooseMelsecElement(doStoragename).m_nBinCode;
            _batchCommand.Command = (ushort)MC_COMMAND.Write;
            _batchCommand.SubCommand = 0x0000;
            _batchCommand.HeadAddr = (ushort)(offset & 65535);
            _batchCommand.Reserved = (byte)(offset >> 16);
            // Example: 20 bits give 2 words and 4 bytes. Bytes 0 and 1 are full, byte 2 holds bits
            // 16 to 19 and byte 3 stays 0. The PLC points 20 to 31 are written as 0.
            _batchCommand.DevicePoints = data.Length % 16 > 0 ? (ushort)(data.Length / 16 + 1) : (ushort)(data.Length / 16);
            _header.RequestDataLen = (ushort)((int)MC_BATCH_COMMAND_SIZE + JUNK_SIZE + _batchCommand.DevicePoints * 2);
            byte[] o = new byte[_batchCommand.DevicePoints * 2];
            int j = 0;
            // j moves 8 booleans per byte; each bounds check stops reading past the end of data in
            // the last byte.
            for (int i = 0; j < data.Length && i < o.Length; i++)
            {
                o[i] += (byte)(data[j] ? 1 : 0);
                o[i] += (byte)((j + 1 < data.Length && data[j + 1]) ? 2 : 0);
                o[i] += (byte)((j + 2 < data.Length && data[j + 2]) ? 4 : 0);
                o[i] += (byte)((j + 3 < data.Length && data[j + 3]) ? 8 : 0);
                o[i] += (byte)((j + 4 < data.Length && data[j + 4]) ? 16 : 0);
                o[i] += (byte)((j + 5 < data.Length && data[j + 5]) ? 32 : 0);
                o[i] += (byte)((j + 6 < data.Length && data[j + 6]) ? 64 : 0);
                o[i] += (byte)((j + 7 < data.Length && data[j + 7]) ? 128 : 0);
                j += 8;
            }
            var headerBytes = Struct2Bytes(_header);
            var commandBytes = Struct2Bytes(_batchCommand);
            Array.Copy(headerBytes, 0, _bufferOut, 0, headerBytes.Length);
            Array.Copy(commandBytes, 0, _bufferOut, MC_QHEADER_COMMAND_SIZE, commandBytes.Length);
            Array.Copy(o, 0, _bufferOut, MC_QHEADER_COMMAND_SIZE + MC_BATCH_COMMAND_SIZE, o.Length);
            if (!WriteData(_bufferOut, (int)MC_QHEADER_COMMAND_SIZE + (int)MC_BATCH_COMMAND_SIZE + o.Length))
            {
                return;
            }
            int lenRead = ReceiveData(_bufferIn);
            if (lenRead <= 0)
            {
                return;
            }
            var res = ToStruct<MC_RESPONSE_HEADER>(_bufferIn);
            // Only the completion code is checked here, not the reply subheader as in the other
            // Do* methods.
            if (res.CompleteCode > 0)
            {
                LOG.Write("Write PLC failed with code," + res.CompleteCode.ToString());
            }
        }

        #endregion
    }
}
