/*
 * Holds one detected device entry as plain public fields: indexes, device path, VID and PID text,
 * serial and a match flag, with no behaviour of its own.
 */
using System;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Entrada de um device UsbXpress detectado.
    /// </summary>
    public class UsbXpressDeviceInfo
    {
        public int Index;
        public int UsbIndex;
        public string DevicePath;
        public string Vid;
        public string Pid;
        public string Serial;
        /// <summary>true quando VID/PID casam com o aparelho ExpPro Micromed (0x14e6:0x0004 ECG ou 0x0005 Centurion 300).</summary>
        public bool EhMicromedEcg;
    }
}
