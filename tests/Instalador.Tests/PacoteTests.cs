/*
 * Tests the embedded package and the install engine without the window. One test checks the
 * verification log, which has one OK line per entry. Another installs into a temp folder twice:
 * first it checks how loose inputs are normalised, then it checks that PreservarConfigExistente
 * keeps the earlier config. Pacote builds a package in memory in the layout the reader expects.
 * This lets the last test feed in a wrong magic, a path that climbs with '..', a flipped hash byte
 * or a cut-short compressed body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class PacoteTests
    {
        [Fact]
        public void VerificaPacoteEmbarcadoLinhaOkPorEntrada()
        {
            var linhas = new List<string>();
            // Verification returns 0 and numbers each entry's OK line; the last line is a success
            // summary.
            Assert.Equal(0, InstallerEngine.VerificarPacoteEmbarcado(linhas.Add));
            Assert.Contains(linhas, l => l.Contains("[OK #01] WelreTecErgoPCBridge.exe"));
            Assert.Contains(linhas, l => l.Contains("[OK #02] drivers\\USB_ECG\\MMDECG.inf"));
            Assert.Contains(linhas, l => l.Contains("[OK #03] drivers\\Centurion_300\\MMDC300.inf"));
            Assert.StartsWith("[SUCESSO]", linhas[linhas.Count - 1]);
        }

        /// <summary>
        /// Temp folder, local server URL, and the drivers, hosts and shortcuts steps all skipped.
        /// </summary>
        internal static InstallerExecutionOptions OpcoesTemp(string dir)
        {
            var opt = new InstallerExecutionOptions();
            opt.InstallDir = dir;
            opt.ServidorUrl = "http://127.0.0.1:9";
            opt.SkipDrivers = true;
            opt.SkipHosts = true;
            opt.SkipShortcuts = true;
            return opt;
        }

        [Fact]
        public void InstalaAgenteConfigNormalizadaEScriptsEPreservaConfig()
        {
            string dir = Path.Combine(Path.GetTempPath(), "inst_" + Guid.NewGuid().ToString("N"));
            try
            {
                InstallerExecutionOptions opt = OpcoesTemp(dir);
                // Inputs use loose forms, and the asserts below expect normalised ones: "usb"
                // becomes USB_DIRETO, "4" becomes COM4, "super atl" becomes INBRAMED_SUPER_ATL and
                // "com3" becomes COM3.
                opt.EstacaoId = "SALA_02";
                opt.EcgModo = "usb";
                opt.EcgCom = "4";
                opt.EsteiraModelo = "super atl";
                opt.EsteiraCom = "com3";
                var log = new List<string>();
                Assert.Equal(0, InstallerEngine.ExecutarInstalacao(opt, log.Add));
                byte[] exe = File.ReadAllBytes(Path.Combine(dir, "WelreTecErgoPCBridge.exe"));
                Assert.Equal((byte)'M', exe[0]);
                Assert.True(File.Exists(Path.Combine(dir, "Iniciar_Ponte_LAN_WelreTec.bat")));
                Assert.True(File.Exists(Path.Combine(dir, "Diagnosticar_Instalacao_ErgoPC.bat")));
                EstacaoLocalConfig cfg = EstacaoLocalConfig.LoadOrDefault(Path.Combine(dir, "estacao_config.json"));
                Assert.Equal("SALA_02", cfg.EstacaoId);
                Assert.Equal("USB_DIRETO", cfg.EcgModo);
                Assert.Equal("COM4", cfg.EcgPortaCom);
                Assert.Equal("INBRAMED_SUPER_ATL", cfg.EsteiraModelo);
                Assert.Equal("COM3", cfg.EsteiraPortaCom);
                Assert.Equal("http://127.0.0.1:9", cfg.ServidorUrl);

                // The second run uses fresh options with no station id; with
                // PreservarConfigExistente the earlier SALA_02 remains and the log reports the
                // file as preserved.
                InstallerExecutionOptions opt2 = OpcoesTemp(dir);
                opt2.PreservarConfigExistente = true;
                log.Clear();
                Assert.Equal(0, InstallerEngine.ExecutarInstalacao(opt2, log.Add));
                Assert.Contains(log, l => l.Contains("[PRESERVADO] estacao_config.json"));
                Assert.Equal("SALA_02", EstacaoLocalConfig.LoadOrDefault(Path.Combine(dir, "estacao_config.json")).EstacaoId);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Layout written here: the ASCII magic, then an int32 entry count of 1, then the entry's
        /// UTF-8 name length and bytes, its original length, its gzip length, the 32-byte SHA-256
        /// of the uncompressed data, and the gzip body. shaErrado flips the low bit of the hash's
        /// last byte, and cortar drops that many bytes from the end of the body.
        /// </summary>
        private static MemoryStream Pacote(string magia, string nome, byte[] dados, bool shaErrado, int cortar)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(magia));
            w.Write(1);
            var gz = new MemoryStream();
            // leaveOpen keeps gz usable after disposal has flushed the gzip trailer, so the length
            // read below is final.
            using (var z = new GZipStream(gz, CompressionMode.Compress, true)) z.Write(dados, 0, dados.Length);
            byte[] n = Encoding.UTF8.GetBytes(nome);
            w.Write(n.Length);
            w.Write(n);
            w.Write(dados.Length);
            w.Write((int)gz.Length);
            byte[] sha;
            using (var s = SHA256.Create()) sha = s.ComputeHash(dados);
            if (shaErrado) sha[31] ^= 1;
            w.Write(sha);
            // Only the body is shortened; the header still declares the full compressed length, so
            // a reader runs out of data.
            w.Write(gz.ToArray(), 0, (int)gz.Length - cortar);
            w.Flush();
            return ms;
        }

        [Fact]
        public void ArquivoPakRecusaPacotesInvalidos()
        {
            byte[] dados = Encoding.ASCII.GetBytes("conteudo de teste do pacote");
            // A leading slash and forward slashes come back as a relative path with backslashes,
            // so /a/b.txt gives a\b.txt.
            using (var ok = Pacote("ERGP13PK", "/a/b.txt", dados, false, 0))
            {
                PakEntryMeta m = MinedorPakArchive.ReadManifestFromStream(ok)[0];
                Assert.Equal("a\\b.txt", m.RelativePath);
                Assert.Equal(dados, MinedorPakArchive.ExtractEntryBytes(ok, m));
            }
            Assert.Throws<InvalidDataException>(() => MinedorPakArchive.ReadManifestFromStream(Pacote("ERGP13XX", "a.txt", dados, false, 0)));
            // A '..' segment must already be rejected when the manifest is read.
            Assert.Throws<InvalidDataException>(() => MinedorPakArchive.ReadManifestFromStream(Pacote("ERGP13PK", "drivers/../x.inf", dados, false, 0)));
            using (var sha = Pacote("ERGP13PK", "a.txt", dados, true, 0))
            {
                // The flipped hash byte must end in an InvalidDataException whose message names
                // SHA-256.
                var e = Assert.Throws<InvalidDataException>(() => MinedorPakArchive.ExtractEntryBytes(sha, MinedorPakArchive.ReadManifestFromStream(sha)[0]));
                Assert.Contains("SHA-256", e.Message);
            }
            using (var curto = Pacote("ERGP13PK", "a.txt", dados, false, 5))
                Assert.Throws<EndOfStreamException>(() => MinedorPakArchive.ExtractEntryBytes(curto, MinedorPakArchive.ReadManifestFromStream(curto)[0]));
        }
    }
}
