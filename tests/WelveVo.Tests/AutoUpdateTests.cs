/*
 * Exercises the agent's self-update path end to end: the --check-update command against a local
 * ServidorTeste, semantic version comparison, validation of a downloaded executable, msvcrt-style
 * argument quoting, the executable swap with its .old backup, and two simulated LAN bridge runs.
 * Main is reached by reflection through ProgramaTests.RodarMain, which redirects the process-wide
 * Console.Out, so this class joins the Console collection. In the bridge tests, ExecutarPonteLan
 * gets a callback that receives the treadmill controller and later null, so the test can read the
 * controller's final state.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>
    /// xUnit runs classes in the same collection one at a time; RodarMain swaps the global
    /// Console.Out, so running in parallel with ProgramaTests would mix their captured output.
    /// </summary>
    [Collection("Console")]
    public class AutoUpdateTests
    {
        /// <summary>
        /// Program is looked up by full name in the assembly that holds BridgeRunnerEngine and is
        /// only invoked through reflection.
        /// </summary>
        private static readonly Type Programa = typeof(BridgeRunnerEngine).Assembly.GetType("Minedor.WelreTec.ErgoPC13.Program");

        [Fact]
        public void CheckUpdateConsultaServidorEFalhaSemResposta()
        {
            string url;
            // Only the installer-info route returns the version record; any other route gets an
            // empty object.
            using (var srv = new ServidorTeste((rota, corpo) => rota == "/api/ergopc13/instalador-info"
                ? "{\"versao\":\"1.0.140\",\"agente_disponivel\":true,\"agente_sha256\":\"abcd\",\"agente_tamanho_bytes\":40960}"
                : "{}"))
            {
                url = srv.Url;
                int rc;
                string texto = ProgramaTests.RodarMain(Programa, out rc, "--check-update", "--servidor", url);
                Assert.Equal(0, rc);
                // The local version is the agent's own, and the lowercase hash sent by the server
                // is shown in upper case.
                Assert.Contains("Local=v1.0.134 | Servidor=v1.0.140 | Disponivel=SIM | SHA-256=ABCD", texto);
            }
            // The server was disposed at the end of the using block, so the same URL no longer
            // answers: the command must return 1 and its JSON must report ok false.
            int rcSem;
            string erro = ProgramaTests.RodarMain(Programa, out rcSem, "--check-update", "--json", "--servidor", url);
            Assert.Equal(1, rcSem);
            Assert.Contains("\"ok\":false", erro);
        }

        [Fact]
        public void ComparaVersoesSemVerTolerante()
        {
            // A leading v, a prerelease tag and build metadata do not stop parsing, and 135 beats
            // 134.
            Assert.Equal(1, BridgeAutoUpdater.CompareVersions("v1.0.135-beta+gh4", "1.0.134"));
            // Missing components count as zero.
            Assert.Equal(0, BridgeAutoUpdater.CompareVersions("1.0", "1.0.0"));
            // Components compare as numbers, not text, so 9 sorts below 10.
            Assert.Equal(-1, BridgeAutoUpdater.CompareVersions("1.0.9", "1.0.10"));
            // An unparsable string sorts below a valid version instead of throwing.
            Assert.Equal(-1, BridgeAutoUpdater.CompareVersions("lixo", "1.0.0"));
            // A negative component makes the whole string unparsable.
            Assert.Null(BridgeAutoUpdater.ParseSemVer("1.-2.0"));
        }

        [Fact]
        public void ValidacaoDoExecutavelRecusaTruncadoTamanhoMzESha()
        {
            // A 40000-byte image whose only content is the MZ signature.
            byte[] exe = new byte[40000];
            exe[0] = 0x4D; exe[1] = 0x5A;
            string sha = BridgeAutoUpdater.ComputeSha256Hex(exe);
            string calc, erro;
            // The expected hash matches regardless of case, and the computed hash comes back
            // exactly as ComputeSha256Hex produced it.
            Assert.True(BridgeAutoUpdater.ValidarBytesExecutavelAgente(exe, exe.Length, sha.ToLowerInvariant(), out calc, out erro));
            Assert.Equal(sha, calc);
            // The calls that pass 0 as the size reach the truncation, MZ and hash checks, while
            // passing 40001 for a 40000-byte buffer fails on size.
            Assert.False(BridgeAutoUpdater.ValidarBytesExecutavelAgente(new byte[100], 0, sha, out calc, out erro));
            Assert.Contains("truncado", erro);
            Assert.False(BridgeAutoUpdater.ValidarBytesExecutavelAgente(exe, 40001, sha, out calc, out erro));
            Assert.Contains("Tamanho", erro);
            // Right length, but no MZ signature.
            Assert.False(BridgeAutoUpdater.ValidarBytesExecutavelAgente(new byte[40000], 0, sha, out calc, out erro));
            Assert.Contains("MZ", erro);
            // An empty expected hash is refused; a well-formed 64-digit hash that does not match
            // gives the SHA-256 failure message.
            Assert.False(BridgeAutoUpdater.ValidarBytesExecutavelAgente(exe, 0, "", out calc, out erro));
            Assert.False(BridgeAutoUpdater.ValidarBytesExecutavelAgente(exe, 0, new string('0', 64), out calc, out erro));
            Assert.Contains("Falha SHA-256", erro);
        }

        [Fact]
        public void AspasDeLinhaDeComandoEstiloMsvcrt()
        {
            // Arguments with no spaces or quotes pass through unchanged.
            Assert.Equal("simples", BridgeAutoUpdater.QuoteCliArg("simples"));
            // An empty argument still needs a quoted pair to survive as its own argument.
            Assert.Equal("\"\"", BridgeAutoUpdater.QuoteCliArg(""));
            Assert.Equal("\"C:\\Program Files\\x\"", BridgeAutoUpdater.QuoteCliArg("C:\\Program Files\\x"));
            // The input is a, a backslash, a quote and b: the backslash is doubled and one more
            // escapes the quote, so the result is a, three backslashes, a quote and b, all inside
            // quotes.
            Assert.Equal("\"a\\\\\\\"b\"", BridgeAutoUpdater.QuoteCliArg("a\\\"b"));
            // A trailing backslash is doubled so it cannot escape the closing quote.
            Assert.Equal("\"dir fim\\\\\"", BridgeAutoUpdater.QuoteCliArg("dir fim\\"));
            // Arguments are joined with single spaces, and only the one with a space gets quotes.
            Assert.Equal("--bridge --estacao \"SALA 2\"", BridgeAutoUpdater.JoinCliArgs(new[] { "--bridge", "--estacao", "SALA 2" }));
        }

        [Fact]
        public void TrocaAtomicaSubstituiExecutavelEGuardaOld()
        {
            string dir = Path.Combine(Path.GetTempPath(), "swap_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string atual = Path.Combine(dir, "WelveVo.exe");
                string staging = Path.Combine(dir, "WelveVo_new.exe");
                File.WriteAllText(atual, "velho");
                File.WriteAllText(staging, "novo");
                bool helper;
                string erro;
                // On success the staged file replaces the target directly and helper stays false.
                // The previous contents are kept beside it as .old, and the staging file is
                // consumed.
                Assert.True(BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(atual, staging, "", false, null, out helper, out erro));
                Assert.False(helper);
                Assert.Equal("novo", File.ReadAllText(atual));
                Assert.Equal("velho", File.ReadAllText(atual + ".old"));
                Assert.False(File.Exists(staging));

                // A second call fails because the staging file is gone, and the error names it.
                Assert.False(BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(atual, staging, "", false, null, out helper, out erro));
                Assert.Contains("staging", erro);

                // Cleanup removes the leftover .old but keeps the live executable.
                BridgeAutoUpdater.CleanupLeftoverUpdateFiles(dir);
                Assert.False(File.Exists(atual + ".old"));
                Assert.True(File.Exists(atual));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Options for a simulated bridge run aimed at the test server, with LAN auto-update off
        /// and DuracaoSeg bounding the run time.
        /// </summary>
        private static BridgeRunOptions OpcoesPonteSimulada(string url, string ecgModo, double duracaoSeg)
        {
            var opt = new BridgeRunOptions();
            opt.ServidorUrl = url;
            opt.EstacaoId = "SALA_T";
            opt.EcgModo = ecgModo;
            opt.EsteiraModelo = "CENTURION_200";
            opt.Simular = true;
            opt.DuracaoSeg = duracaoSeg;
            opt.FcSim = 80;
            opt.AutoUpdateLan = false;
            return opt;
        }

        [Fact]
        public void PonteSimuladaEntregaComandoDoServidorAEsteira()
        {
            // O mesmo cmd_seq em toda resposta: o controlador aplica so a primeira.
            using (var srv = new ServidorTeste((rota, corpo) =>
                "{\"ok\":true,\"quadros_processados\":60,\"esteira_comando\":{\"cmd_seq\":1,\"acao\":\"INICIAR\",\"em_marcha\":true,\"velocidade_kmh\":6.0,\"inclinacao_pct\":3}}"))
            {
                BridgeRunOptions opt = OpcoesPonteSimulada(srv.Url, "USB_DIRETO", 2.5);
                var log = new System.Collections.Generic.List<string>();
                EsteiraLocalController controlador = null;
                double alvo = 0;
                bool emMarcha = false;
                // The fifth argument receives the controller when the run starts and null when it
                // ends. At the end, the test reads the target speed from the controller's
                // telemetry JSON and checks whether it is in motion.
                int rc = BridgeRunnerEngine.ExecutarPonteLan(opt, null, log.Add, null,
                    c => { if (c != null) controlador = c; else { alvo = MiniJsonHelper.ExtractNullableDouble(controlador.ToTelemetryJson(), "velocidade_alvo_kmh") ?? 0; emMarcha = controlador.EmMarcha; } }, null);
                Assert.Equal(0, rc);
                // Every response repeats cmd_seq 1, yet the command is logged exactly once.
                Assert.Single(log.FindAll(l => l.Contains("[ERGOMETRO] CMD #1 INICIAR")));
                Assert.True(emMarcha);
                Assert.Equal(6.0, alvo, 1);
                // In USB_DIRETO mode, the first posted body carries 20-byte frames compressed as
                // ZLIB64.
                Assert.Contains("\"formato_quadro\":\"USB_20B_600HZ\"", srv.Corpos[0]);
                Assert.Contains("\"raw_frames_z64\":\"ZLIB64:", srv.Corpos[0]);
            }
        }
    
        [Fact]
        public void WatchdogParaEsteiraEmMarchaQuandoServidorSome()
        {
            var parar = new ManualResetEvent(false);
            // Not in a using block, because the log callback disposes the server mid-run.
            var srv = new ServidorTeste((rota, corpo) =>
                "{\"ok\":true,\"esteira_comando\":{\"cmd_seq\":1,\"acao\":\"INICIAR\",\"em_marcha\":true,\"velocidade_kmh\":5.0,\"inclinacao_pct\":0}}");
            BridgeRunOptions opt = OpcoesPonteSimulada(srv.Url, "SOMENTE_ERGOMETRO", 20);
            EsteiraLocalController controlador = null;
            bool emMarcha = true, emergencia = false;
            // O servidor some logo depois de por a esteira em marcha; o watchdog encerra a ponte.
            int rc = BridgeRunnerEngine.ExecutarPonteLan(opt, parar, m =>
                {
                    if (m.Contains("[ERGOMETRO] CMD #1 INICIAR")) srv.Dispose();
                    if (m.Contains("[WATCHDOG FAIL-SAFE]")) parar.Set();
                }, null,
                c => { if (c != null) controlador = c; else { emMarcha = controlador.EmMarcha; emergencia = controlador.EmergenciaAtiva; } }, null);
            // DuracaoSeg of 20 is only an upper bound. Setting the stop event on the fail-safe log
            // line ends the run, and the controller is left stopped with emergency active.
            Assert.Equal(0, rc);
            Assert.True(parar.WaitOne(0));
            Assert.False(emMarcha);
            Assert.True(emergencia);
        }
    }
}
