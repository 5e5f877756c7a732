/*
 * Turns a raw byte stream into calibrated frames. Incoming chunks are appended to a buffer that
 * persists between calls, and the buffer is scanned for the 0x55 0xAA tag. Each 20-byte packet is
 * then checked, unpacked into nine 12-bit samples placed by their IDs, calibrated, and combined
 * into thirteen clamped microvolt outputs. Rejected bytes are dropped one at a time and counted,
 * and a partial packet waits in the buffer for the next call.
 */
using System.Collections.Generic;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Decodifica pacotes de 20 bytes:
    ///   tag 0x55AA + 9 pares (uint16 LE, 4-bit ID, 12-bit valor).
    /// </summary>
    public class ErgoPCFrameParser : IErgoPCFrameParser
    {
        private readonly List<byte> _buf = new List<byte>(4096);
        private long _quadrosValidos;
        private long _bytesDescartadosResync;
        private bool _saturacaoAtiva;

        public readonly int[] OffsetsDc = new int[9];
        /// <summary>
        /// Q20 fixed point, where 1&lt;&lt;20 is a factor of 1; AplicarCalibracao sets it together
        /// with Deltas1mV.
        /// </summary>
        public readonly int[] GainsQ20 = new int[9];
        public readonly int[] Deltas1mV = new int[9];
        public readonly bool[] CanaisSaturados = new bool[9];
        public long QuadrosValidos { get { return _quadrosValidos; } }
        public long BytesDescartadosResync { get { return _bytesDescartadosResync; } }
        public bool SaturacaoAtiva { get { return _saturacaoAtiva; } }

        public ErgoPCFrameParser()
        {
            for (int i = 0; i < 9; i++)
            {
                OffsetsDc[i] = 0;
                Deltas1mV[i] = 200;
                GainsQ20[i] = (1 << 20);
                CanaisSaturados[i] = false;
            }
        }

        public void ResetBuffer() { _buf.Clear(); }

        /// <summary>
        /// Channels are matched by the name at the same index of ErgoPCConstants.PhysicalLeads9. A
        /// missing key keeps the current value, and a delta outside 100..400 restores the defaults.
        /// The gain is 200/d in Q20; for example, d = 250 gives 209715200 / 250 = 838860.
        /// </summary>
        public void AplicarCalibracao(Dictionary<string, int> offsets, Dictionary<string, int> deltas)
        {
            for (int i = 0; i < 9; i++)
            {
                string pos = ErgoPCConstants.PhysicalLeads9[i];
                if (offsets != null && offsets.ContainsKey(pos))
                {
                    OffsetsDc[i] = offsets[pos];
                }
                if (deltas != null && deltas.ContainsKey(pos))
                {
                    int d = deltas[pos];
                    if (d >= 100 && d <= 400)
                    {
                        Deltas1mV[i] = d;
                        GainsQ20[i] = (ErgoPCConstants.MicromedNominalDelta1mV << 20) / d;
                    }
                    else
                    {
                        Deltas1mV[i] = 200;
                        GainsQ20[i] = (1 << 20);
                    }
                }
            }
        }

        /// <summary>
        /// Limita a amostra a +-9500 µV; valores acima viram no maximo.
        /// </summary>
        private static int ClampUv(double v)
        {
            // Math.Round rounds halves to even, so 2.5 gives 2; the halved terms of the augmented
            // leads can land exactly on .5.
            int r = (int)System.Math.Round(v);
            if (r < -9500) return -9500;
            if (r > 9500) return 9500;
            return r;
        }

        public List<DecodedErgoPCFrame> AlimentarBytes(byte[] chunk)
        {
            var saida = new List<DecodedErgoPCFrame>();
            if (chunk == null || chunk.Length == 0) return saida;

            _buf.AddRange(chunk);

            // Union of saturation over every packet decoded in this call, copied to the public
            // fields only after the loop.
            bool[] saturados = new bool[9];
            bool alguemSaturado = false;

            while (_buf.Count >= ErgoPCConstants.MicromedFrameBytes)
            {
                // Resync: lookahead do prefixo 0x55 0xAA
                int p = -1;
                for (int i = 0; i <= _buf.Count - 2; i++)
                {
                    if (_buf[i] == 0x55 && _buf[i + 1] == 0xAA) { p = i; break; }
                }
                // When no tag is found, all but the last byte is dropped, since that byte may be
                // the 0x55 of a tag split across chunks.
                if (p < 0)
                {
                    int desc = System.Math.Max(0, _buf.Count - 1);
                    if (desc <= 0)
                    {
                        break;
                    }
                    _bytesDescartadosResync += desc;
                    _buf.RemoveRange(0, desc);
                    break;
                }
                if (p > 0)
                {
                    _bytesDescartadosResync += p;
                    _buf.RemoveRange(0, p);
                }
                if (_buf.Count < ErgoPCConstants.MicromedFrameBytes) break;

                int[] adc = new int[9];
                bool[] idVisto = new bool[9];
                bool[] canalSat = new bool[9];
                bool ok = true;
                bool bSat = false;
                for (int j = 0; j < 9; j++)
                {
                    // Word j is bytes 2+2j and 3+2j, low byte first: 0x34, 0x21 gives 0x2134,
                    // which is ID 2 with value 0x134 = 308.
                    int o = 2 + j * 2;
                    ushort w = (ushort)(_buf[o] | (_buf[o + 1] << 8));
                    int id = (w >> 12) & 0x0F;
                    int vRaw = w & 0x0FFF;
                    // Each ID from 0 to 8 must appear exactly once; an ID of 9 or more, or a
                    // repeated ID, rejects the packet.
                    if (id < 0 || id >= 9 || idVisto[id]) { ok = false; break; }
                    idVisto[id] = true;
                    adc[id] = vRaw;
                    bool s = (vRaw <= 16) || (vRaw >= 4079);
                    canalSat[id] = s;
                    if (s) bSat = true;
                }
                // A rejected packet, such as a 0x55 0xAA pair inside sample data, loses only its
                // first byte, so the next scan starts one byte further on.
                if (!ok)
                {
                    _bytesDescartadosResync++;
                    _buf.RemoveAt(0);
                    continue;
                }
                _buf.RemoveRange(0, ErgoPCConstants.MicromedFrameBytes);
                _quadrosValidos++;
                // Only an accepted packet joins the call-wide saturation union.
                for (int k = 0; k < 9; k++) saturados[k] |= canalSat[k];
                alguemSaturado |= bSat;

                // uV = (ADC-2048-offset) * ganho Q20 do canal * 5
                double[] escala = new double[9];
                for (int k = 0; k < 9; k++)
                {
                    // Long arithmetic keeps the gain product from overflowing int. The division
                    // truncates before the factor of 5 is applied, so outputs move in 5 µV steps;
                    // for example, 2148 with offset 0 and unit gain gives 100 counts, or 500 µV.
                    long diff = adc[k] - ErgoPCConstants.MicromedAdcMidpoint - OffsetsDc[k];
                    long contrib = (diff * GainsQ20[k]) / (1L << 20);
                    escala[k] = contrib * 5.0;
                }

                // Derivacao fisiologica Einthoven / Wilson / Goldberger
                double VI = escala[0], VII = escala[1];
                // Outputs 0 to 5 are I, II, III = II - I, aVR = -(I+II)/2, aVL = I - II/2 and aVF
                // = II - I/2. Channels 3 to 8 go to outputs 6 to 11, and channel 2 goes to output
                // 12.
                int[] outp = new int[13];
                outp[0] = ClampUv(VI);
                outp[1] = ClampUv(VII);
                outp[2] = ClampUv(VII - VI);
                outp[3] = ClampUv(-(VI * 0.5) - (VII * 0.5));
                outp[4] = ClampUv(VI - (VII * 0.5));
                outp[5] = ClampUv(VII - (VI * 0.5));
                outp[6] = ClampUv(escala[3]);
                outp[7] = ClampUv(escala[4]);
                outp[8] = ClampUv(escala[5]);
                outp[9] = ClampUv(escala[6]);
                outp[10] = ClampUv(escala[7]);
                outp[11] = ClampUv(escala[8]);
                outp[12] = ClampUv(escala[2]);

                DecodedErgoPCFrame f = new DecodedErgoPCFrame();
                f.AdcRaw9 = adc;
                f.LeadsUv13 = outp;
                f.SaturacaoAtiva = bSat;
                f.CanaisSaturados9 = canalSat;
                saida.Add(f);
            }

            // A call that decodes nothing keeps the previous saturation state.
            if (saida.Count > 0)
            {
                for (int k = 0; k < 9; k++) CanaisSaturados[k] = saturados[k];
                _saturacaoAtiva = alguemSaturado;
            }
            return saida;
        }
    }
}
