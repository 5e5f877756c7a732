/*
 * Decodes 14-byte serial packets that carry no start tag, so framing is found from the sequence
 * nibble in each packet's last byte. TentarSincronizar locks onto a packet boundary by looking for
 * a counting nibble (V30) or a zero nibble (V22), as ModoVersao allows. While the lock holds,
 * AlimentarBytes takes packets from the front of the buffer; it tolerates one bad nibble and drops
 * the lock on the second in a row. Each packet is unpacked into nine 12-bit samples, recentred,
 * calibrated and combined into thirteen clamped microvolt outputs. Changing the mode or calling
 * ResetBuffer discards buffered bytes and the lock.
 */
using System;
using System.Collections.Generic;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Decodifica pacotes seriais de 14 bytes (9 canais de 12 bits,
    /// MSB first) do protocolo ErgoPC 3.0/2.2.
    /// O nibble baixo do ultimo byte carrega a sequencia: contador
    /// circular 0..15 (V30) ou zero (V22).
    /// </summary>
    public class ErgoPCSerialFrameParser : IErgoPCFrameParser
    {
        private readonly List<byte> _buf = new List<byte>(4096);
        private long _quadrosValidos;
        private long _bytesDescartadosResync;
        private bool _saturacaoAtiva;
        /// <summary>
        /// Lock state shared by TentarSincronizar and AlimentarBytes. While locked, packets are
        /// read from the buffer front with no search, and _expectedSeq is used only for V30.
        /// </summary>
        private bool _locked;
        private int _expectedSeq;
        private int _errStreak;

        public readonly int[] OffsetsDc = new int[9];
        public readonly int[] GainsQ20 = new int[9];
        public readonly int[] Deltas1mV = new int[9];
        public readonly bool[] CanaisSaturados = new bool[9];

        public long QuadrosValidos { get { return _quadrosValidos; } }
        public long BytesDescartadosResync { get { return _bytesDescartadosResync; } }
        public bool SaturacaoAtiva { get { return _saturacaoAtiva; } }
        /// <summary>
        /// ModoVersao is the requested mode (AUTO, V22 or V30). VersaoDetectada is the layout found
        /// at sync, and in AUTO it is empty until a lock is made.
        /// </summary>
        public string ModoVersao { get; private set; }
        public string VersaoDetectada { get; private set; }

        public ErgoPCSerialFrameParser(string modoVersao)
        {
            for (int i = 0; i < 9; i++)
            {
                OffsetsDc[i] = 0;
                Deltas1mV[i] = 200;
                GainsQ20[i] = (1 << 20);
                CanaisSaturados[i] = false;
            }
            // AUTO is set first so that DefinirModoVersao resets only when another mode is asked
            // for; null or AUTO leaves VersaoDetectada empty.
            ModoVersao = "AUTO";
            VersaoDetectada = "";
            DefinirModoVersao(modoVersao);
        }

        public void DefinirModoVersao(string modoVersao)
        {
            string desejado = (modoVersao ?? "AUTO").Trim().ToUpperInvariant();
            string normalizado = "AUTO";
            // Text containing 22 or 2.2 selects V22; otherwise text containing 30 or 3.0 selects
            // V30; anything else gives AUTO. For example, "ergopc 3.0" gives V30, and null gives
            // AUTO.
            if (desejado.Contains("22") || desejado.Contains("2.2"))
            {
                normalizado = "V22";
            }
            else if (desejado.Contains("30") || desejado.Contains("3.0"))
            {
                normalizado = "V30";
            }
            // The buffer and lock are dropped only when the normalized mode actually changes.
            if (!string.Equals(normalizado, ModoVersao, StringComparison.Ordinal))
            {
                ModoVersao = normalizado;
                ResetBuffer();
            }
        }

        public void ResetBuffer()
        {
            _buf.Clear();
            _locked = false;
            _expectedSeq = 0;
            _errStreak = 0;
            // A forced mode is known before any sync, while in AUTO the version stays empty until
            // TentarSincronizar finds one.
            VersaoDetectada = (ModoVersao == "AUTO") ? "" : ModoVersao;
        }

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
        /// Reads the 12 bits as two's complement: 0x7FF gives 2047, 0x800 gives -2048 and 0xFFF
        /// gives -1.
        /// </summary>
        private static int SignExtend12(int u12)
        {
            int v = u12 & 0x0FFF;
            if ((v & 0x0800) == 0) return v;
            return v - 0x1000;
        }

        private static int ClampUv(double v)
        {
            int r = (int)Math.Round(v);
            if (r < -9500) return -9500;
            if (r > 9500) return 9500;
            return r;
        }

        private bool TentarSincronizar()
        {
            const int PKT = ErgoPCConstants.MicromedSerialFrameBytes;
            // At least five whole packets must be buffered, and maxOff leaves five packets after
            // every offset tried, so each test sees at least five sequence nibbles.
            int need = PKT * 5;
            if (_buf.Count < need) return false;

            int maxOff = _buf.Count - need + 1;

            if (ModoVersao == "AUTO" || ModoVersao == "V30")
            {
                // From each offset, up to eight consecutive packets must carry nibbles counting up
                // by one modulo 16, for example 14, 15, 0, 1, 2, and the first passing offset
                // wins. In AUTO this test runs before V22, and all-zero nibbles fail it at the
                // second packet.
                for (int off = 0; off < maxOff; off++)
                {
                    int checkN = Math.Min(8, (_buf.Count - off) / PKT);
                    int seq0 = _buf[off + PKT - 1] & 0x0F;
                    bool ok = true;
                    for (int n = 0; n < checkN; n++)
                    {
                        int sn = _buf[off + n * PKT + PKT - 1] & 0x0F;
                        if (sn != ((seq0 + n) & 0x0F)) { ok = false; break; }
                    }
                    if (ok)
                    {
                        if (off > 0)
                        {
                            _bytesDescartadosResync += off;
                            _buf.RemoveRange(0, off);
                        }
                        VersaoDetectada = "V30";
                        // The expected value is the first packet's own nibble, because
                        // AlimentarBytes checks that packet next.
                        _expectedSeq = seq0;
                        _errStreak = 0;
                        _locked = true;
                        return true;
                    }
                }
            }

            if (ModoVersao == "AUTO" || ModoVersao == "V22")
            {
                int melhorOff = -1;
                int melhorScore = -1;
                // Only offsets within one packet length are tried, and up to ten packets from the
                // offset must end in a zero nibble.
                int offSearch = Math.Min(maxOff, PKT);
                int[] monoIdx = new int[] { 1, 4, 7, 10 };
                for (int off = 0; off < offSearch; off++)
                {
                    int checkN = Math.Min(10, (_buf.Count - off) / PKT);
                    bool candidate = true;
                    for (int n = 0; n < checkN; n++)
                    {
                        int sn = _buf[off + n * PKT + PKT - 1] & 0x0F;
                        if (sn != 0x00) { candidate = false; break; }
                    }
                    if (candidate)
                    {
                        // Passing offsets are ranked by score. Over up to five packets, each low
                        // nibble of bytes 1, 4, 7 and 10 that is 0 or F adds 3. Those nibbles are
                        // the top bits of c1, c3, c5 and c7, so 0 or F means the signed sample
                        // lies between -256 and 255. Because the comparison is strict, the lowest
                        // offset wins a tie.
                        int score = 0;
                        int monoChecks = Math.Min(5, checkN);
                        for (int n = 0; n < monoChecks; n++)
                        {
                            int pBase = off + n * PKT;
                            for (int k = 0; k < monoIdx.Length; k++)
                            {
                                int nib = _buf[pBase + monoIdx[k]] & 0x0F;
                                if (nib == 0x00 || nib == 0x0F) score += 3;
                            }
                        }
                        if (score > melhorScore)
                        {
                            melhorScore = score;
                            melhorOff = off;
                        }
                    }
                }
                if (melhorOff >= 0)
                {
                    if (melhorOff > 0)
                    {
                        _bytesDescartadosResync += melhorOff;
                        _buf.RemoveRange(0, melhorOff);
                    }
                    VersaoDetectada = "V22";
                    _expectedSeq = 0;
                    _errStreak = 0;
                    _locked = true;
                    return true;
                }
            }

            // With no match, only the last 69 bytes are kept, one short of five packets, so later
            // calls retest those offsets once more bytes arrive.
            int descarte = _buf.Count - (need - 1);
            if (descarte > 0)
            {
                _bytesDescartadosResync += descarte;
                _buf.RemoveRange(0, descarte);
            }
            return false;
        }

        public List<DecodedErgoPCFrame> AlimentarBytes(byte[] chunk)
        {
            var saida = new List<DecodedErgoPCFrame>();
            if (chunk == null || chunk.Length == 0) return saida;

            _buf.AddRange(chunk);
            const int PKT = ErgoPCConstants.MicromedSerialFrameBytes;
            bool[] saturados = new bool[9];
            bool alguemSaturado = false;

            // When unlocked, a sync attempt runs first; if it fails, the loop ends and the bytes
            // wait for the next chunk.
            while ((_locked || TentarSincronizar()) && _buf.Count >= PKT)
            {
                int seqPkt = _buf[PKT - 1] & 0x0F;
                // Falls back to the requested mode, or to V30 in AUTO, when no version has been
                // detected yet.
                string versaoAtual = !string.IsNullOrEmpty(VersaoDetectada) ? VersaoDetectada : (ModoVersao == "V22" ? "V22" : "V30");
                bool seqEsperado = (versaoAtual == "V30") ? (seqPkt == _expectedSeq) : (seqPkt == 0);
                // A single bad nibble is tolerated: the packet is still decoded, and in V30 the
                // expected value still advances. A second mismatch in a row drops the lock and one
                // byte, and the next pass resynchronizes.
                if (!seqEsperado)
                {
                    _errStreak++;
                    if (_errStreak >= 2)
                    {
                        _locked = false;
                        _errStreak = 0;
                        _bytesDescartadosResync++;
                        _buf.RemoveAt(0);
                        continue;
                    }
                    if (versaoAtual == "V30") _expectedSeq = (_expectedSeq + 1) & 0x0F;
                }
                else
                {
                    _errStreak = 0;
                    if (versaoAtual == "V30") _expectedSeq = (seqPkt + 1) & 0x0F;
                }

                // Every three bytes hold two samples, most significant bits first: 0x12, 0x34,
                // 0x56 give c0 = 0x123 and c1 = 0x456. c8 takes byte 12 and the high nibble of
                // byte 13, whose low nibble is the sequence.
                int c0 = ((_buf[0] & 0xFF) << 4) | ((_buf[1] >> 4) & 0x0F);
                int c1 = ((_buf[1] & 0x0F) << 8) | (_buf[2] & 0xFF);
                int c2 = ((_buf[3] & 0xFF) << 4) | ((_buf[4] >> 4) & 0x0F);
                int c3 = ((_buf[4] & 0x0F) << 8) | (_buf[5] & 0xFF);
                int c4 = ((_buf[6] & 0xFF) << 4) | ((_buf[7] >> 4) & 0x0F);
                int c5 = ((_buf[7] & 0x0F) << 8) | (_buf[8] & 0xFF);
                int c6 = ((_buf[9] & 0xFF) << 4) | ((_buf[10] >> 4) & 0x0F);
                int c7 = ((_buf[10] & 0x0F) << 8) | (_buf[11] & 0xFF);
                int c8 = ((_buf[12] & 0xFF) << 4) | ((_buf[13] >> 4) & 0x0F);
                _buf.RemoveRange(0, PKT);

                // The last sample on the wire, c8, goes to index 2 and so ends up in output 12,
                // while c2 to c7 feed outputs 6 to 11.
                int[] adc = new int[9] { c0, c1, c8, c2, c3, c4, c5, c6, c7 };

                int[] raw = new int[9];
                bool[] canalSat = new bool[9];
                bool bSat = false;
                for (int i = 0; i < 9; i++)
                {
                    // Sign extension plus 2048 maps the signed sample onto 0..4095 with zero at
                    // 2048: 0x000 gives 2048, 0xFFF gives 2047 and 0x800 gives 0.
                    int v = SignExtend12(adc[i]) + ErgoPCConstants.MicromedAdcMidpoint;
                    if (v < 0) v = 0;
                    if (v > 4095) v = 4095;
                    raw[i] = v;
                    // A value within 16 counts of either end of 0..4095 counts as saturated.
                    bool sat = (v <= 16) || (v >= 4079);
                    canalSat[i] = sat;
                    if (sat) { bSat = true; saturados[i] = true; alguemSaturado = true; }
                }

                _quadrosValidos++;

                double[] escala = new double[9];
                for (int k = 0; k < 9; k++)
                {
                    // For example, raw 1948 with offset 0 and delta 400 (gain 524288) gives -100 *
                    // 524288 / 1048576 = -50 counts, or -250 µV.
                    long diff = raw[k] - ErgoPCConstants.MicromedAdcMidpoint - OffsetsDc[k];
                    long contrib = (diff * GainsQ20[k]) / (1L << 20);
                    escala[k] = contrib * 5.0;
                }

                double VI = escala[0], VII = escala[1];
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
                f.AdcRaw9 = raw;
                f.LeadsUv13 = outp;
                f.SaturacaoAtiva = bSat;
                f.CanaisSaturados9 = canalSat;
                saida.Add(f);
            }

            // Flags are the union over this call's packets; a call that decodes nothing keeps the
            // previous values.
            if (saida.Count > 0)
            {
                for (int k = 0; k < 9; k++) CanaisSaturados[k] = saturados[k];
                _saturacaoAtiva = alguemSaturado;
            }
            return saida;
        }
    }
}
