/*
 * Feeds synthesized ECG frames into the USB 20-byte parser and the serial 14-byte parser. Both
 * keep state across AlimentarBytes calls: they buffer partial frames, count bytes skipped while
 * resynchronizing and track saturation. Both convert ADC counts around a 2048 baseline into
 * microvolt leads, and the frames come from ErgoPCProtocolEngine's synthesizers so each test sets
 * exact channel values.
 */
using System.Collections.Generic;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class ParserTests
    {
        /// <summary>
        /// Nine ADC channels, all set to the same value.
        /// </summary>
        private static int[] Canais(int valor)
        {
            var adc = new int[9];
            for (int i = 0; i < 9; i++) adc[i] = valor;
            return adc;
        }

        [Fact]
        public void Usb20BRessincronizaDescartandoLixo()
        {
            var p = new ErgoPCFrameParser();
            byte[] q = ErgoPCProtocolEngine.SintetizarQuadro20B(Canais(2148));
            // Three junk bytes come ahead of two good frames: both frames decode and exactly those
            // three bytes are discarded.
            var bloco = new List<byte> { 0x01, 0x55, 0x02 };
            bloco.AddRange(q);
            bloco.AddRange(q);
            List<DecodedErgoPCFrame> f = p.AlimentarBytes(bloco.ToArray());
            Assert.Equal(2, f.Count);
            Assert.Equal(3, p.BytesDescartadosResync);
            // 100 contagens x 5 uV; DIII = DII - DI = 0.
            Assert.Equal(500, f[0].LeadsUv13[0]);
            Assert.Equal(0, f[0].LeadsUv13[2]);
        }

        [Fact]
        public void Usb20BQuadroPartidoEsperaProximoBloco()
        {
            var p = new ErgoPCFrameParser();
            byte[] q = ErgoPCProtocolEngine.SintetizarQuadro20B(Canais(2048));
            // The first five bytes of a frame produce nothing. The parser keeps them and completes
            // the frame when the other 15 arrive, discarding nothing.
            Assert.Empty(p.AlimentarBytes(new[] { q[0], q[1], q[2], q[3], q[4] }));
            byte[] resto = new byte[15];
            System.Array.Copy(q, 5, resto, 0, 15);
            Assert.Single(p.AlimentarBytes(resto));
            Assert.Equal(0, p.BytesDescartadosResync);
        }

        [Fact]
        public void Usb20BIdRepetidoRejeitaPacote()
        {
            var p = new ErgoPCFrameParser();
            byte[] q = ErgoPCProtocolEngine.SintetizarQuadro20B(Canais(2048));
            q[5] = q[3]; // palavra 1 com ID 0 repetido
            Assert.Empty(p.AlimentarBytes(q));
            // The rejected packet does not count as a valid frame.
            Assert.Equal(0, p.QuadrosValidos);
        }

        [Fact]
        public void CalibracaoAplicaGanhoQ20EOffset()
        {
            var p = new ErgoPCFrameParser();
            // The first dictionary is the DI offset and the second the 1 mV deltas. The DII delta
            // of 50 leaves channel 1 at unity gain with delta 200, while the DI gain is 200/250 in
            // Q20: 0.8 × 1048576 = 838860.8, stored as 838860.
            p.AplicarCalibracao(new Dictionary<string, int> { { "DI", 10 } }, new Dictionary<string, int> { { "DI", 250 }, { "DII", 50 } });
            Assert.Equal(838860, p.GainsQ20[0]);
            Assert.Equal(1 << 20, p.GainsQ20[1]);
            Assert.Equal(200, p.Deltas1mV[1]);
            DecodedErgoPCFrame f = p.AlimentarBytes(ErgoPCProtocolEngine.SintetizarQuadro20B(Canais(2310)))[0];
            // (2310-2048-10)=252 contagens * 200/250 = 201 (truncado) * 5 uV.
            Assert.Equal(1005, f.LeadsUv13[0]);
            // DII has no offset and unity gain: 2310 - 2048 = 262 counts, × 5 uV = 1310.
            Assert.Equal(1310, f.LeadsUv13[1]);
        }

        [Fact]
        public void SaturacaoMarcaCanaisNoTrilho()
        {
            var p = new ErgoPCFrameParser();
            int[] adc = Canais(2048);
            // 0 and 4095 are the bottom and top of the 12-bit range.
            adc[2] = 0;
            adc[4] = 4095;
            DecodedErgoPCFrame f = p.AlimentarBytes(ErgoPCProtocolEngine.SintetizarQuadro20B(adc))[0];
            Assert.True(f.SaturacaoAtiva);
            Assert.True(f.CanaisSaturados9[2] && f.CanaisSaturados9[4]);
            Assert.False(f.CanaisSaturados9[0]);
            Assert.True(p.SaturacaoAtiva);
            // A following clean frame clears the parser-level flag.
            p.AlimentarBytes(ErgoPCProtocolEngine.SintetizarQuadro20B(Canais(2048)));
            Assert.False(p.SaturacaoAtiva);
        }

        /// <summary>
        /// Builds n serial 14-byte frames in V30 or V22 format, with the sequence counter starting
        /// at inicioSeq.
        /// </summary>
        private static byte[] BlocoSerial(int n, bool v30, int inicioSeq)
        {
            double t = 0;
            int seq = inicioSeq;
            return ErgoPCProtocolEngine.GerarBlocoSimuladoSerial14B(n, ref t, ref seq, v30, 72, 0);
        }

        [Fact]
        public void SerialAutoDetectaV30ComContadorERessincroniza()
        {
            var p = new ErgoPCSerialFrameParser("AUTO");
            // Three junk bytes come before a V30 block starting at sequence 14: detection settles
            // on V30, all 20 frames decode and the junk is counted.
            var bloco = new List<byte> { 0xAB, 0xCD, 0xEF };
            bloco.AddRange(BlocoSerial(20, true, 14));
            List<DecodedErgoPCFrame> f = p.AlimentarBytes(bloco.ToArray());
            Assert.Equal("V30", p.VersaoDetectada);
            Assert.Equal(20, f.Count);
            Assert.Equal(3, p.BytesDescartadosResync);
        }

        [Fact]
        public void SerialAutoDetectaV22ComNibbleZero()
        {
            var p = new ErgoPCSerialFrameParser("AUTO");
            List<DecodedErgoPCFrame> f = p.AlimentarBytes(BlocoSerial(20, false, 0));
            Assert.Equal("V22", p.VersaoDetectada);
            Assert.Equal(20, f.Count);
        }

        [Fact]
        public void SerialForcadoV30RecusaFluxoV22()
        {
            // The free text ergopc 3.0 forces V30 mode, which then accepts nothing from a V22
            // stream.
            var p = new ErgoPCSerialFrameParser("ergopc 3.0");
            Assert.Equal("V30", p.ModoVersao);
            Assert.Empty(p.AlimentarBytes(BlocoSerial(20, false, 0)));
            Assert.Equal(0, p.QuadrosValidos);
        }

        [Fact]
        public void SerialDecodificaAmostraAssinadaESaturacao()
        {
            var p = new ErgoPCSerialFrameParser("V22");
            var bloco = new List<byte>();
            int[] adc = Canais(2148);
            adc[4] = 0;
            for (int i = 0; i < 6; i++) bloco.AddRange(ErgoPCProtocolEngine.SintetizarQuadroSerial14B(adc, 0));
            List<DecodedErgoPCFrame> f = p.AlimentarBytes(bloco.ToArray());
            Assert.Equal(6, f.Count);
            // AdcRaw9 keeps the raw 2148, and the lead uses the same 100 counts × 5 uV as USB; the
            // channel at 0 is flagged saturated.
            Assert.Equal(2148, f[0].AdcRaw9[0]);
            Assert.Equal(500, f[0].LeadsUv13[0]);
            Assert.True(f[0].CanaisSaturados9[4]);
            Assert.True(p.SaturacaoAtiva);
        }
    }
}
