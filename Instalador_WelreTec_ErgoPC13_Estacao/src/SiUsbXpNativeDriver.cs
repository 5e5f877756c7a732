/*
 * Byte transport for the USB ECG through Silicon Labs' SiUSBXp.dll (USBXpress API) by P/Invoke.
 * Devices are listed from their product strings (serial, link name, VID, PID); a missing or
 * unloadable DLL gives an empty list. The Micromed device is opened at 230400 baud, and every
 * failing USBXpress status becomes an exception naming the call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Driver USBXpress nativo (SiUSBXp.dll) do ECG Digital USB Micromed.
    /// </summary>
    public class SiUsbXpNativeDriver : IErgoPCTransportDriver
    {
        private const string DllName = "SiUSBXp.dll";
        private const int SI_SUCCESS = 0;
        /// <summary>
        /// Read accepts this status as a normal outcome and returns whatever bytes arrived before
        /// the timeout.
        /// </summary>
        private const int SI_READ_TIMED_OUT = 13;
        /// <summary>
        /// These option codes pick which product string SI_GetProductString returns for a device.
        /// </summary>
        private const int SI_RETURN_SERIAL_NUMBER = 0;
        private const int SI_RETURN_LINK_NAME = 2;
        private const int SI_RETURN_VID = 3;
        private const int SI_RETURN_PID = 4;

        [DllImport(DllName)] private static extern int SI_GetNumDevices(ref uint numDevices);
        [DllImport(DllName)] private static extern int SI_GetProductString(uint deviceNum, StringBuilder deviceString, uint options);
        [DllImport(DllName)] private static extern int SI_Open(uint deviceNum, ref IntPtr handle);
        [DllImport(DllName)] private static extern int SI_Close(IntPtr handle);
        [DllImport(DllName)] private static extern int SI_Read(IntPtr handle, byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped);
        [DllImport(DllName)] private static extern int SI_Write(IntPtr handle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
        [DllImport(DllName)] private static extern int SI_FlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive);
        [DllImport(DllName)] private static extern int SI_CheckRXQueue(IntPtr handle, ref uint numBytesInQueue, ref uint queueStatus);
        /// <summary>
        /// This call takes no handle, so the timeouts are not tied to the handle opened in Open.
        /// </summary>
        [DllImport(DllName)] private static extern int SI_SetTimeouts(uint readTimeout, uint writeTimeout);
        [DllImport(DllName)] private static extern int SI_SetBaudRate(IntPtr handle, uint baudRate);

        /// <summary>
        /// IntPtr.Zero means closed, and IsOpen depends only on this field.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Holds the device chosen in Open and is used only by TransportDescription. Close does not
        /// clear it.
        /// </summary>
        private UsbXpressDeviceInfo _info;

        public bool IsOpen { get { return _handle != IntPtr.Zero; } }
        public string TransportDescription
        {
            get { return string.Format("USBXpress Serial={0} @ {1} bps", (_info != null && !string.IsNullOrEmpty(_info.Serial)) ? _info.Serial : "--", ErgoPCConstants.MicromedBaudRate); }
        }

        private static string ProductString(uint indice, uint opcao)
        {
            var sb = new StringBuilder(256);
            // A failing call gives an empty string instead of throwing. An empty VID or PID then
            // fails the Micromed comparison, so that device is treated as non-Micromed.
            return SI_GetProductString(indice, sb, opcao) == SI_SUCCESS ? sb.ToString().Trim() : "";
        }

        /// <summary>
        /// Lista os devices USBXpress; somenteMicromed filtra pelo VID/PID Micromed. Sem
        /// SiUSBXp.dll carregavel devolve lista vazia.
        /// </summary>
        public static List<UsbXpressDeviceInfo> ListarDispositivos(bool somenteMicromed)
        {
            var lista = new List<UsbXpressDeviceInfo>();
            try
            {
                uint n = 0;
                if (SI_GetNumDevices(ref n) != SI_SUCCESS) return lista;
                for (uint i = 0; i < n; i++)
                {
                    var d = new UsbXpressDeviceInfo();
                    // UsbIndex keeps the native enumeration number that SI_Open needs, while Index
                    // is the position in the returned list. For example, if native devices 0 and 2
                    // pass the filter, they get Index 0 and 1 with UsbIndex 0 and 2.
                    d.UsbIndex = (int)i;
                    d.Serial = ProductString(i, SI_RETURN_SERIAL_NUMBER);
                    d.DevicePath = ProductString(i, SI_RETURN_LINK_NAME);
                    // VID and PID are lowercased before the ordinal == comparison with the
                    // constants.
                    d.Vid = ProductString(i, SI_RETURN_VID).ToLowerInvariant();
                    d.Pid = ProductString(i, SI_RETURN_PID).ToLowerInvariant();
                    d.EhMicromedEcg = d.Vid == ErgoPCConstants.MicromedVid &&
                        (d.Pid == ErgoPCConstants.MicromedEcgPid || d.Pid == ErgoPCConstants.MicromedCenturion300Pid);
                    if (somenteMicromed && !d.EhMicromedEcg) continue;
                    d.Index = lista.Count;
                    lista.Add(d);
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            catch (BadImageFormatException) { }
            return lista;
        }

        private static void Checar(int status, string chamada)
        {
            if (status != SI_SUCCESS)
                throw new InvalidOperationException(string.Format("{0} falhou (SI_STATUS=0x{1:X2}).", chamada, status));
        }

        /// <summary>
        /// Abre o ECG Micromed de posicao indice na lista filtrada (ou o de serial informado) a
        /// 230.400 bps.
        /// </summary>
        public UsbXpressDeviceInfo Open(int indice, string serial)
        {
            // Any earlier handle is released without sending the stop command.
            Close(false);
            List<UsbXpressDeviceInfo> devs = ListarDispositivos(true);
            UsbXpressDeviceInfo alvo = null;
            for (int i = 0; i < devs.Count; i++)
            {
                // A non-empty serial selects by serial and ignores indice. Otherwise the match is
                // by position in the filtered list, not by native number.
                if (!string.IsNullOrEmpty(serial) ? string.Equals(devs[i].Serial, serial, StringComparison.OrdinalIgnoreCase) : devs[i].Index == indice)
                {
                    alvo = devs[i];
                    break;
                }
            }
            if (alvo == null)
                throw new InvalidOperationException("ECG Digital USB Micromed (VID_14E6&PID_0004) nao encontrado no indice " + indice + ".");

            IntPtr h = IntPtr.Zero;
            Checar(SI_Open((uint)alvo.UsbIndex, ref h), "SI_Open");
            // The handle is stored before timeouts and baud rate are set, so Close can release it
            // if either of those calls throws.
            _handle = h;
            _info = alvo;
            try
            {
                // Sets 100 ms for reads and 250 ms for writes.
                Checar(SI_SetTimeouts(100, 250), "SI_SetTimeouts");
                Checar(SI_SetBaudRate(_handle, (uint)ErgoPCConstants.MicromedBaudRate), "SI_SetBaudRate");
            }
            catch
            {
                Close(false);
                throw;
            }
            return alvo;
        }

        public void FlushBuffers(bool flushTx, bool flushRx)
        {
            if (!IsOpen) return;
            Checar(SI_FlushBuffers(_handle, (byte)(flushTx ? 1 : 0), (byte)(flushRx ? 1 : 0)), "SI_FlushBuffers");
        }

        public int CheckRxQueue(out int status)
        {
            // A closed driver gives status 0 and count 0. A failing native query throws through
            // Checar.
            status = 0;
            if (!IsOpen) return 0;
            uint n = 0, st = 0;
            Checar(SI_CheckRXQueue(_handle, ref n, ref st), "SI_CheckRXQueue");
            status = (int)st;
            return (int)n;
        }

        public byte[] Read(int maxBytes, int timeoutMs)
        {
            if (!IsOpen || maxBytes <= 0) return new byte[0];
            DateTime fim = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            int st;
            // The queued count sizes the buffer, and the queue is polled every 2 ms until data
            // arrive or the timeout passes. Each poll can throw if SI_CheckRXQueue fails.
            int fila = CheckRxQueue(out st);
            while (fila == 0 && DateTime.UtcNow < fim)
            {
                System.Threading.Thread.Sleep(2);
                fila = CheckRxQueue(out st);
            }
            if (fila == 0) return new byte[0];
            byte[] buf = new byte[Math.Min(fila, maxBytes)];
            uint lidos = 0;
            int status = SI_Read(_handle, buf, (uint)buf.Length, ref lidos, IntPtr.Zero);
            // On a read timeout, lidos can be below the buffer length, and the result is trimmed
            // to it.
            if (status != SI_READ_TIMED_OUT) Checar(status, "SI_Read");
            if (lidos == buf.Length) return buf;
            byte[] parcial = new byte[lidos];
            Buffer.BlockCopy(buf, 0, parcial, 0, (int)lidos);
            return parcial;
        }

        public int Write(byte[] data, int timeoutMs)
        {
            if (!IsOpen || data == null || data.Length == 0) return 0;
            uint escritos = 0;
            Checar(SI_Write(_handle, data, (uint)data.Length, ref escritos, IntPtr.Zero), "SI_Write");
            // Returns the count the driver reports as written. timeoutMs is not passed on; the
            // write timeout is the one set in Open.
            return (int)escritos;
        }

        public void Close(bool sendStop)
        {
            if (!IsOpen) return;
            try
            {
                if (sendStop) Write(ErgoPCConstants.CmdStopStream, 200);
            }
            catch { }
            // The SI_Close status is ignored, and the handle is zeroed either way.
            try { SI_Close(_handle); } catch { }
            _handle = IntPtr.Zero;
        }

        public void Dispose()
        {
            Close(false);
        }
    }
}
