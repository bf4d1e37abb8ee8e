/*
 * Wraps one digital I/O card as a pair of instant DI and DO controllers bound to the same device
 * number, and exposes its bits as a flat byte array with eight entries per port. The constructor
 * selects the device and sizes a shared read buffer. Write pushes one byte per bit to the outputs
 * and Read fills and returns that buffer, both stopping at the first error. One _trigError
 * instance is fed by both Write and Read, so its error-log gating follows whichever of them ran
 * last.
 */
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using Automation.BDaq;
using System;

namespace briteDor.Devices
{
    public class IOCard
    {
        private int _portCount;
        /// <summary>
        /// Holds _portCount * 8 entries, one per input bit in port-major order; Read hands out this
        /// same array rather than a copy, so callers see its contents change on the next Read.
        /// </summary>
        private byte[] _buff = null;
        private R_TRIG _trigError = new R_TRIG();

        private InstantDoCtrl _doCtrl = new InstantDoCtrl();
        private InstantDiCtrl _diCtrl = new InstantDiCtrl();

        public IOCard(string deviceNum, int port)
        {
            try
            {
                _diCtrl.SelectedDevice = new DeviceInformation(deviceNum);
                _doCtrl.SelectedDevice = new DeviceInformation(deviceNum);
                init = true;
                LOG.Write($"IO Card selected");
            }
            catch (Exception)
            {
                init = false;
            }
            cardName = _diCtrl.SelectedDevice.Description;
            _portCount = port;
            // Sized from the port argument, not from the device, so reads cover exactly port * 8
            // bits.
            _buff = new byte[_portCount * 8];
        }

        public string Name
        {
            get;set;
        }

        private bool init = false;
        public bool Init
        {
            get
            {
                return init;
            }

        }
        private string cardName = "N/A";

        public string CardName
        {
            get
            {
                return cardName;
            }

        }

        public bool Write(byte[] buffer)
        {
            if (!_doCtrl.Initialized)
                return false;
            ErrorCode err = ErrorCode.Success;
            for (int j = 0; j < _portCount && err == ErrorCode.Success; j++)
                for (int i = 0; i < 8 && err == ErrorCode.Success; i++)
                {
                    // Index j * 8 + i maps to port j, bit i; for example, with two ports, buffer
                    // index 11 writes port 1 bit 3, and positions past the end of a shorter buffer
                    // are skipped.
                    if (j * 8 + i < buffer.Length)
                        err = _doCtrl.WriteBit(j, i, buffer[j * 8 + i]);
                    _trigError.CLK = err != ErrorCode.Success;

                    if (_trigError.Q)
                    {
                        LOG.Write($"{Name} : write error: {err}");
                        break;
                    }
                }
            _trigError.CLK = err != ErrorCode.Success;
            if (_trigError.Q)
                LOG.Write("Write DO failed.");
            return err == ErrorCode.Success;
        }

        public bool Read(out byte[] buffer)
        {
            if (!_diCtrl.Initialized)
            {
                LOG.Write(Name + " : not initialized");
                buffer = null;
                return false;
            }
            ErrorCode err = ErrorCode.Success;

            byte tmp;

            for (int j = 0; j < _portCount && err == ErrorCode.Success; j++)
                for (int i = 0; i < 8 && err == ErrorCode.Success; i++)
                {
                    err = _diCtrl.ReadBit(j, i, out tmp);
                    _buff[j * 8 + i] = tmp;
                    _trigError.CLK = err != ErrorCode.Success;

                    if (_trigError.Q)
                    {
                        LOG.Write($"{Name} : read error: {err}");
                        break;
                    }
                }
            if (_trigError.M)
            {
                buffer = null;
                return false;
            }
            buffer = _buff;
            return true;
        }

        /// <summary>
        /// Cleans up each controller before disposing it, outputs first and then inputs.
        /// </summary>
        public void Disp()
        {
            _doCtrl.Cleanup();
            _diCtrl.Cleanup();
            _doCtrl.Dispose();
            _diCtrl.Dispose();
        }
    }
}
