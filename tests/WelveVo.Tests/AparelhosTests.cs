/*
 * Exercises the agent's ECG and ergometer paths against simulated devices from the stubs folder.
 * AparelhoSerial runs a Python script that creates port-named links in the working directory for
 * an ECG port and an ergometer port. Some tests call the serial driver, protocol engine and frame
 * parser directly. Others run the agent executable as a child process with switches and match its
 * stdout. RodarAgente sets LD_LIBRARY_PATH for each run: the USB tests get stubs/lib, and the rest
 * get an empty path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>
    /// Testes sobre os stand-ins de stubs/ (pty serial com LD_PRELOAD de libtiocm_pty.so, e
    /// libSiUSBXp.so passada so ao processo do agente).
    /// </summary>
    public class AparelhosTests
    {
        /// <summary>
        /// Same upward search as in the installer tests, but it stops at the filesystem root and
        /// fails the test on a null directory instead of throwing.
        /// </summary>
        internal static string Stubs()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            Assert.NotNull(d);
            return Path.Combine(d, "stubs");
        }

        private sealed class AparelhoSerial : IDisposable
        {
            private readonly Process _p;
            private readonly string[] _links;

            /// <summary>
            /// Waits up to 100 × 50 ms (about 5 s) for the ergometer link to appear and treats that
            /// as the script being ready; on timeout it carries on without failing.
            /// </summary>
            public AparelhoSerial(string ecg, string ergometro, string extra)
            {
                // Port names are also file names relative to the working directory, which is why
                // Dispose deletes them.
                _links = new[] { ecg, ergometro };
                var psi = new ProcessStartInfo("python3", string.Format("\"{0}\" --ecg {1} --ergometro {2} {3}",
                    Path.Combine(Stubs(), "dispositivos_serial.py"), ecg, ergometro, extra));
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.WorkingDirectory = Environment.CurrentDirectory;
                _p = Process.Start(psi);
                for (int i = 0; i < 100 && !File.Exists(ergometro); i++) Thread.Sleep(50);
            }

            public void Dispose()
            {
                // Kill and delete errors are swallowed so that Dispose can run twice, which
                // happens when Encerrar is followed by the end of a using block.
                try { _p.Kill(); _p.WaitForExit(2000); } catch { }
                foreach (string l in _links) try { File.Delete(l); } catch { }
            }

            /// <summary>Encerra o script e devolve o que ele imprimiu.</summary>
            public string Encerrar()
            {
                // Stdout is read after the kill, so it holds what the script printed before it
                // stopped.
                Dispose();
                return _p.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void DriverSerialFazHandshakeEcoERecebeQuadros()
        {
            using (new AparelhoSerial("COM41", "COM31", ""))
            using (var drv = new ErgoPCSerialRs232Driver())
            {
                // A lower-case name is accepted, and PortaCom reports it as COM41.
                drv.Open("com41");
                Assert.Equal("COM41", drv.PortaCom);
                bool eco;
                // The handshake must finish within 1.5 s, and the out flag must report that the
                // device echoed.
                Assert.True(ErgoPCProtocolEngine.AguardarHandshakeSerial(drv, 1.5, out eco));
                Assert.True(eco);
                drv.Write(ErgoPCConstants.CmdStartStream, 200);
                Thread.Sleep(400);
                int st;
                // 14 × 60 = 840 bytes queued after 400 ms, which is in line with the parser then
                // having to yield at least 60 frames and detect V30.
                Assert.True(drv.CheckRxQueue(out st) >= 14 * 60);
                var parser = new ErgoPCSerialFrameParser("AUTO");
                Assert.True(parser.AlimentarBytes(drv.Read(16384, 200)).Count >= 60);
                Assert.Equal("V30", parser.VersaoDetectada);
                drv.Close(true);
                Assert.False(drv.IsOpen);
            }
            // With no link created for COM49, Open throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new ErgoPCSerialRs232Driver().Open("COM49"));
        }

        [Fact]
        public void CalibracaoSerialAprovaOuCaiParaDeltaNominal()
        {
            using (new AparelhoSerial("COM42", "COM32", ""))
            using (var drv = new ErgoPCSerialRs232Driver())
            {
                drv.Open("COM42");
                var parser = new ErgoPCSerialFrameParser("AUTO");
                // A healthy device passes all 9 channels with a delta of 205 and gives DI a DC
                // offset of 3; the parser afterwards holds 205 for channel 0.
                ResultadoCalibracao1mV r = ErgoPCProtocolEngine.ExecutarCalibracaoSerial1mV(drv, parser);
                Assert.True(r.Sucesso, r.Erro);
                Assert.Equal(9, r.Canais.Count);
                Assert.All(r.Canais, c => Assert.True(c.Aprovado && c.Delta1mVEfetivo == 205));
                Assert.Equal(3, r.OffsetsDc["DI"]);
                Assert.Equal(205, parser.Deltas1mV[0]);
            }
            // With electrode 3 loose, ping works but calibration fails; channel 3 falls back to
            // the nominal 200 while channel 2 keeps 205, and a null parser is accepted.
            using (new AparelhoSerial("COM43", "COM33", "--eletrodo-solto 3"))
            using (var drv = new ErgoPCSerialRs232Driver())
            {
                drv.Open("COM43");
                ResultadoCalibracao1mV r = ErgoPCProtocolEngine.ExecutarCalibracaoSerial1mV(drv, null);
                Assert.True(r.PingOk);
                Assert.False(r.Sucesso);
                Assert.True(r.CalibracaoFallbackNominal);
                Assert.False(r.Canais[3].Aprovado);
                Assert.Equal(200, r.Canais[3].Delta1mVEfetivo);
                Assert.Equal(205, r.Canais[2].Delta1mVEfetivo);
            }
        }

        [Fact]
        public void PonteLevaComandoDoServidorAoErgometroNaPortaCom()
        {
            string recebido;
            // The server answers every request with the same INICIAR command; the agent runs for 2
            // s in ergometer-only mode.
            using (var srv = new ServidorTeste((rota, corpo) =>
                "{\"ok\":true,\"esteira_comando\":{\"cmd_seq\":1,\"acao\":\"INICIAR\",\"em_marcha\":true,\"velocidade_kmh\":4,\"inclinacao_pct\":1}}"))
            using (var aparelho = new AparelhoSerial("COM44", "COM34", ""))
            {
                int rc;
                string saida = RodarAgente("", null, out rc, "--bridge", "--ecg-modo", "SOMENTE_ERGOMETRO", "--esteira-modelo", "CENTURION_200",
                    "--esteira-com", "COM34", "--servidor", srv.Url, "--no-autoupdate", "--duracao", "2");
                Assert.Equal(0, rc);
                Assert.Contains("Hardware da esteira conectado na estacao", saida);
                Assert.Contains("[ERGOMETRO] CMD #1 INICIAR", saida);
                // Encerrar inside the using collects the script's log before the second, harmless
                // Dispose; the log must show the bytes the ergometer received.
                recebido = aparelho.Encerrar();
            }
            Assert.Contains("[ERGOMETRO RX]", recebido);
            Assert.Contains("02 51 1A", recebido);
        }

        [Fact]
        public void PonteComEcgMudoSegueLevandoComandosAEsteira()
        {
            // O ECG cala 0,3 s depois do 'O' (uns 3 lotes); o PARAR so sai a partir do 7o lote.
            int lotes = 0;
            // lotes counts server calls: calls 1 to 6 return INICIAR and later calls return PARAR,
            // so PARAR appears only if the agent keeps polling through its 3.5 s run after the ECG
            // goes quiet.
            using (var srv = new ServidorTeste((rota, corpo) => ++lotes <= 6
                ? "{\"ok\":true,\"esteira_comando\":{\"cmd_seq\":1,\"acao\":\"INICIAR\",\"em_marcha\":true,\"velocidade_kmh\":4}}"
                : "{\"ok\":true,\"esteira_comando\":{\"cmd_seq\":2,\"acao\":\"PARAR\",\"em_marcha\":false}}"))
            using (new AparelhoSerial("COM45", "COM35", "--ecg-mudo-apos 0.3"))
            {
                int rc;
                string saida = RodarAgente("", null, out rc, "--bridge", "--ecg-modo", "SERIAL_AUTO", "--ecg-com", "COM45", "--sem-calibracao",
                    "--esteira-modelo", "CENTURION_200", "--esteira-com", "COM35", "--servidor", srv.Url, "--no-autoupdate", "--duracao", "3.5");
                Assert.Contains("[ERGOMETRO] CMD #1 INICIAR", saida);
                Assert.Contains("[ERGOMETRO] CMD #2 PARAR", saida);
            }
        }

        /// <summary>
        /// Runs WelveVo.exe under mono with its arguments joined by spaces, so no argument may
        /// contain one; stdout is read to the end before WaitForExit so a full pipe cannot block
        /// the child.
        /// </summary>
        private static string RodarAgente(string libDir, string eletrodoSolto, out int rc, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelveVo.exe") + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = libDir;
            // The loose-electrode variable is set only when a value is given.
            if (eletrodoSolto != null) psi.EnvironmentVariables["SIUSBXP_ELETRODO_SOLTO"] = eletrodoSolto;
            using (Process p = Process.Start(psi))
            {
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                rc = p.ExitCode;
                return saida;
            }
        }

        [Fact]
        public void LiveUsbCapturaA600QuadrosPorSegundo()
        {
            int rc;
            string saida = RodarAgente(Path.Combine(Stubs(), "lib"), null, out rc, "--live", "--ecg-modo", "USB_DIRETO", "--sem-calibracao", "--duracao", "2.5");
            Assert.Equal(0, rc);
            Assert.Contains("Serial=MMD13D-STUB-0001", saida);
            // The regex accepts 550 to 649 frames per second at t=2.x s, around the nominal 600
            // Hz.
            Assert.Matches(@"t=\s*2\.\ds \| (5[5-9]\d|6[0-4]\d) qps \(600 Hz\)", saida);
        }

        [Fact]
        public void LiveSerialSemCalibracaoCapturaOSinalDoPaciente()
        {
            using (new AparelhoSerial("COM46", "COM36", ""))
            {
                int rc;
                string saida = RodarAgente("", null, out rc, "--live", "--ecg-modo", "SERIAL_AUTO", "--ecg-com", "COM46", "--sem-calibracao", "--duracao", "2.5");
                Assert.Equal(0, rc);
                // No modo zero o stand-in da so a linha de base: P2P=0.
                Assert.Matches(@"t=\s*2\.\ds \| \s*\d+ qps \(300 Hz\) \| CM5 P2P=[1-9]\d* uV", saida);
            }
        }

        [Fact]
        public void CalibracaoUsbAprovaOuFalhaComEletrodoSolto()
        {
            int rc;
            string ok = RodarAgente(Path.Combine(Stubs(), "lib"), null, out rc, "--live", "--ecg-modo", "USB_DIRETO", "--duracao", "0.5");
            Assert.Contains("sucesso=True | zero=256 | base=256 | 1mV=256", ok);
            // With electrode 4 loose through the environment, calibration reports failure but the
            // agent still exits 0.
            string falha = RodarAgente(Path.Combine(Stubs(), "lib"), "4", out rc, "--live", "--ecg-modo", "USB_DIRETO", "--duracao", "0.5");
            Assert.Contains("sucesso=False", falha);
            Assert.Equal(0, rc);
        }

        [Fact]
        public void SemSiUsbXpNaoHaDispositivosEScanSegue()
        {
            // Without the library path the native device list is empty, and the USB run prints a
            // no-device message and exits with code 2.
            Assert.Empty(SiUsbXpNativeDriver.ListarDispositivos(false));
            int rc;
            string saida = RodarAgente("", null, out rc, "--live", "--ecg-modo", "USB_DIRETO", "--duracao", "1");
            Assert.Equal(2, rc);
            Assert.Contains("Nenhum ECG Digital USB Direto", saida);
        }
    }
}
