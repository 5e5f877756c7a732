/*
 * Builds simulated ECG frames for two wire formats, wraps byte data in RFC 1950 ZLIB with an
 * Adler-32 trailer and Base64, and runs a device handshake and a three-stage 1 mV calibration over
 * USB or serial. Both simulators share one synthetic waveform model, scale microvolts to 12-bit
 * counts and pack each sample set with a frame builder. Both calibrations follow the same path:
 * handshake, then command writes with fixed sleeps, then three captures (zero, baseline, 1 mV)
 * through CapturarQuadrosCalibracao, then per-channel statistics. They hand the resulting offsets
 * and deltas to the parser's AplicarCalibracao and report everything in a ResultadoCalibracao1mV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Motor de protocolo ERGOPC13 (USBXpress / RS-232): simulação de quadros, ZLIB e calibração 1 mV.
    /// </summary>
    public static class ErgoPCProtocolEngine
    {
        /// <summary>Quadro 20B simulado.</summary>
        public static byte[] SintetizarQuadro20B(int[] adc9)
        {
            // Layout: two header bytes, then nine 16-bit little-endian words at offsets 2..19,
            // each holding the channel index in the top nibble and a 12-bit ADC value in the low
            // 12 bits.
            var buf = new byte[20];
            buf[0] = 0x55;
            buf[1] = 0xAA;
            for (int idx = 0; idx < 9; idx++)
            {
                // A null or short array fills the missing channels with mid-scale 2048, and
                // out-of-range values are clamped to 0..4095 so they never spill into the index
                // nibble.
                int adcRaw = (adc9 != null && idx < adc9.Length) ? adc9[idx] : ErgoPCConstants.MicromedAdcMidpoint;
                if (adcRaw < 0) adcRaw = 0;
                if (adcRaw > 4095) adcRaw = 4095;
                // Example: idx 3 with adcRaw 2048 (0x800) gives word 0x3800, stored as bytes 0x00
                // then 0x38.
                ushort word = (ushort)(((idx & 0x0F) << 12) | adcRaw);
                buf[2 + idx * 2] = (byte)(word & 0xFF);
                buf[3 + idx * 2] = (byte)((word >> 8) & 0xFF);
            }
            return buf;
        }

        /// <summary>
        /// Unnormalised Gaussian bump: 1.0 at x = mu, about 0.61 at one sig away; callers scale it
        /// to a wave amplitude in microvolts.
        /// </summary>
        private static double Gauss(double x, double mu, double sig)
        {
            double z = (x - mu) / sig;
            return Math.Exp(-0.5 * z * z);
        }

        /// <summary>Simulador ECG em quadros de 20 B (600 Hz).</summary>
        public static byte[] GerarBlocoSimulado20B(int numQuadros, ref double tSeg, double fcBpm, double stDepressaoMm)
        {
            // Heart rate is clamped to 35..220 bpm; at 60 bpm the cycle length cyc is 1.0 s, and
            // at 120 bpm it is 0.5 s.
            double fc = Math.Max(35.0, Math.Min(220.0, fcBpm));
            double cyc = 60.0 / fc;
            double dt = 1.0 / ErgoPCConstants.MicromedFsNativeHz;
            // At 60 bpm pAmp = -min(0.145, 0.24) = -0.145 s and tAmp = min(0.22, 0.215) = 0.215 s:
            // P and T wave centres measured relative to the R peak, moving closer to it at higher
            // rates.
            double pAmp = -Math.Min(0.145, cyc * 0.24);
            double tAmp = Math.Min(0.22, 0.13 + 0.085 * cyc);
            // ST depression in mm becomes microvolts at 100 µV per mm, negative so it pulls the ST
            // segment down; 1.5 mm gives -150.
            double stComp = -stDepressaoMm * 100.0;
            byte[] outBuf = new byte[numQuadros * 20];
            int[] adc9 = new int[9];

            for (int q = 0; q < numQuadros; q++)
            {
                // tSeg is passed by ref and advanced by 1/600 s per frame, so successive calls
                // continue the waveform without a phase jump.
                double t = tSeg;
                tSeg += dt;
                double p = t % cyc;
                // x is the time relative to the R peak, which sits min(0.22, 0.35*cyc) after the
                // start of each cycle, e.g. 0.22 s at 60 bpm.
                double x = p - Math.Min(0.22, cyc * 0.35);
                // stm is a smooth window, near 1 for x between about 0.032 s and 0.125 s after R
                // and near 0 elsewhere, so the ST offset only affects that segment.
                double pPos = 0.5 * (1.0 + Math.Tanh((x - 0.032) / 0.008));
                double stWin = 0.5 * (1.0 - Math.Tanh((x - 0.125) / 0.018));
                double stm = pPos * stWin;
                double PWv = 110.0 * Gauss(x, pAmp, 0.018);
                double QWv = -130.0 * Gauss(x, -0.020, 0.006);
                double R = 1150.0 * Gauss(x, 0.0, 0.008);
                double SW = -260.0 * Gauss(x, 0.020, 0.007);
                double T = 310.0 * Gauss(x, tAmp, 0.032);
                // A fixed 8 µV, 17.3 Hz sine is added to every lead so the flat parts are not
                // perfectly constant.
                double noise = 8.0 * Math.Sin(2.0 * Math.PI * 17.3 * t);

                double base0 = PWv + QWv + R + SW + T + stComp * 0.65 * stm + noise;
                double i = 0.72 * PWv + 0.65 * QWv + 0.75 * R + 0.40 * SW + 0.70 * T + stComp * 0.45 * stm + noise;
                double ii = 0.95 * PWv + 0.80 * QWv + 1.35 * R + 0.85 * SW + 1.15 * T + stComp * 1.0 * stm + noise;
                double iii = -0.4 * PWv + 0.28 * R + 3.6 * SW - 0.35 * T + noise;
                double avr = 0.30 * PWv + 0.55 * R + 2.4 * SW + 0.65 * T + stComp * 0.35 * stm + noise;
                double avl = 0.50 * PWv + 0.85 * R + 1.3 * SW + 0.95 * T + stComp * 0.65 * stm + noise;
                double avf = 0.70 * PWv + 1.20 * R + 0.8 * SW + 1.10 * T + stComp * 0.85 * stm + noise;
                double v1 = 0.80 * PWv + 1.25 * R + 0.4 * SW + 1.05 * T + stComp * 1.0 * stm + noise;
                double v2 = 0.70 * PWv + 1.05 * R + 0.2 * SW + 0.85 * T + stComp * 0.85 * stm + noise;

                // The order of this array fixes which lead lands in frame channel slots 0..8.
                double[] physUv = { i, base0, ii, iii, avr, avl, avf, v1, v2 };
                for (int li = 0; li < 9; li++)
                {
                    // Scaling is 5 µV per count around 2048, e.g. lead ii's R term 1.35*1150 =
                    // 1552.5 µV adds round(310.5) = 310 counts (310.5 rounds to even). The result
                    // is clamped to 1..4094.
                    int ad = ErgoPCConstants.MicromedAdcMidpoint + (int)Math.Round(physUv[li] / 5.0);
                    if (ad < 1) ad = 1;
                    if (ad > 4094) ad = 4094;
                    adc9[li] = ad;
                }
                byte[] frame = SintetizarQuadro20B(adc9);
                Buffer.BlockCopy(frame, 0, outBuf, q * 20, 20);
            }
            return outBuf;
        }
        // ---------- Protocolo serial ECG (14 B) ----------

        private static int ClampS12FromU12(int adcU12)
        {
            // Converts offset-binary 12-bit input to signed: 2048 becomes 0, 4095 becomes 2047,
            // and 0 or negatives become -2048.
            int u = adcU12;
            if (u < 0) u = 0;
            if (u > 4095) u = 4095;
            int s = u - ErgoPCConstants.MicromedAdcMidpoint;
            if (s < -2048) s = -2048;
            if (s > 2047) s = 2047;
            return s;
        }

        /// <summary>Empacota 2 amostras S12 em 3 bytes big-endian.</summary>
        private static void PackPairS12(byte[] dst, int offset, int evenS12, int oddS12)
        {
            // Masking to 12 bits keeps negative values in two's complement (-1 becomes 0xFFF).
            // Example: even 0x123 and odd 0x456 pack as 0x12, 0x34, 0x56.
            int e = evenS12 & 0x0FFF;
            int o = oddS12 & 0x0FFF;
            dst[offset] = (byte)((e >> 4) & 0xFF);
            dst[offset + 1] = (byte)(((e & 0x0F) << 4) | ((o >> 8) & 0x0F));
            dst[offset + 2] = (byte)(o & 0xFF);
        }

        /// <summary>
        /// Quadro serial 14 B: 9 amostras S12 + nibble de sync no byte 13.
        /// Pares (0,1), (3,4), (5,6), (7,8); a amostra 2 ocupa o byte 12 e o nibble alto do byte 13.
        /// </summary>
        public static byte[] SintetizarQuadroSerial14B(int[] adc9, int syncNibble)
        {
            // Any channel missing from a null or short array is encoded as 2048, which is signed
            // 0.
            int s0 = ClampS12FromU12(adc9 != null && adc9.Length > 0 ? adc9[0] : ErgoPCConstants.MicromedAdcMidpoint);
            int s1 = ClampS12FromU12(adc9 != null && adc9.Length > 1 ? adc9[1] : ErgoPCConstants.MicromedAdcMidpoint);
            int s2 = ClampS12FromU12(adc9 != null && adc9.Length > 2 ? adc9[2] : ErgoPCConstants.MicromedAdcMidpoint);
            int s3 = ClampS12FromU12(adc9 != null && adc9.Length > 3 ? adc9[3] : ErgoPCConstants.MicromedAdcMidpoint);
            int s4 = ClampS12FromU12(adc9 != null && adc9.Length > 4 ? adc9[4] : ErgoPCConstants.MicromedAdcMidpoint);
            int s5 = ClampS12FromU12(adc9 != null && adc9.Length > 5 ? adc9[5] : ErgoPCConstants.MicromedAdcMidpoint);
            int s6 = ClampS12FromU12(adc9 != null && adc9.Length > 6 ? adc9[6] : ErgoPCConstants.MicromedAdcMidpoint);
            int s7 = ClampS12FromU12(adc9 != null && adc9.Length > 7 ? adc9[7] : ErgoPCConstants.MicromedAdcMidpoint);
            int s8 = ClampS12FromU12(adc9 != null && adc9.Length > 8 ? adc9[8] : ErgoPCConstants.MicromedAdcMidpoint);

            byte[] buf = new byte[14];
            PackPairS12(buf, 0, s0, s1);
            PackPairS12(buf, 3, s3, s4);
            PackPairS12(buf, 6, s5, s6);
            PackPairS12(buf, 9, s7, s8);
            // Sample 2 is split out of the pair order: its high 8 bits fill byte 12 and its low
            // nibble shares byte 13 with the 4-bit sync value.
            int sW = s2 & 0x0FFF;
            buf[12] = (byte)((sW >> 4) & 0xFF);
            buf[13] = (byte)(((sW & 0x0F) << 4) | (syncNibble & 0x0F));
            return buf;
        }

        /// <summary>Simulador serial 14 B (300 Hz).</summary>
        public static byte[] GerarBlocoSimuladoSerial14B(
            int numQuadros, ref double tSeg, ref int seqNibble,
            bool usarContadorV30, double fcBpm, double stDepressaoMm)
        {
            // Same waveform model and 5 µV per count scaling as the 600 Hz simulator, but time
            // advances 1/300 s per frame and each frame is 14 bytes.
            double fc = Math.Max(35.0, Math.Min(220.0, fcBpm));
            double cyc = 60.0 / fc;
            double dt = 1.0 / ErgoPCConstants.MicromedFsSerialHz;
            double pAmp = -Math.Min(0.145, cyc * 0.24);
            double tAmp = Math.Min(0.22, 0.13 + 0.085 * cyc);
            double stComp = -stDepressaoMm * 100.0;
            byte[] outBuf = new byte[numQuadros * 14];
            int[] adc9 = new int[9];

            for (int q = 0; q < numQuadros; q++)
            {
                double t = tSeg;
                tSeg += dt;
                double p = t % cyc;
                double x = p - Math.Min(0.22, cyc * 0.35);
                double pPos = 0.5 * (1.0 + Math.Tanh((x - 0.032) / 0.008));
                double stWin = 0.5 * (1.0 - Math.Tanh((x - 0.125) / 0.018));
                double stm = pPos * stWin;
                double PWv = 110.0 * Gauss(x, pAmp, 0.018);
                double QWv = -130.0 * Gauss(x, -0.020, 0.006);
                double R = 1150.0 * Gauss(x, 0.0, 0.008);
                double SW = -260.0 * Gauss(x, 0.020, 0.007);
                double T = 310.0 * Gauss(x, tAmp, 0.032);
                double noise = 8.0 * Math.Sin(2.0 * Math.PI * 17.3 * t);

                double base0 = PWv + QWv + R + SW + T + stComp * 0.65 * stm + noise;
                double i = 0.72 * PWv + 0.65 * QWv + 0.75 * R + 0.40 * SW + 0.70 * T + stComp * 0.45 * stm + noise;
                double ii = 0.95 * PWv + 0.80 * QWv + 1.35 * R + 0.85 * SW + 1.15 * T + stComp * 1.0 * stm + noise;
                double iii = -0.4 * PWv + 0.28 * R + 3.6 * SW - 0.35 * T + noise;
                double avr = 0.30 * PWv + 0.55 * R + 2.4 * SW + 0.65 * T + stComp * 0.35 * stm + noise;
                double avl = 0.50 * PWv + 0.85 * R + 1.3 * SW + 0.95 * T + stComp * 0.65 * stm + noise;
                double avf = 0.70 * PWv + 1.20 * R + 0.8 * SW + 1.10 * T + stComp * 0.85 * stm + noise;
                double v1 = 0.80 * PWv + 1.25 * R + 0.4 * SW + 1.05 * T + stComp * 1.0 * stm + noise;
                double v2 = 0.70 * PWv + 1.05 * R + 0.2 * SW + 0.85 * T + stComp * 0.85 * stm + noise;

                double[] physUv = { i, base0, ii, iii, avr, avl, avf, v1, v2 };
                for (int li = 0; li < 9; li++)
                {
                    int ad = ErgoPCConstants.MicromedAdcMidpoint + (int)Math.Round(physUv[li] / 5.0);
                    if (ad < 1) ad = 1;
                    if (ad > 4094) ad = 4094;
                    adc9[li] = ad;
                }

                // With the counter enabled, each frame carries seqNibble and the counter wraps 15
                // → 0 across calls through the ref parameter; disabled, the sync nibble is 0 and
                // seqNibble is left unchanged.
                int syncNib = usarContadorV30 ? (seqNibble & 0x0F) : 0;
                if (usarContadorV30) seqNibble = (seqNibble + 1) & 0x0F;

                byte[] frame = SintetizarQuadroSerial14B(adc9, syncNib);
                Buffer.BlockCopy(frame, 0, outBuf, q * 14, 14);
            }
            return outBuf;
        }

        // ---------- Base64+ZLIB (RFC 1950) ----------
        // Compressão manual: cabeçalho 0x78 0x9C + Deflate raw + Adler-32 clássico (65521).

        private const uint Adler32Base = 65521u;

        /// <summary>Adler-32 RFC 1950.</summary>
        public static uint ComputeAdler32(byte[] data)
        {
            // Running sums start at a = 1 and b = 0 and are reduced modulo 65521 after every byte,
            // so they stay far below uint overflow.
            uint a = 1u;
            uint b = 0u;
            // Null input returns the same value as empty input, 0x00000001.
            if (data == null) return (b << 16) | a;
            for (int i = 0; i < data.Length; i++)
            {
                a = (a + data[i]) % Adler32Base;
                b = (b + a) % Adler32Base;
            }
            return (b << 16) | a;
        }

        /// <summary>ZLIB (RFC 1950) cru em bytes.</summary>
        public static byte[] CompressZlibBytes(byte[] raw)
        {
            // Output is the two-byte header 0x78 0x9C, then the raw deflate stream, then the
            // Adler-32 of the uncompressed input, which is exactly the RFC 1950 container. Null is
            // treated as empty.
            if (raw == null) raw = new byte[0];
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                // leaveOpen is true so the memory stream survives; disposing the deflate stream
                // first flushes its final block, so it must close before the trailer is written.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                {
                    ds.Write(raw, 0, raw.Length);
                }
                uint adler = ComputeAdler32(raw);
                // RFC 1950 stores the checksum big-endian, most significant byte first.
                ms.WriteByte((byte)((adler >> 24) & 0xFF));
                ms.WriteByte((byte)((adler >> 16) & 0xFF));
                ms.WriteByte((byte)((adler >> 8) & 0xFF));
                ms.WriteByte((byte)(adler & 0xFF));
                return ms.ToArray();
            }
        }

        /// <summary>ZLIB em base64 com prefixo "ZLIB64:".</summary>
        public static string CompressZlib64(byte[] raw)
        {
            // DecompressZlib64 accepts this prefixed form as well as bare Base64.
            return "ZLIB64:" + Convert.ToBase64String(CompressZlibBytes(raw));
        }

        /// <summary>Descomprime ZLIB base64 (RFC 1950).</summary>
        public static byte[] DecompressZlib64(string z64)
        {
            // Null becomes an empty string; the prefix is stripped only when present, and invalid
            // Base64 makes Convert.FromBase64String throw.
            string payload = (z64 ?? "").Trim();
            if (payload.StartsWith("ZLIB64:", StringComparison.Ordinal))
                payload = payload.Substring(7);
            byte[] comp = Convert.FromBase64String(payload);
            // At least 6 bytes are needed: 2 header bytes plus the 4-byte trailer.
            if (comp.Length < 6 || comp[0] != 0x78)
                throw new InvalidDataException("Cabecalho zlib RFC 1950 invalido.");

            byte[] result;
            // Only the bytes between the 2-byte header and the 4-byte trailer go to the deflate
            // decoder.
            using (var compMs = new MemoryStream(comp, 2, comp.Length - 6))
            using (var ds = new DeflateStream(compMs, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                var buf = new byte[4096];
                int read;
                while ((read = ds.Read(buf, 0, buf.Length)) > 0)
                    outMs.Write(buf, 0, read);
                result = outMs.ToArray();
            }

            if (comp.Length >= 4)
            {
                // The big-endian trailer must equal the Adler-32 of the decompressed output,
                // otherwise InvalidDataException is thrown.
                uint expect = ((uint)comp[comp.Length - 4] << 24)
                    | ((uint)comp[comp.Length - 3] << 16)
                    | ((uint)comp[comp.Length - 2] << 8)
                    | comp[comp.Length - 1];
                uint actual = ComputeAdler32(result);
                if (expect != actual)
                    throw new InvalidDataException(
                        "Checksum Adler-32 divergente na descompressao ZLIB64.");
            }
            return result;
        }

        /// <summary>
        /// Handshake USB: PING repetido até receber 'I' (0x49) no fluxo ou esgotar o tempo.
        /// </summary>
        public static bool AguardarHandshakePing(SiUsbXpNativeDriver driver, double timeoutSeg)
        {
            // Returns true as soon as byte 0x49 appears anywhere in any read, and re-sends PING
            // after each empty or non-matching read with a 20 ms pause. A timeout of zero or less
            // skips the loop and returns false.
            driver.FlushBuffers(false, true);
            driver.Write(ErgoPCConstants.CmdPing, 250);
            DateTime fim = DateTime.UtcNow.AddSeconds(timeoutSeg);
            while (DateTime.UtcNow < fim)
            {
                var buf = driver.Read(64, 150);
                if (buf != null && buf.Length > 0)
                {
                    for (int i = 0; i < buf.Length; i++)
                    {
                        if (buf[i] == 0x49)
                            return true;
                    }
                }
                Thread.Sleep(20);
                driver.Write(ErgoPCConstants.CmdPing, 150);
            }
            return false;
        }

        private static List<int[]> CapturarQuadrosCalibracao(
            IErgoPCTransportDriver driver, IErgoPCFrameParser parser,
            int qtdQuadros, double timeoutSeg)
        {
            // The parser buffer is reset before streaming starts, so partial frames from an
            // earlier capture cannot mix into this one.
            parser.ResetBuffer();
            driver.FlushBuffers(false, true);
            driver.Write(ErgoPCConstants.CmdStartStream, 250);
            var out9 = new List<int[]>(qtdQuadros);
            DateTime fim = DateTime.UtcNow.AddSeconds(timeoutSeg);
            try
            {
                while (out9.Count < qtdQuadros && DateTime.UtcNow < fim)
                {
                    int n;
                    int q = driver.CheckRxQueue(out n);
                    // Read size follows the reported queue length, clamped to 400..8192 bytes (100
                    // queued gives 400, 20000 gives 8192); with nothing queued it asks for 512.
                    int maxB = q > 0 ? Math.Max(400, Math.Min(8192, q)) : 512;
                    var data = driver.Read(maxB, 120);
                    if (data != null && data.Length > 0)
                    {
                        var decs = parser.AlimentarBytes(data);
                        foreach (var dec in decs)
                        {
                            out9.Add(dec.AdcRaw9);
                            // Frames decoded beyond the requested count in the same batch are
                            // dropped; on timeout the list can be shorter than qtdQuadros, and
                            // callers check its length.
                            if (out9.Count >= qtdQuadros)
                                break;
                        }
                    }
                    else
                        Thread.Sleep(5);
                }
            }
            finally
            {
                // Stop and flush run even when reading throws, and their own exceptions are
                // swallowed, so any exception from the capture loop is still the one that
                // propagates.
                try { driver.Write(ErgoPCConstants.CmdStopStream, 200); }
                catch { }
                Thread.Sleep(100);
                try { driver.FlushBuffers(true, true); }
                catch { }
            }
            return out9;
        }

        // ---------- ECG Serial ----------

        /// <summary>
        /// Handshake serial: PING repetido (até 2 tentativas, com reset na segunda) até receber 'I' (0x49).
        /// Fase final envia CmdEchoE e aguarda eco 'E' (0x45) em até ~300 ms.
        /// </summary>
        public static bool AguardarHandshakeSerial(
            ErgoPCSerialRs232Driver driver, double timeoutSeg,
            out bool echoEOk)
        {
            // Returns true when PING got 'I', even if the echo check fails; echoEOk reports the
            // echo separately.
            echoEOk = false;
            bool ping = false;
            for (int retry = 0; retry < 2; retry++)
            {
                // The second round pulses a reset before pinging again; each round waits at least
                // 0.6 s regardless of timeoutSeg.
                if (retry > 0) driver.PulseReset();
                driver.FlushBuffers(false, true);
                driver.Write(ErgoPCConstants.CmdPing, 250);
                DateTime fim = DateTime.UtcNow.AddSeconds(Math.Max(0.6, timeoutSeg));
                while (DateTime.UtcNow < fim)
                {
                    var buf = driver.Read(64, 120);
                    if (buf != null && buf.Length > 0)
                    {
                        for (int i = 0; i < buf.Length; i++)
                        {
                            if (buf[i] == 0x49) { ping = true; break; }
                        }
                    }
                    if (ping) break;
                    Thread.Sleep(25);
                    driver.Write(ErgoPCConstants.CmdPing, 150);
                }
                if (ping) break;
            }
            if (!ping) return false;

            // Janela curta de leitura do eco 'E'
            Thread.Sleep(120);
            driver.FlushBuffers(false, true);
            // The echo check lasts 300 ms and a missing 'E' does not fail the handshake.
            driver.Write(ErgoPCConstants.CmdEchoE, 200);
            DateTime checkFim = DateTime.UtcNow.AddMilliseconds(300.0);
            while (DateTime.UtcNow < checkFim)
            {
                var buf = driver.Read(32, 80);
                if (buf != null && buf.Length > 0)
                {
                    for (int i = 0; i < buf.Length; i++)
                    {
                        if (buf[i] == 0x45) { echoEOk = true; break; }
                    }
                }
                if (echoEOk) break;
                Thread.Sleep(15);
            }
            driver.FlushBuffers(false, true);
            return true;
        }

        /// <summary>
        /// Calibração ECG serial: PRE → ZERO estabiliza → ZERO → captura zero →
        /// ZERO → MUX → captura linha base → 1 mV → captura pulso →
        /// PRE → ZERO → ZERO → OK / FALHA → PRE final.
        /// </summary>
        public static ResultadoCalibracao1mV ExecutarCalibracaoSerial1mV(
            ErgoPCSerialRs232Driver driver, ErgoPCSerialFrameParser parser)
        {
            // Every early exit returns r with Erro set and Sucesso false, and no calibration is
            // applied to the parser; a null parser is replaced by one built with "AUTO".
            var r = new ResultadoCalibracao1mV();
            if (parser == null) parser = new ErgoPCSerialFrameParser("AUTO");
            if (!driver.IsOpen)
            {
                r.Erro = "Driver Serial RS-232 nao esta aberto para calibracao.";
                return r;
            }

            bool echoE;
            r.PingOk = AguardarHandshakeSerial(driver, 1.5, out echoE);
            if (!r.PingOk)
            {
                r.Erro = string.Format(
                    "ECG Serial em {0} nao respondeu ao handshake 'I' (57.600 bps, DTR/RTS ON).",
                    driver.PortaCom);
                return r;
            }

            // Each mode command is followed by a fixed settle delay before the next step or
            // capture.
            driver.Write(ErgoPCConstants.CmdCalPre, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdCalZeroStab, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(500);

            // Each capture asks for 256 frames within 4.5 s; the zero stage aborts below 48 frames
            // because its offsets would be unreliable.
            var zero = CapturarQuadrosCalibracao(driver, parser, 256, 4.5);
            r.QuadrosZero = zero.Count;
            if (zero.Count < 48)
            {
                r.Erro = string.Format(
                    "Quadros insuficientes na etapa Zero/Offset Serial ({0}/256).", zero.Count);
                return r;
            }

            // Per-channel DC offset is the mean of (raw - 2048). Integer division truncates toward
            // zero, so a sum of -300 over 256 frames gives -1.
            int[] baseZero = new int[9];
            for (int k = 0; k < 9; k++)
            {
                long soma = 0;
                for (int j = 0; j < zero.Count; j++)
                    soma += zero[j][k] - ErgoPCConstants.MicromedAdcMidpoint;
                baseZero[k] = (int)(soma / zero.Count);
            }

            bool pingBase2;
            // A fresh handshake runs before each later stage; its result and echo flag are not
            // checked.
            AguardarHandshakeSerial(driver, 1.2, out pingBase2);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdCalMux, 200);
            Thread.Sleep(1000);

            var baseline = CapturarQuadrosCalibracao(driver, parser, 256, 4.5);
            r.QuadrosBase = baseline.Count;

            bool pingCal2;
            AguardarHandshakeSerial(driver, 1.2, out pingCal2);
            driver.Write(ErgoPCConstants.CmdModeCal1mV, 200);
            Thread.Sleep(1000);

            var cal1mv = CapturarQuadrosCalibracao(driver, parser, 256, 4.5);
            r.Quadros1mV = cal1mv.Count;

            // Short baseline or 1 mV captures still yield per-channel results, but the whole run
            // is marked unsuccessful.
            bool baseOk = baseline.Count >= 48 && cal1mv.Count >= 48;

            // 3 etapas: offset em zero, linha base e pulso de 1 mV.
            // A excursão aceita pode ser (nível - base) ou (-base - nível); senão usa o valor absoluto.
            var offsetsDict = new Dictionary<string, int>();
            var deltasDict = new Dictionary<string, int>();
            for (int k = 0; k < 9; k++)
            {
                string lead = ErgoPCConstants.PhysicalLeads9[k];
                int offsetDc = baseZero[k];
                long linhaBaseSoma = 0;
                for (int j = 0; j < baseline.Count; j++)
                    linhaBaseSoma += baseline[j][k] - ErgoPCConstants.MicromedAdcMidpoint - offsetDc;
                int linhaBase = baseline.Count > 0 ? (int)(linhaBaseSoma / baseline.Count) : 0;

                long cal1mvSoma = 0;
                for (int j = 0; j < cal1mv.Count; j++)
                    cal1mvSoma += cal1mv[j][k] - ErgoPCConstants.MicromedAdcMidpoint - offsetDc;
                int nivel1mV = cal1mv.Count > 0 ? (int)(cal1mvSoma / cal1mv.Count) : 0;

                // Either polarity of the pulse is accepted. Example: base 10 and level 210 gives
                // +200 in range. Base 10 and level -210 gives -220, then -10 + 210 = 200, which is
                // accepted. If neither falls in 100..400, |level - base| is used.
                int deltaPulsoPositivo = nivel1mV - linhaBase;
                int deltaPulsoNegativo = -linhaBase - nivel1mV;
                int deltaAssinado;
                if (deltaPulsoPositivo >= 100 && deltaPulsoPositivo <= 400)
                    deltaAssinado = deltaPulsoPositivo;
                else if (deltaPulsoNegativo >= 100 && deltaPulsoNegativo <= 400)
                    deltaAssinado = deltaPulsoNegativo;
                else
                    deltaAssinado = Math.Abs(nivel1mV - linhaBase);
                int deltaAbsoluto = Math.Abs(deltaAssinado);

                // A channel passes only with a 100..400 count pulse and both offset and baseline
                // within ±200 counts; any failure replaces its delta with the nominal 200 and
                // marks the whole run as failed.
                bool aprovado = deltaAbsoluto >= 100 && deltaAbsoluto <= 400
                    && Math.Abs(offsetDc) <= 200
                    && Math.Abs(linhaBase) <= 200;
                int deltaEfetivo = aprovado ? deltaAssinado : ErgoPCConstants.MicromedNominalDelta1mV;
                if (!aprovado) baseOk = false;

                offsetsDict[lead] = offsetDc;
                deltasDict[lead] = deltaEfetivo;
                var info = new CanalCalibracaoInfo();
                info.Derivacao = lead;
                info.OffsetDc = offsetDc;
                info.BaselinePosZero = linhaBase;
                info.Pulso1mVRaw = deltaAbsoluto;
                info.Delta1mVEfetivo = deltaEfetivo;
                // µV per count for a 1000 µV pulse, e.g. delta 200 gives 5.0, the same scale the
                // simulators use.
                info.UvPorLsb = Math.Round(1000.0 / Math.Abs(deltaEfetivo), 4);
                info.Aprovado = aprovado;
                r.Canais.Add(info);
            }
            // Offsets and deltas are applied even when some channels fell back to 200.
            parser.AplicarCalibracao(offsetsDict, deltasDict);

            // The closing sequence tells the device OK or FAIL from baseOk and ends in PRE mode.
            driver.Write(ErgoPCConstants.CmdCalPre, 200);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            driver.Write(
                baseOk ? ErgoPCConstants.CmdCalOk : ErgoPCConstants.CmdCalFail,
                200);
            Thread.Sleep(60);
            driver.Write(ErgoPCConstants.CmdCalPre, 200);

            r.OffsetsDc = offsetsDict;
            r.Deltas1mV = deltasDict;
            r.Sucesso = baseOk;
            // When the run fails, the fallback flag is set because failed channels carry the
            // nominal 200-count delta.
            r.CalibracaoFallbackNominal = !baseOk;
            return r;
        }

        /// <summary>
        /// Prepara o MUX para paciente no ECG serial sem calibração: PRE → ZERO ×2 → PRE.
        /// </summary>
        public static void PrepararMuxPacienteSerialSemCalibracao(ErgoPCSerialRs232Driver driver)
        {
            // Does nothing for a null or closed driver; otherwise sends the same closing mode
            // sequence as serial calibration without the OK/FAIL command.
            if (driver == null || !driver.IsOpen) return;
            driver.Write(ErgoPCConstants.CmdCalPre, 200);
            Thread.Sleep(50);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(80);
            driver.Write(ErgoPCConstants.CmdCalPre, 200);
            Thread.Sleep(60);
        }

        /// <summary>
        /// Calibração USB/Hardware: PRE → ZERO estabiliza → ZERO → captura zero →
        /// USB_ACQ → captura linha base → 1 mV → captura pulso →
        /// PRE → ZERO → USB_ACQ → OK / FALHA → PRE final.
        /// </summary>
        public static ResultadoCalibracao1mV ExecutarCalibracaoHardware1mV(
            SiUsbXpNativeDriver driver, ErgoPCFrameParser parser)
        {
            // Same stage structure as the serial calibration, but it needs at least 64 frames per
            // capture and uses USB acquisition mode with an extra flush and settle before the
            // baseline.
            var r = new ResultadoCalibracao1mV();
            if (parser == null) parser = new ErgoPCFrameParser();
            if (!driver.IsOpen)
            {
                r.Erro = "Driver USBXpress nao esta aberto para calibracao.";
                return r;
            }

            r.PingOk = AguardarHandshakePing(driver, 1.5);
            if (!r.PingOk)
            {
                r.Erro = "ECG USB Micromed nao respondeu ao handshake 'I' (0x49) em 1,5 s.";
                return r;
            }

            driver.Write(ErgoPCConstants.CmdCalPre, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdCalZeroStab, 200);
            Thread.Sleep(500);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(500);

            var zero = CapturarQuadrosCalibracao(driver, parser, 256, 4.5);
            r.QuadrosZero = zero.Count;
            if (zero.Count < 64)
            {
                r.Erro = string.Format(
                    "Quadros insuficientes na etapa Zero/Offset ({0}/256).", zero.Count);
                return r;
            }

            // Offsets are truncated means of (raw - 2048), as in the serial version.
            int[] offsets = new int[9];
            for (int k = 0; k < 9; k++)
            {
                long soma = 0;
                for (int j = 0; j < zero.Count; j++)
                    soma += zero[j][k] - ErgoPCConstants.MicromedAdcMidpoint;
                offsets[k] = (int)(soma / zero.Count);
            }

            AguardarHandshakePing(driver, 1.2);
            driver.Write(ErgoPCConstants.CmdModeUsbAcq, 200);
            Thread.Sleep(500);
            driver.FlushBuffers(false, true);
            Thread.Sleep(500);

            var baseline = CapturarQuadrosCalibracao(driver, parser, 256, 4.5);
            r.QuadrosBase = baseline.Count;

            AguardarHandshakePing(driver, 1.2);
            driver.Write(ErgoPCConstants.CmdModeCal1mV, 200);
            Thread.Sleep(1000);

            var cal1mv = CapturarQuadrosCalibracao(driver, parser, 256, 4.5);
            r.Quadros1mV = cal1mv.Count;

            bool baseOk = baseline.Count >= 64 && cal1mv.Count >= 64;

            // 3 etapas: offset em zero, linha base sem pulso e pulso de 1 mV.
            // A excursão aceita é (-base - nível); fora da faixa usa |nível - base|.
            var offsetsDict = new Dictionary<string, int>();
            var deltasDict = new Dictionary<string, int>();
            for (int k = 0; k < 9; k++)
            {
                string lead = ErgoPCConstants.PhysicalLeads9[k];
                int offsetDc = offsets[k];
                long baseSoma = 0;
                for (int j = 0; j < baseline.Count; j++)
                    baseSoma += baseline[j][k] - ErgoPCConstants.MicromedAdcMidpoint - offsetDc;
                int baselineMedio = baseline.Count > 0 ? (int)(baseSoma / baseline.Count) : 0;

                long calSoma = 0;
                for (int j = 0; j < cal1mv.Count; j++)
                    calSoma += cal1mv[j][k] - ErgoPCConstants.MicromedAdcMidpoint - offsetDc;
                int calMedio = cal1mv.Count > 0 ? (int)(calSoma / cal1mv.Count) : 0;
                // The expected excursion is -base - level. Example: base 5 and level -205 gives
                // 200. Base 5 and level 205 gives -210, which is out of range, so |205 - 5| = 200
                // is used. The value is always non-negative when it reaches the checks.
                int deltaAssinado = -baselineMedio - calMedio;
                int deltaAbsoluto = deltaAssinado < 100 || deltaAssinado > 400
                    ? Math.Abs(calMedio - baselineMedio)
                    : deltaAssinado;
                bool aprovado = deltaAbsoluto >= 100 && deltaAbsoluto <= 400
                    && Math.Abs(offsetDc) <= 200
                    && Math.Abs(baselineMedio) <= 200;
                // Failed channels fall back to 200 counts, so UvPorLsb below is 5.0 for them.
                int deltaEfetivo = aprovado ? deltaAbsoluto : ErgoPCConstants.MicromedNominalDelta1mV;
                if (!aprovado) baseOk = false;

                offsetsDict[lead] = offsetDc;
                deltasDict[lead] = deltaEfetivo;
                var info = new CanalCalibracaoInfo();
                info.Derivacao = lead;
                info.OffsetDc = offsetDc;
                info.BaselinePosZero = baselineMedio;
                info.Pulso1mVRaw = deltaAbsoluto;
                info.Delta1mVEfetivo = deltaEfetivo;
                info.UvPorLsb = Math.Round(1000.0 / deltaEfetivo, 4);
                info.Aprovado = aprovado;
                r.Canais.Add(info);
            }
            parser.AplicarCalibracao(offsetsDict, deltasDict);

            driver.Write(ErgoPCConstants.CmdCalPre, 200);
            driver.Write(ErgoPCConstants.CmdModeZero, 200);
            Thread.Sleep(500);
            // The closing sequence re-selects USB acquisition mode before OK/FAIL, where the
            // serial version sends ZERO a second time.
            driver.Write(ErgoPCConstants.CmdModeUsbAcq, 200);
            driver.Write(
                baseOk ? ErgoPCConstants.CmdCalOk : ErgoPCConstants.CmdCalFail,
                200);
            Thread.Sleep(60);
            driver.Write(ErgoPCConstants.CmdCalPre, 200);

            r.OffsetsDc = offsetsDict;
            r.Deltas1mV = deltasDict;
            r.Sucesso = baseOk;
            r.CalibracaoFallbackNominal = !baseOk;
            return r;
        }
    }
}
