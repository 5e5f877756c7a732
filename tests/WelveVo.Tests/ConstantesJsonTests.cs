/*
 * Checks the text normalizers for treadmill model, ECG mode and COM port, the tolerant
 * MiniJsonHelper readers, the ZLIB64 compression round trip, and saving and loading the station
 * config. Each normalizer maps free text, aliases or numeric codes to one canonical constant, and
 * falls back to a default or an empty string on input it cannot read.
 */
using System.IO;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class ConstantesJsonTests
    {
        /// <summary>
        /// Unknown and null input fall back to CENTURION_200. KT200 maps there too, while plain kt
        /// stays an Inbramed model.
        /// </summary>
        [Theory]
        [InlineData("super atl", "INBRAMED_SUPER_ATL")]
        [InlineData("Ciclo CG1200", "INBRAMED_CG12")]
        [InlineData("centurion-300", "CENTURION_300")]
        [InlineData("KT200", "CENTURION_200")]
        [InlineData("kt", "INBRAMED_KT")]
        [InlineData("desconhecido", "CENTURION_200")]
        [InlineData(null, "CENTURION_200")]
        public void NormalizaModeloEsteira(string bruto, string esperado)
        {
            Assert.Equal(esperado, ErgoPCConstants.NormalizeEsteiraModelo(bruto));
        }

        /// <summary>
        /// Numeric codes share the mapping with names: 2 means USB, 0 means V22, and anything
        /// unrecognised becomes SERIAL_AUTO.
        /// </summary>
        [Theory]
        [InlineData("usb", "USB_DIRETO")]
        [InlineData("2", "USB_DIRETO")]
        [InlineData("v3.0", "SERIAL_V30")]
        [InlineData("2230", "SERIAL_V30")]
        [InlineData("0", "SERIAL_V22")]
        [InlineData("sem ecg", "SOMENTE_ERGOMETRO")]
        [InlineData("xyz", "SERIAL_AUTO")]
        public void NormalizaModoEcg(string bruto, string esperado)
        {
            Assert.Equal(esperado, ErgoPCConstants.NormalizeEcgModo(bruto));
        }

        /// <summary>
        /// A bare number gains the COM prefix, and the device-path prefix and leading zeros are
        /// stripped. 256, 0 and blanks give an empty string, and a non-numeric name is only
        /// upper-cased.
        /// </summary>
        [Theory]
        [InlineData("4", "COM4")]
        [InlineData(@"\\.\com12", "COM12")]
        [InlineData("COM07", "COM7")]
        [InlineData("COM256", "")]
        [InlineData("0", "")]
        [InlineData("  ", "")]
        [InlineData("comx", "COMX")]
        public void NormalizaPortaCom(string bruto, string esperado)
        {
            Assert.Equal(esperado, ErgoPCConstants.NormalizePortaCom(bruto));
        }

        [Fact]
        public void LeitoresJsonDevolvemPadraoQuandoAusenteOuInvalido()
        {
            // Keys match regardless of case and escaped quotes are unescaped; a null or numeric
            // value gives the string default.
            string json = "{\"a\": \"x\\\"y\", \"n\": null, \"b\": TRUE, \"q\": \"true\", \"i\": 3.5, \"g\": 99999999999, \"d\": 1e3, \"o\": {\"s\": {\"t\": \"}\"}}, \"z\": null}";
            Assert.Equal("x\"y", MiniJsonHelper.ExtractString(json, "A", "p"));
            Assert.Equal("p", MiniJsonHelper.ExtractString(json, "n", "p"));
            Assert.Equal("p", MiniJsonHelper.ExtractString(json, "i", "p"));
            // A bare TRUE literal is read regardless of case, but the quoted string true is not a
            // boolean.
            Assert.True(MiniJsonHelper.ExtractBool(json, "b", false));
            Assert.False(MiniJsonHelper.ExtractBool(json, "q", false));
            // 3.5 truncates to 3, and 99999999999 exceeds the int range, so it gives the default.
            Assert.Equal(3, MiniJsonHelper.ExtractInt(json, "i", 0));
            Assert.Equal(-1, MiniJsonHelper.ExtractInt(json, "g", -1));
            // The number reader stops at the exponent, so 1e3 reads as 1.0; null gives no value.
            Assert.Equal(1.0, MiniJsonHelper.ExtractNullableDouble(json, "d"));
            Assert.Null(MiniJsonHelper.ExtractNullableDouble(json, "n"));
            // Brace matching skips braces inside strings, so the quoted closing brace does not end
            // the object. A null value and a missing key both give null.
            Assert.Equal("{\"s\": {\"t\": \"}\"}}", MiniJsonHelper.ExtractSubObject(json, "o"));
            Assert.Null(MiniJsonHelper.ExtractSubObject(json, "z"));
            Assert.Null(MiniJsonHelper.ExtractSubObject(json, "ausente"));
        }

        [Fact]
        public void Zlib64IdaEVoltaEConfereAdler32()
        {
            byte[] dados = new byte[5000];
            for (int i = 0; i < dados.Length; i++) dados[i] = (byte)(i * 7);
            string z = ErgoPCProtocolEngine.CompressZlib64(dados);
            Assert.StartsWith("ZLIB64:", z);
            Assert.Equal(dados, ErgoPCProtocolEngine.DecompressZlib64(z));
            // Adler-32 is checked against a fixed reference value for a short ASCII string.
            Assert.Equal(0x11E60398u, ErgoPCProtocolEngine.ComputeAdler32(System.Text.Encoding.ASCII.GetBytes("Wikipedia")));

            byte[] bruto = ErgoPCProtocolEngine.CompressZlibBytes(dados);
            // Flipping the last byte corrupts the zlib Adler-32 trailer, so decompressing must
            // throw InvalidDataException. Plain Base64 without the ZLIB64 prefix is still decoded
            // and checked.
            bruto[bruto.Length - 1] ^= 0xFF;
            Assert.Throws<InvalidDataException>(() => ErgoPCProtocolEngine.DecompressZlib64(System.Convert.ToBase64String(bruto)));
            // Base64 that decodes to no valid zlib stream also throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ErgoPCProtocolEngine.DecompressZlib64("AAAAAAAA"));
        }

        [Fact]
        public void ConfigSalvaNormalizadaECarregaDeVolta()
        {
            // The directory is not created here, so Save must create it, and finally deletes it
            // only if it exists.
            string dir = Path.Combine(Path.GetTempPath(), "cfg_" + System.Guid.NewGuid().ToString("N"));
            string arq = Path.Combine(dir, "estacao_config.json");
            try
            {
                var cfg = new EstacaoLocalConfig();
                cfg.ServidorUrl = "http://127.0.0.1:1";
                cfg.EstacaoId = "SALA_\"02\"";
                cfg.EcgModo = "usb";
                cfg.EcgPortaCom = "4";
                cfg.EsteiraModelo = "super atl";
                cfg.AutoUpdateLan = false;
                // Save stores normalized values: usb becomes USB_DIRETO, 4 becomes COM4 and super
                // atl becomes INBRAMED_SUPER_ATL. The quotes in the station id survive the round
                // trip.
                cfg.Save(arq);
                EstacaoLocalConfig lido = EstacaoLocalConfig.LoadOrDefault(arq);
                Assert.Equal("http://127.0.0.1:1", lido.ServidorUrl);
                Assert.Equal("SALA_\"02\"", lido.EstacaoId);
                Assert.Equal("USB_DIRETO", lido.EcgModo);
                Assert.Equal("COM4", lido.EcgPortaCom);
                Assert.Equal("INBRAMED_SUPER_ATL", lido.EsteiraModelo);
                Assert.False(lido.AutoUpdateLan);
                // AutoCalibrar1mV was never set and comes back true.
                Assert.True(lido.AutoCalibrar1mV);
                // A missing file yields defaults instead of failing.
                Assert.Equal(ErgoPCConstants.DefaultEstacaoId, EstacaoLocalConfig.LoadOrDefault(Path.Combine(dir, "nao_existe.json")).EstacaoId);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
