/*
 * Byte transport for the serial ECG over System.IO.Ports.SerialPort at 57600 baud, 8N1, with DTR
 * and RTS raised as the device expects. Reads wait up to their timeout for the first bytes and
 * return what arrived, empty on timeout; Open throws when the port cannot be opened.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Driver RS-232 do ECG Micromed serial (57.600 bps, 8N1, DTR/RTS ON).
    /// </summary>
    public class ErgoPCSerialRs232Driver : IErgoPCTransportDriver
    {
        /// <summary>
        /// Null whenever no port is open; IsOpen and every I/O method check it before touching the
        /// port.
        /// </summary>
        private SerialPort _port;

        public string PortaCom { get; private set; }
        public bool IsOpen { get { return _port != null && _port.IsOpen; } }
        public string TransportDescription
        {
            get { return string.Format("RS-232 {0} @ {1} bps 8N1", PortaCom ?? "--", ErgoPCConstants.MicromedSerialBaudRate); }
        }

        public void Open(string porta)
        {
            // Closing first without a stop command releases any port opened earlier, so Open can
            // be called again on the same instance.
            Close(false);
            PortaCom = ErgoPCConstants.NormalizePortaCom(porta);
            var sp = new SerialPort(PortaCom, ErgoPCConstants.MicromedSerialBaudRate, Parity.None, 8, StopBits.One);
            sp.Handshake = Handshake.None;
            sp.ReadTimeout = 200;
            sp.WriteTimeout = 500;
            sp.ReadBufferSize = 65536;
            try
            {
                // DTR and RTS are raised only after the open succeeds. If the open or either line
                // fails, the new port is disposed and the error is rethrown with the port name,
                // leaving _port null.
                sp.Open();
                sp.DtrEnable = true;
                sp.RtsEnable = true;
            }
            catch (Exception ex)
            {
                sp.Dispose();
                throw new InvalidOperationException(string.Format("Nao foi possivel abrir {0}: {1}", PortaCom, ex.Message), ex);
            }
            _port = sp;
        }

        /// <summary>Derruba DTR/RTS por um instante e os religa (reset do aparelho).</summary>
        public void PulseReset()
        {
            if (!IsOpen) return;
            _port.DtrEnable = false;
            _port.RtsEnable = false;
            // Both lines stay low for 100 ms, and the method waits another 150 ms after raising
            // them before returning to the caller.
            Thread.Sleep(100);
            _port.DtrEnable = true;
            _port.RtsEnable = true;
            Thread.Sleep(150);
        }

        public void FlushBuffers(bool flushTx, bool flushRx)
        {
            if (!IsOpen) return;
            if (flushTx) _port.DiscardOutBuffer();
            if (flushRx) _port.DiscardInBuffer();
        }

        public int CheckRxQueue(out int status)
        {
            int n = IsOpen ? _port.BytesToRead : 0;
            // The status is not read from the port: it is 2 when bytes are waiting and 0
            // otherwise.
            status = n > 0 ? 2 : 0;
            return n;
        }

        public byte[] Read(int maxBytes, int timeoutMs)
        {
            if (!IsOpen || maxBytes <= 0) return new byte[0];
            DateTime fim = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            int n = _port.BytesToRead;
            // Polls every 2 ms until bytes arrive or the timeout passes, then reads only what was
            // counted, capped at maxBytes. For example, with 30 bytes queued and maxBytes 20, it
            // reads 20 and leaves 10 for the next call.
            while (n == 0 && DateTime.UtcNow < fim)
            {
                Thread.Sleep(2);
                n = _port.BytesToRead;
            }
            if (n == 0) return new byte[0];
            byte[] buf = new byte[Math.Min(n, maxBytes)];
            int lidos = _port.Read(buf, 0, buf.Length);
            // Read can return fewer bytes than asked, so the array is trimmed to the count
            // actually received.
            if (lidos == buf.Length) return buf;
            byte[] parcial = new byte[lidos];
            Buffer.BlockCopy(buf, 0, parcial, 0, lidos);
            return parcial;
        }

        public int Write(byte[] data, int timeoutMs)
        {
            if (!IsOpen || data == null || data.Length == 0) return 0;
            // The timeout is kept at least 1 ms. SerialPort.Write either sends every byte or
            // throws, so the full length is returned.
            _port.WriteTimeout = Math.Max(1, timeoutMs);
            _port.Write(data, 0, data.Length);
            return data.Length;
        }

        public void Close(bool sendStop)
        {
            if (_port == null) return;
            try
            {
                // Exceptions from the stop command and from Close are swallowed, so disposal and
                // clearing _port still happen.
                if (sendStop && _port.IsOpen) Write(ErgoPCConstants.CmdStopStream, 200);
            }
            catch { }
            try { _port.Close(); } catch { }
            _port.Dispose();
            _port = null;
        }

        public void Dispose()
        {
            Close(false);
        }
    }
}
